/*
 * Exercises the core windows (journal, pace page, art-groups editor, party window), the skill bar
 * and wheel, the HUD fill, key hints, the performance overlay, map pins and companion features in
 * a running session, along with some plain rule checks on BarraRules and PacksArtes. The
 * constructor waits out the path page that opens after spawn and closes every window; Cerrar is
 * called again in finally blocks, so each test starts from a clear screen. Tests that need a bar
 * kit register KitPrueba once, switch it on with its static Encendido flag and call SinKit in
 * finally. Config values, custom data, spawned creatures and status effects that a test changes
 * are put back in finally.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PRIRONOR.Core;
using PRIRONOR.Core.Barra;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.Mapa;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Rueda;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Core's windows, HUD pieces, keys and map marks as the player reaches them, and the rules behind them.</summary>
    [Collection("Mundo")]
    public class CoreVentanasTests
    {
        /// <summary>
        /// Shared fixture from the "Mundo" collection; commands run through Ejecutar, whose
        /// returned text is what the assertions search.
        /// </summary>
        private readonly Mundo _mundo;

        public CoreVentanasTests(Mundo mundo)
        {
            _mundo = mundo;
            // The path page opens by itself once after spawn: let it, then start from a clear screen.
            _mundo.Ejecutar("/wait 5");
            // The constructor runs once for every test, so this wait and close happen before each
            // one.
            Cerrar();
        }

        private static Player P => Player.m_localPlayer;

        private void Cerrar()
        {
            // At most four Escape presses, one for each window checked, stopping once none of them
            // is open.
            for (int i = 0; i < 4 && (DiarioVentana.Abierto || VentanaPacks.Abierta || VentanaGrupo.Abierta || RuedaHabilidades.Abierta); i++)
                _mundo.Ejecutar("/key Escape");
        }

        /// <summary>
        /// Dumps the current screen as text; assertions look for "Label: ..." entries in it.
        /// </summary>
        private string Pantalla() => _mundo.Ejecutar("/screen");

        // ---- A kit of arts for the bar, the wheel and the packs (the arts' kits live in Magia and Espada) ----

        private sealed class ArtePrueba : Habilidad
        {
            /// <summary>
            /// Counts calls to Lanzar, so a test can compare the count before and after a key press
            /// to see whether the art was cast.
            /// </summary>
            public int Lanzadas;
            private readonly string _nombre;
            public ArtePrueba(string clave, string nombre) { Clave = clave; _nombre = nombre; Activacion = Activacion.Instantanea; }
            public override string Familia => "prueba";
            public override string Nombre => _nombre;
            /// <summary>
            /// Casting only records the call; it has no effect in the game.
            /// </summary>
            public override void Lanzar(Player p, bool conToki, Projectile flecha) { Lanzadas++; }
        }

        private sealed class KitPrueba : KitHabilidades
        {
            /// <summary>
            /// Static, because the kit stays registered once Asegurar has run; this flag alone
            /// decides whether Activo reports it on, and SinKit resets it to false.
            /// </summary>
            public static bool Encendido;
            /// <summary>
            /// Shared instances, so slot contents can be checked with Assert.Same against them.
            /// </summary>
            public static readonly ArtePrueba Tajo = new ArtePrueba("tajo", "Test slash");
            public static readonly ArtePrueba Salto = new ArtePrueba("salto", "Test leap");
            private static KitPrueba _uno;
            public KitPrueba() : base("prueba", 1) { }
            /// <summary>
            /// The null check on _uno means Registrar runs at most once per process, however many
            /// tests call this.
            /// </summary>
            public static void Asegurar() { if (_uno == null) { _uno = new KitPrueba(); _uno.Registrar(); } }
            public override bool Activo(Player p) => Encendido;
            public override string Nombre(Player p) => "Test kit";
            /// <summary>
            /// Offers the same two arts as Todas, whichever player is passed.
            /// </summary>
            public override IEnumerable<Habilidad> Habilidades(Player p) => new Habilidad[] { Tajo, Salto };
            public override IEnumerable<Habilidad> Todas => new Habilidad[] { Tajo, Salto };
        }

        private static void SinKit(Player p)
        {
            KitPrueba.Encendido = false;
            // Removes every custom-data key containing "prueba", which drops the test kit's saved
            // slots and groups; the ToList copy lets keys be removed while looping.
            foreach (string k in p.m_customData.Keys.Where(k => k.Contains("prueba")).ToList()) p.m_customData.Remove(k);
        }

        // ---- Journal (CORE-32) ----

        [Fact]
        public void DiarioSeAbreConJMuestraSusPaginasYEscLoCierra()
        {
            _mundo.Ejecutar("/key J");
            Assert.True(DiarioVentana.Abierto);
            string pantalla = Pantalla();
            Assert.Contains("Label: Journal", pantalla);
            // Core's pages and those MT Magia and MT Espada add.
            foreach (string pestana in new[] { "Chronicle", "Guide", "Path", "Body", "Magic", "Studies", "Sword", "Techniques", "Guild", "Recipe book", "Loot" })
                Assert.Contains("Label: " + pestana, pantalla);
            // No text beginning "diario_" may show on the opening tab.
            Assert.DoesNotContain("diario_", pantalla);
            foreach (string pestana in new[] { "Guide", "Magic", "Studies", "Sword", "Techniques", "Loot" })
            {
                // Each tab is clicked and given three seconds before the screen is read, and none
                // of them may show text with the four prefixes listed.
                pantalla = _mundo.Ejecutar("/click " + pestana, "/wait 3", "/screen");
                foreach (string cruda in new[] { "diario_", "guia_", "magia_", "espada_" })
                    Assert.True(!pantalla.Contains(cruda), pestana + ": " + pantalla);
            }

            pantalla = _mundo.Ejecutar("/click Chronicle", "/wait 3", "/screen");
            // The entry count shown must equal the number of entries Cronica.Leer returns for the
            // player.
            Assert.Contains($"Label: {Cronica.Leer(P).Count} entries · last on day ", pantalla);

            pantalla = _mundo.Ejecutar("/click Guide", "/wait 3", "/screen");
            Assert.Contains("First steps in this world, in order.", pantalla);
            Assert.Contains("Choose your pace", pantalla);

            pantalla = _mundo.Ejecutar("/click Body", "/wait 3", "/screen");
            // Health is written with no decimals, for example 47.6 of 50 shows as "48 / 50".
            Assert.Contains($"Label: {P.GetHealth():0} / {P.GetMaxHealth():0}", pantalla);
            Assert.Contains("Vitals", pantalla);

            pantalla = _mundo.Ejecutar("/click Recipe book", "/wait 3", "/screen");
            Assert.Contains("The MT items you can make, and how.", pantalla);

            // Esc closes the book before the game menu.
            _mundo.Ejecutar("/key Escape");
            Assert.False(DiarioVentana.Abierto);
            // Escape closes the journal without opening the game menu behind it.
            Assert.False(Menu.IsVisible());
            Assert.DoesNotContain("Chronicle", Pantalla());
        }

        // ---- Pace and path (CORE-33) ----

        [Fact]
        public void CaminoSeAbreSoloTrasAparecerYElRitmoCambiaUnaVezAlDia()
        {
            // Precondition: the pace has already been asked, which the path page opening after
            // spawn brings about.
            Assert.True(Ritmo.Preguntado(P));
            // Removing these three keys makes the page offer the pace choice again.
            foreach (string k in new[] { "MT.Ritmo", "MT.Ritmo.Dia", "MT.Ritmo.Elegido" }) P.m_customData.Remove(k);
            try
            {
                Assert.True(DiarioVentana.AbrirEn(PaginaCamino.Id));
                string pantalla = _mundo.Ejecutar("/wait 3", "/screen");
                Assert.Contains("How fast do you want to grow?", pantalla);
                Assert.Contains("Label: Swift", pantalla);

                pantalla = _mundo.Ejecutar("/click ×3", "/wait 2", "/screen");
                Assert.Contains("Take the pace Swift?", pantalla);
                string salida = _mundo.Ejecutar("/click Yes");
                Assert.Contains("Your pace is now Swift.", salida);
                // The "×3" button gives pace level 3, Swift.
                Assert.Equal(3, Ritmo.Nivel(P));

                // The first choice is free; the next one counts for the day, and then it waits till tomorrow.
                _mundo.Ejecutar("/click ×4", "/wait 1");
                Assert.Contains("Your pace is now Fierce.", _mundo.Ejecutar("/click Yes"));
                // A third change on the same day is refused and the level stays at the Fierce
                // choice, 4.
                salida = _mundo.Ejecutar("/click ×2");
                Assert.Contains("You can change your pace again tomorrow.", salida);
                Assert.Equal(4, Ritmo.Nivel(P));
                Assert.False(Ritmo.Elegir(P, 2));
                _mundo.Ejecutar("/time 0.3", "/time 0.2");
                Assert.True(Ritmo.Elegir(P, 2));
            }
            finally
            {
                // Removes the keys again, so the pace chosen here does not carry over to other
                // tests.
                foreach (string k in new[] { "MT.Ritmo", "MT.Ritmo.Dia", "MT.Ritmo.Elegido" }) P.m_customData.Remove(k);
                Cerrar();
            }
        }

        // ---- Packs editor (CORE-31) ----

        [Fact]
        public void PacksSeAbreConPAnadeUnGrupoYEscLoCierra()
        {
            // Bare-handed no kit commands the bar; with MT Espada installed the window opens on its sword techniques.
            Assert.Null(BarraArtes.Para(P));
            // Even with no kit commanding the bar, the first editable provider is the sword's, so
            // the window opens on it.
            BarraProveedor espada = BarraArtes.Editables(P).First();
            Assert.Equal("Sword techniques", espada.Nombre(P));
            string pantalla = _mundo.Ejecutar("/key P", "/screen");
            Assert.True(VentanaPacks.Abierta);
            Assert.Contains("Art groups " + espada.Nombre(P), pantalla);
            Assert.DoesNotContain("Hold a weapon or a staff to edit its art groups.", pantalla);
            // The screen may not contain text with the "core_" or "espada_" prefixes.
            Assert.True(!pantalla.Contains("core_") && !pantalla.Contains("espada_"), pantalla);
            _mundo.Ejecutar("/key Escape");
            Assert.False(VentanaPacks.Abierta);

            KitPrueba.Asegurar();
            KitPrueba.Encendido = true;
            try
            {
                BarraProveedor kit = BarraArtes.Para(P);
                Assert.Equal("prueba", kit.Id);
                // Counted before the click, so the click below must add exactly one group.
                int antes = PacksArtes.Cantidad(P, kit);
                pantalla = _mundo.Ejecutar("/key P", "/screen");
                Assert.Contains("Art groups Test kit", pantalla);
                Assert.Contains("Test slash", pantalla);
                Assert.True(!pantalla.Contains("core_"), pantalla);
                _mundo.Ejecutar("/click + New group");
                Assert.Equal(antes + 1, PacksArtes.Cantidad(P, kit));
                _mundo.Ejecutar("/key Escape");
                Assert.False(VentanaPacks.Abierta);
            }
            finally { SinKit(P); Cerrar(); }
        }

        // ---- Skill bar, hotbar keys and the wheel (CORE-29, CORE-30) ----

        [Fact]
        public void BarraLanzaElArteDeSuTeclaYLaRuedaSeAbreManteniendoQ()
        {
            KitPrueba.Asegurar();
            KitPrueba.Encendido = true;
            try
            {
                BarraProveedor kit = BarraArtes.Para(P);
                PacksArtes.Asignar(P, kit, PacksArtes.Activo(P, kit), 0, KitPrueba.Tajo.Opcion(P));
                // The MT HUD draws the bar itself: Core's own column stays hidden while it does, and shows without it.
                bool hud = PRIRONOR.Core.Interfaz.Hud.Activo;
                Assert.True(hud);
                Assert.DoesNotContain("Test slash", _mundo.Ejecutar("/frames 2", "/screen"));
                string pantalla;
                // The flag is switched off just for this capture and put back in finally, so a
                // failed capture cannot leave Core's column showing.
                PRIRONOR.Core.Interfaz.Hud.Activo = false;
                try { pantalla = _mundo.Ejecutar("/frames 2", "/screen"); }
                finally { PRIRONOR.Core.Interfaz.Hud.Activo = hud; }
                Assert.Contains("Test slash", pantalla);
                // The key label is "1" and not "Alt+1", which matches PoderesConAlt being off.
                Assert.Contains("Label: 1", pantalla);
                Assert.DoesNotContain("Label: Alt+1", pantalla);

                int antes = KitPrueba.Tajo.Lanzadas;
                // With MT HUD installed the arts go with 1–8 and the items with Alt (SkillsWithAlt off, the default).
                Assert.False(BarraArtes.PoderesConAlt);
                _mundo.Ejecutar("/hold LeftAlt", "/key Alpha1", "/release LeftAlt");
                // Alt+1 must not cast the art; the plain 1 key below casts it exactly once.
                Assert.Equal(antes, KitPrueba.Tajo.Lanzadas);
                _mundo.Ejecutar("/key Alpha1");
                Assert.Equal(antes + 1, KitPrueba.Tajo.Lanzadas);

                // Three frames of holding Q let the wheel open and draw.
                pantalla = _mundo.Ejecutar("/hold Q", "/frames 3", "/screen");
                Assert.True(RuedaHabilidades.Abierta);
                Assert.Contains("Release or click to equip · right click closes", pantalla);
                Assert.True(!pantalla.Contains("core_"), pantalla);
                _mundo.Ejecutar("/release Q");
                Assert.False(RuedaHabilidades.Abierta);
            }
            finally { _mundo.Ejecutar("/release Q"); SinKit(P); Cerrar(); }
        }

        [Fact]
        public void BarraRulesAsignaQuitaYMueveEntreCasillas()
        {
            // Reading null with four slots gives four empty strings, as the expected array further
            // down shows.
            string[] casillas = BarraRules.Leer(null, 4);
            Assert.Equal(BarraRules.Puesto, BarraRules.Asignar(casillas, 0, "tajo"));
            // The same art on another slot moves there.
            Assert.Equal(BarraRules.Puesto, BarraRules.Asignar(casillas, 2, "tajo"));
            Assert.Equal(new[] { "", "", "tajo", "" }, casillas);
            // Again on its own slot: taken off; an id that can't be written is refused.
            Assert.Equal(BarraRules.Quitado, BarraRules.Asignar(casillas, 2, "tajo"));
            // "a,b" is refused: a comma is the separator of the written form, seen as ",salto,,"
            // in the packs test.
            Assert.Equal(BarraRules.NoVale, BarraRules.Asignar(casillas, 1, "a,b"));
            // Index 4 lies outside the four slots and is refused too.
            Assert.Equal(BarraRules.NoVale, BarraRules.Asignar(casillas, 4, "tajo"));
            BarraRules.Asignar(casillas, 3, "salto");
            // Writing the slots and reading the text back with the same count gives the same four
            // entries.
            Assert.Equal(casillas, BarraRules.Leer(BarraRules.Escribir(casillas), 4));
        }

        [Fact]
        public void PacksGuardanCadaGrupoAparteAlCambiarYBorrar()
        {
            KitPrueba.Asegurar();
            KitPrueba.Encendido = true;
            try
            {
                BarraProveedor kit = BarraArtes.Para(P);
                var buf = new RuedaOpcion[8];
                // A kit starts with one group; the two Agregar calls make three, indices 0 to 2.
                Assert.Equal(1, PacksArtes.Cantidad(P, kit));
                Assert.True(PacksArtes.Agregar(P, kit));
                Assert.True(PacksArtes.Agregar(P, kit));
                PacksArtes.Asignar(P, kit, 0, 0, KitPrueba.Tajo.Opcion(P));
                // Into a group that isn't the active one: the active one stays as it was.
                PacksArtes.Asignar(P, kit, 2, 1, KitPrueba.Salto.Opcion(P));
                // Group 0 shows only the slash; Salto, assigned to group 2, is not in its slot 1.
                PacksArtes.Llenar(P, kit, 0, buf);
                Assert.Same(KitPrueba.Tajo, buf[0]?.Dato);
                Assert.Null(buf[1]);
                PacksArtes.Llenar(P, kit, 2, buf);
                Assert.Same(KitPrueba.Salto, buf[1]?.Dato);

                // Switching puts that group's arts on the bar.
                Assert.True(PacksArtes.Cambiar(P, kit, 2));
                // Switching writes group 2's slots to the bar's key as one comma-joined string of
                // four slots, with Salto in the second.
                Assert.Equal(",salto,,", P.m_customData[kit.Clave(P)]);
                // Deleting the middle group moves the last one left, still active, with its mouse preset.
                PacksArtes.PonerRaton(P, kit.Clave(P), 2, 0, 3);
                Assert.True(PacksArtes.Eliminar(P, kit, 1));
                Assert.Equal(2, PacksArtes.Cantidad(P, kit));
                // The active group was 2; after group 1 is deleted it is index 1, the same group
                // moved left.
                Assert.Equal(1, PacksArtes.Activo(P, kit));
                Assert.Equal(new[] { 3, 1 }, PacksArtes.Raton(P, kit.Clave(P), 1));
                PacksArtes.Llenar(P, kit, 0, buf);
                Assert.Same(KitPrueba.Tajo, buf[0]?.Dato);
                // One group always stays.
                Assert.True(PacksArtes.Eliminar(P, kit, 0));
                // With one group left, deleting it is refused.
                Assert.False(PacksArtes.Eliminar(P, kit, 0));
            }
            finally { SinKit(P); }
        }

        // ---- Core's part of the common HUD (HudCoreProveedor) ----

        [Fact]
        public void ProveedorDelHudLlenaBarrasYArtesDelJugador()
        {
            KitPrueba.Asegurar();
            KitPrueba.Encendido = true;
            try
            {
                BarraProveedor kit = BarraArtes.Para(P);
                // Puts Salto in slot 1 of the active group, so slot 1 must report an art and slot
                // 0 must not.
                PacksArtes.Asignar(P, kit, PacksArtes.Activo(P, kit), 1, KitPrueba.Salto.Opcion(P));
                var estado = new PRIRONOR.Core.Interfaz.EstadoHud();
                PRIRONOR.Core.Interfaz.Hud.Llenar(P, estado);
                Assert.Equal(P.GetHealth(), estado.Barra("vida").Valor);
                // Stamina text rounds both values up, for example 37.2 of 75 shows as "38 / 75".
                Assert.Equal($"{Mathf.CeilToInt(P.GetStamina())} / {Mathf.CeilToInt(P.GetMaxStamina())}", estado.Barra("estamina").Texto);
                Assert.True(estado.BarraArtesVisible);
                Assert.True(estado.Casillas[1].EsArte);
                Assert.False(estado.Casillas[0].EsArte);
            }
            finally { SinKit(P); }
        }

        // ---- Party window (CORE-53) ----

        [Fact]
        public void GrupoSeAbreConNYSuBotonCambiaElPanel()
        {
            string pantalla = _mundo.Ejecutar("/key N", "/screen");
            Assert.True(VentanaGrupo.Abierta);
            // With no companions, the count reads 0 of a limit of 4.
            Assert.Contains("Party 0 / 4", pantalla);
            Assert.Contains("No companions follow you yet.", pantalla);
            bool antes = CoreConfig.PanelGrupo.Value;
            try
            {
                // Clicks whichever button the current value shows, so the click flips the setting
                // either way; finally puts the saved value back.
                _mundo.Ejecutar(antes ? "/click Panel: on" : "/click Panel: off");
                Assert.Equal(!antes, CoreConfig.PanelGrupo.Value);
                Assert.Contains(antes ? "Panel: off" : "Panel: on", Pantalla());
            }
            finally { CoreConfig.PanelGrupo.Value = antes; }
            _mundo.Ejecutar("/key Escape");
            Assert.False(VentanaGrupo.Abierta);
            // Escape closes the party window without opening the game menu.
            Assert.False(Menu.IsVisible());
        }

        // ---- Key hints (CORE-35) and the perf overlay (CORE-05) ----

        [Fact]
        public void AyudaDeTeclasSeVeYSeEscondeBajoElHudMT()
        {
            // MT HUD is installed and draws its own hints: Core's key hint hides while it does and shows without it.
            bool hud = PRIRONOR.Core.Interfaz.Hud.Activo;
            Assert.True(hud);
            Assert.DoesNotContain("[J] Journal", _mundo.Ejecutar("/frames 1", "/screen"));
            string pantalla;
            PRIRONOR.Core.Interfaz.Hud.Activo = false;
            try { pantalla = _mundo.Ejecutar("/frames 1", "/screen"); }
            finally { PRIRONOR.Core.Interfaz.Hud.Activo = hud; }
            Assert.Contains("Label: [J] Journal", pantalla);
            // Once the flag is back on, the hint is hidden again.
            Assert.DoesNotContain("[J] Journal", _mundo.Ejecutar("/frames 1", "/screen"));
        }

        [Fact]
        public void MtPerfMuestraYQuitaElPanel()
        {
            // mt_perf is run a second time in finally, so the panel is taken down even if the
            // first assertion fails; the check that it is gone comes after.
            string pantalla = _mundo.Ejecutar("mt_perf", "/screen");
            try { Assert.Contains("MT performance / FPS", pantalla); }
            finally { pantalla = _mundo.Ejecutar("mt_perf", "/screen"); }
            Assert.DoesNotContain("MT performance", pantalla);
        }

        // ---- Map marks (CORE-39, CORE-40), target (CORE-37) ----

        private static List<Minimap.PinData> Pines() =>
            (List<Minimap.PinData>)typeof(Minimap).GetField("m_pins", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Minimap.instance);

        private Character Enemigo(float distancia)
        {
            // Invariant culture keeps the decimal point, so a distance of 1.5 is sent as "1.5" and
            // not "1,5".
            Character c = _mundo.Poner<Character>("/spawn Dverger " + distancia.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Moved to a monster faction after spawning.
            c.m_faction = Character.Faction.ForestMonsters;
            return c;
        }

        [Fact]
        public void EnemigosSalenEnElMapaComoPuntosYObjetivoBajoLaMira()
        {
            Character c = Enemigo(8f);
            try
            {
                // One second lets the map mark be created before the pins are read.
                _mundo.Ejecutar("/wait 1");
                // The creature must have an Icon3 pin within half a unit of its position.
                Assert.Contains(Pines(), pin => pin.m_type == Minimap.PinType.Icon3 && Vector3.Distance(pin.m_pos, c.transform.position) < 0.5f);
                Assert.Equal(c, ObjetivoMira.Actual);
                // The red marker over it, when asked for.
                Assert.DoesNotContain("Label: ▼", Pantalla());
                CoreConfig.MarcaObjetivo.Value = true;
                Assert.Contains("Label: ▼", _mundo.Ejecutar("/frames 1", "/screen"));
                // The open map shows the red dot where the creature is.
                string mapa = _mundo.Ejecutar("/key M", "/screen");
                // Pin coordinates are parsed from the map's screen dump; a match needs both x and
                // z within 2 units of the creature's position.
                Assert.Contains(System.Text.RegularExpressions.Regex.Matches(mapa, @"UI Image pins/Icon3 \((-?\d+), (-?\d+)\): MT_PuntoEnemigo"), m =>
                    Mathf.Abs(float.Parse(m.Groups[1].Value) - c.transform.position.x) < 2f && Mathf.Abs(float.Parse(m.Groups[2].Value) - c.transform.position.z) < 2f);
            }
            finally
            {
                // The map is closed only if it is open, because M opens it as well as closing it.
                if (Minimap.IsOpen()) _mundo.Ejecutar("/key M");
                CoreConfig.MarcaObjetivo.Value = false;
                ZNetScene.instance.Destroy(c.gameObject);
                _mundo.Ejecutar("/wait 1");
            }
            // After the creature is destroyed and a second has passed, no unnamed Icon3 pin may
            // remain at its last position.
            Assert.DoesNotContain(Pines(), pin => pin.m_type == Minimap.PinType.Icon3 && pin.m_name == "" && Vector3.Distance(pin.m_pos, c.transform.position) < 0.5f);
        }

        [Fact]
        public void LugarRaroCercanoQuedaMarcadoEnElMapa()
        {
            // Registers the place type this test's object carries, with "core_hint_diario" as its
            // hint key.
            LugaresMapa.Registrar("prueba_ruina", null, "core_hint_diario");
            var go = new GameObject("RuinaPrueba");
            // Placed 10 units along both x and z from the player, close enough to be found within
            // the two-second wait.
            go.transform.position = P.transform.position + new Vector3(10f, 0f, 10f);
            go.AddComponent<LugarMarcable>().Tipo = "prueba_ruina";
            try
            {
                // The discovery message shows up in the output of the wait.
                string salida = _mundo.Ejecutar("/wait 2");
                Assert.Contains("Place found: Journal. Marked on your map.", salida);
                // A pin is accepted within 20 units of the object.
                Assert.Contains(Pines(), pin => Vector3.Distance(pin.m_pos, go.transform.position) < 20f);

                // A sighting told from afar pins it too; forgetting takes the pin away.
                Vector3 lejos = P.transform.position + new Vector3(500f, 0f, 0f);
                MarcasLugares.Avistar("prueba_ruina", lejos);
                Assert.Contains(Pines(), pin => Vector3.Distance(pin.m_pos, lejos) < 20f);
                // Forgetting with a 30-unit radius takes away the pin made by the sighting 500
                // units away.
                MarcasLugares.Olvidar("prueba_ruina", lejos, 30f);
                Assert.DoesNotContain(Pines(), pin => Vector3.Distance(pin.m_pos, lejos) < 20f);
            }
            finally
            {
                // Forgets the nearby place and destroys its object, so it does not stay marked for
                // later tests.
                MarcasLugares.Olvidar("prueba_ruina", go.transform.position, 30f);
                Object.Destroy(go);
            }
        }

        [Fact]
        public void LugarRaroOcultoSigueGuardadoAlGuardarOtro()
        {
            LugaresMapa.Registrar("prueba_ruina", null, "core_hint_diario");
            // The extra predicate always returns false, which makes this type a hidden place.
            LugaresMapa.Registrar("prueba_oculta", null, "core_hint_diario", null, (p, pos) => false);
            // Stored places are entries of the form type|number|number, joined with ';'.
            const string Clave = "PRIRONOR.Core.Lugares", Oculta = "prueba_oculta|3000|3000";
            // Keeps the stored value, or "" when the key is missing, so finally can write it back.
            string habia = P.m_customData.TryGetValue(Clave, out string h) ? h : "";
            Vector3 lejos = P.transform.position + new Vector3(500f, 0f, 0f);
            try
            {
                // Appended after a ';' when there are already places, or stored alone when there
                // are none.
                P.m_customData[Clave] = habia.Length > 0 ? habia + ";" + Oculta : Oculta;
                RecargarLugares();
                // A sighting saves the places: the hidden one stays saved, for when it is seen again.
                MarcasLugares.Avistar("prueba_ruina", lejos);
                // After the sighting saves the places again, the hidden entry is still one of the
                // ';'-separated entries.
                Assert.Contains(Oculta, P.m_customData[Clave].Split(';'));
            }
            finally
            {
                MarcasLugares.Olvidar("prueba_ruina", lejos, 30f);
                // Writes the earlier value back and reloads, so the hidden entry does not remain
                // on the character.
                P.m_customData[Clave] = habia;
                RecargarLugares();
            }
        }

        // The places are read again from the character, as when it spawns.
        private void RecargarLugares()
        {
            // Single expects exactly one MarcasLugares in the scene and throws if there are none
            // or several.
            MarcasLugares marcas = Object.FindObjectsByType<MarcasLugares>(FindObjectsSortMode.None).Single();
            // Sets the private _de field to null through reflection; the wait that follows gives
            // the component time to read the places again.
            typeof(MarcasLugares).GetField("_de", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(marcas, null);
            _mundo.Ejecutar("/wait 1.1");
        }

        // ---- Companions: party sheet (CORE-53), panel and map pins (CORE-54), gift dialog (CORE-61) ----

        [Fact]
        public void CompaneroTieneFichaPanelMarcaYConfirmaElRegalo()
        {
            // Spawned 3 units away and switched to the players' side, with a pack and the
            // companion component added.
            Character c = Enemigo(3f);
            c.m_faction = Character.Faction.Players;
            c.gameObject.AddComponent<MochilaNpc>();
            CompaneroNpc comp = c.gameObject.AddComponent<CompaneroNpc>();
            try
            {
                // On failure the reason returned by Seguir becomes the assertion message.
                Assert.True(comp.Seguir(P, out string motivo), motivo);
                string nombre = c.GetHoverName();
                string pantalla = _mundo.Ejecutar("/wait 1", "/screen");
                Assert.Contains(nombre, pantalla);   // the party panel on the left
                Assert.Contains(Pines(), pin => Vector3.Distance(pin.m_pos, c.transform.position) < 2f && pin.m_type == Minimap.PinType.Icon3);

                pantalla = _mundo.Ejecutar("/key N", "/wait 1", "/screen");
                Assert.Contains("Party 1 / 4", pantalla);
                Assert.Contains("Regroup", pantalla);
                // The Wait button stops the companion following.
                _mundo.Ejecutar("/click Wait");
                Assert.False(comp.Siguiendo);
                _mundo.Ejecutar("/key Escape");
                Assert.False(VentanaGrupo.Abierta);

                _mundo.Ejecutar("/give Coins 5");
                ItemDrop.ItemData oro = P.GetInventory().GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Coins");
                // Handing over the coins opens a confirmation dialog rather than moving them at
                // once.
                Assert.True(c.GetComponent<MochilaNpc>().Recibir(P, oro));
                pantalla = _mundo.Ejecutar("/frames 2", "/screen");
                Assert.Contains("Give an item", pantalla);
                int antes = P.GetInventory().CountItems(oro.m_shared.m_name);
                _mundo.Ejecutar("/click Give");
                // Confirming with Give lowers the player's coin count.
                Assert.True(P.GetInventory().CountItems(oro.m_shared.m_name) < antes);
                Assert.DoesNotContain("Give an item", Pantalla());
            }
            finally
            {
                // Frees the companion's party slot before its object is destroyed.
                Companeros.Vaciar(P);
                ZNetScene.instance.Destroy(c.gameObject);
                Cerrar();
                _mundo.Ejecutar("/wait 1");
            }
        }

        // ---- Forsaken power key (CORE-36) ----

        [Fact]
        public void TeclaZUsaElPoderDesterrado()
        {
            // A status effect created for the test, with a 600-second cooldown, is added to the
            // ObjectDB list so it can be set as the guardian power by name.
            var se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = "GP_Prueba";
            se.m_cooldown = 600f;
            ObjectDB.instance.m_StatusEffects.Add(se);
            P.SetGuardianPower("GP_Prueba");
            try
            {
                _mundo.Ejecutar("/key Z");
                // Status effects are looked up by the stable hash of their name.
                Assert.True(P.GetSEMan().HaveStatusEffect("GP_Prueba".GetStableHashCode()));
            }
            finally
            {
                // The effect is removed and the power cleared, so the Z key does nothing in later
                // tests.
                P.GetSEMan().RemoveStatusEffect("GP_Prueba".GetStableHashCode());
                P.SetGuardianPower("");
            }
        }
    }
}
