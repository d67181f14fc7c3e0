/*
 * Drives MT Core's console commands through the shared Mundo fixture, which runs lines as a player
 * would type them and returns the text they produced. Each test then checks that text against
 * values read back from the local player, the config entries or the rules classes. Tests that
 * change skills, talent, config, blueprints or spawned objects put them back or destroy them in a
 * finally block, because every class in the "Mundo" collection shares one world and one player.
 * Commands that need cheats go through Trampa. After a change, some steps run "/frames" or "/wait"
 * so the game's update loop applies it before the next assertion or test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PRIRONOR.Core;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.Especialidades;
using PRIRONOR.Core.Mana;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Planos;
using PRIRONOR.Core.Touki;
using PRIRONOR.Core.Vfx;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Core's console commands as the player types them, and the rules they rest on.</summary>
    [Collection("Mundo")]
    public class CoreComandosTests
    {
        /// <summary>
        /// Fixture xUnit injects for the "Mundo" collection; its Ejecutar runs the given lines in
        /// order and returns their output, which the tests search with Contains.
        /// </summary>
        private readonly Mundo _mundo;
        public CoreComandosTests(Mundo mundo) { _mundo = mundo; }

        /// <summary>
        /// Read on each access rather than cached, so a test sees whatever local player exists when
        /// it runs.
        /// </summary>
        private static Player P => Player.m_localPlayer;

        // Cheats on (devcommands toggles them), then the lines.
        private string Trampa(params string[] lineas)
        {
            // The check keeps a second devcommands from switching cheats back off when an earlier
            // test already turned them on.
            if (!global::Console.instance.IsCheatsEnabled()) _mundo.Ejecutar("devcommands");
            // Called with no lines, as MtManaAnadeYLlena does first, it only makes sure cheats are
            // on.
            return _mundo.Ejecutar(lineas);
        }

        [Fact]
        public void MtStatusInformaDelJugadorAparecido()
        {
            // Full: no regeneration tick moves them between the print and the check.
            P.Heal(P.GetMaxHealth(), false);
            // Eitr is the stat mt_status prints as Mana.
            P.AddEitr(P.GetMaxEitr());
            string salida = _mundo.Ejecutar("mt_status");
            Player p = Player.m_localPlayer;
            Assert.NotNull(p);
            Assert.Contains($"Health: {p.GetHealth():0}/{p.GetMaxHealth():0}", salida);
            // Passing salida as the message shows the whole printout when the mana line is
            // missing.
            Assert.True(salida.Contains($"Mana: {p.GetEitr():0}/{p.GetMaxEitr():0}"), salida);
            Assert.Contains("Magic talent: ", salida);
        }

        /// <summary>
        /// A bare key works when only one section has it; reset prints the default (6 here);
        /// DamagePerLevel exists in more than one section, so get asks for Section.Key; an unknown
        /// name is reported.
        /// </summary>
        [Fact]
        public void MtCfgCambiaYRestauraUnAjuste()
        {
            string salida = _mundo.Ejecutar("mt_cfg set MagicLightsMax 4");
            Assert.Contains("MT Core · Performance.MagicLightsMax = 4", salida);
            Assert.Equal(4, CoreConfig.LucesMagicasMax.Value);

            salida = _mundo.Ejecutar("mt_cfg reset MagicLightsMax", "mt_cfg get DamagePerLevel", "mt_cfg get NoSuchSetting");
            Assert.Contains("Performance.MagicLightsMax = 6 (default)", salida);
            Assert.Equal(6, CoreConfig.LucesMagicasMax.Value);
            Assert.Contains("Several settings match; use Section.Key:", salida);
            Assert.Contains("No setting named NoSuchSetting", salida);
        }

        [Fact]
        public void MtHabilidadesListaElCatalogo()
        {
            var todas = PRIRONOR.Core.Habilidades.Catalogo.Todas;
            string salida = _mundo.Ejecutar("mt_habilidades");
            // Counted after the command, so it uses the same knowledge state the printout reports.
            int sabidas = todas.Count(h => h.Conoce(P));
            Assert.Contains($"{todas.Count} abilities, {sabidas} known.", salida);
            foreach (var h in todas)
                Assert.Contains(h.Codigo + " · " + h.Nombre, salida);
            // The filter text matches no ability, so both counts come out zero.
            Assert.Contains("0 abilities, 0 known.", _mundo.Ejecutar("mt_abilities zzz_nothing_matches"));
        }

        [Fact]
        public void MtManaAnadeYLlena()
        {
            Trampa();
            float max = P.GetMaxEitr();
            float antes = P.GetEitr();
            string salida = Trampa("mt_mana 5");
            // The printed mana is capped at the maximum: with max 100 and 97 before, adding 5
            // prints "Mana: 100/100".
            Assert.Contains($"Mana: {Mathf.Min(antes + 5f, max):0}/{max:0}", salida);

            Trampa("mt_mana");
            // mt_mana with no amount fills the bar; equality is checked within 0.5.
            Assert.Equal(P.GetMaxEitr(), P.GetEitr(), 0.5f);
        }

        [Fact]
        public void MtPerfMuestraElMedidorYSoloLasLucesCercanasAlumbran()
        {
            Vector3 camara = Camera.main.transform.position;
            var luces = new List<Light>();
            // Two lights sit 0.1 m and 0.2 m from the camera and one 5000 m away; with the cap set
            // to 2, only the two closest may stay lit.
            foreach (float d in new[] { 0.1f, 0.2f, 5000f })
            {
                Light l = new GameObject("luz_prueba").AddComponent<Light>();
                l.transform.position = camara + Vector3.right * d;
                luces.Add(LucesMagicas.Registrar(l));
            }
            // Starting hidden makes the first mt_perf switch the meter on and the second switch it
            // off.
            Perf.Mostrar = false;
            try
            {
                // /screen returns what is drawn on screen, so the meter's FPS and light lines end
                // up in salida.
                string salida = _mundo.Ejecutar("mt_cfg set MagicLightsMax 2", "mt_perf", "/wait 1.2", "/screen");
                Assert.True(Perf.Mostrar);
                Assert.Contains("FPS ", salida);
                // Total counts every registered light, not only these three, so it is read rather
                // than assumed.
                Assert.Contains($"Magic lights: 2 lit of {LucesMagicas.Total}", salida);
                Assert.True(luces[0].enabled && luces[1].enabled);
                Assert.False(luces[2].enabled);

                _mundo.Ejecutar("mt_perf");
                Assert.False(Perf.Mostrar);
            }
            finally
            {
                // Unity's Destroy takes effect at the end of the frame, so the extra frame removes
                // the lights before the next test runs.
                _mundo.Ejecutar("mt_cfg reset MagicLightsMax");
                foreach (Light l in luces) UnityEngine.Object.Destroy(l.gameObject);
                _mundo.Ejecutar("/frames 1");
            }
        }

        // CORE-06: an embedded model (the circle's blank placeholder) prints its mesh data; a missing one or mod is told.
        [Fact]
        public void MtModeloVerDiceLaMallaOQueNoEsta()
        {
            string salida = _mundo.Ejecutar("mt_modelo_ver Teletransporte circulo_teletransporte simple 4",
                "mt_modelo_ver Core no_such_model", "mt_modelo_ver NoSuchMod anything");
            // Removes the object mt_modelo_ver leaves in the scene under this name.
            UnityEngine.Object.Destroy(GameObject.Find("MT_Diagnostico_circulo_teletransporte"));
            // The blank placeholder is a single triangle, so it reports 3 vertices, 1 triangle and
            // 16-bit indices.
            Assert.Contains("PRIRONOR.Teletransporte/circulo_teletransporte [simple] vertices=3 tris=1 submeshes=1 index=UInt16 badIndices=0 ", salida);
            Assert.Contains("Model «no_such_model» is not embedded in PRIRONOR.Core.", salida);
            Assert.Contains("No PRIRONOR mod matches «NoSuchMod».", salida);
        }

        [Fact]
        public void MtPiezasInventarioEscribeCadaPieza()
        {
            // Deleting first makes the count read next come only from this run.
            if (File.Exists(InventarioPiezas.Salida)) File.Delete(InventarioPiezas.Salida);
            string salida = _mundo.Ejecutar("mt_piezas_inventario");
            // Lines starting with # are not pieces; each remaining line is semicolon-separated,
            // starting with prefab name and category.
            string[] lineas = File.ReadAllLines(InventarioPiezas.Salida).Where(l => !l.StartsWith("#")).ToArray();
            Assert.Contains($"Pieces written: {lineas.Length} → {InventarioPiezas.Salida}", salida);
            Assert.Contains(lineas, l => l.StartsWith("piece_workbench;Crafting;"));
        }

        // The aliases turn English words into the skill ids before mt_level: every word reaches its skill.
        [Theory]
        [InlineData("reserve", "Reserve")]
        [InlineData("control", "Control")]
        [InlineData("mastery", "Mastery")]
        [InlineData("meditation", "Meditation")]
        public void MtLevelPoneLaHabilidad(string palabra, string nombre)
        {
            // Maps the word to the skill type so the level can be read before and restored after.
            Skills.SkillType tipo = palabra == "reserve" ? MTSkills.Reserva : palabra == "control" ? MTSkills.Control
                : palabra == "mastery" ? MTSkills.Dominio : MTSkills.Meditacion;
            float antes = P.GetSkillLevel(tipo);
            try
            {
                string salida = Trampa($"mt_level {palabra} 37");
                Assert.Contains($"{nombre} = 37", salida);
                Assert.Equal(37f, P.GetSkillLevel(tipo));
            }
            finally
            {
                // The :0 format rounds, so a level of 12.6 is restored as 13.
                Trampa($"mt_level {palabra} {antes:0}");
            }
        }

        [Fact]
        public void MtDragonGodFuerzaYQuitaLosTopes()
        {
            string salida = Trampa("mt_dragon_god on");
            Assert.True(Topes.IsDiosDragon(P));
            // While Dragon God is on, health and stamina both show the single TopeDiosDragon
            // value.
            Assert.Contains($"Dragon God: yes · caps: health {CoreConfig.TopeDiosDragon.Value:0}, stamina {CoreConfig.TopeDiosDragon.Value:0}", salida);

            salida = Trampa("mt_dragon_god off");
            Assert.False(Topes.IsDiosDragon(P));
            // Off, the player's own caps come back, and mana is listed too.
            Assert.Contains($"Dragon God: no · caps: health {Topes.Cap(P):0}, stamina {Topes.CapStamina(P):0}, mana {Topes.CapMana(P):0}", salida);
        }

        [Fact]
        public void MtTalentCambiaElTalento()
        {
            const string clave = "MT.Core.TalentoMagia";
            string antes = P.m_customData.TryGetValue(clave, out string v) ? v : null;
            // Status effects are looked up by the stable hash of their name, as SEMan expects.
            int laplace = "MT_TalentoLaplace".GetStableHashCode();
            int normal = "MT_TalentoNormal".GetStableHashCode();
            try
            {
                string salida = Trampa("mt_talent laplace");
                Assert.Equal(TipoTalento.Laplace, Talento.Tipo(P));
                Assert.Contains($"Magic talent: Laplace Factor (reserve ×{Talento.ReservaMult(P):0.00})", salida);
                Assert.False(P.GetSEMan().HaveStatusEffect(laplace));   // the badges are taken off (SE_Talento.Apply)

                salida = Trampa("mt_talent normal");
                Assert.Equal(TipoTalento.Normal, Talento.Tipo(P));
                Assert.Contains("Magic talent: Normal", salida);
                Assert.False(P.GetSEMan().HaveStatusEffect(normal));
            }
            finally
            {
                // Restores the raw custom-data entry, or removes it if there was none; Apply then
                // rebuilds the talent effects from it.
                if (antes != null) P.m_customData[clave] = antes; else P.m_customData.Remove(clave);
                SE_Talento.Apply(P);
                _mundo.Ejecutar("/frames 2");   // the restored talent's mana takes effect before the next test
            }
        }

        [Fact]
        public void MtSpecialtiesMuestraEspecialidadesYGremio()
        {
            string salida = _mundo.Ejecutar("mt_specialties");
            Assert.Contains("Specialties:", salida);
            foreach (Especialidad e in Especialidades.All)
            {
                float nivel = Especialidades.Level(P, e);
                // Name left-aligned in 11 characters, level right-aligned in 5 with one decimal,
                // then the title.
                Assert.Contains($"{Especialidades.DisplayName(e),-11} {nivel,5:0.0}  {Especialidades.Title(e, nivel)}", salida);
            }
            Assert.Contains("  Tank ", salida);
            // StoredRank is an index into Ranks.
            Assert.Contains($"Adventurers' Guild: rank {Gremio.Ranks[Gremio.StoredRank(P)]} · {Gremio.Points(P):0} points · {Gremio.Bosses(P).Count} bosses defeated", salida);
        }

        [Fact]
        public void MtSleepTrainConsolidaElEsfuerzoDelDia()
        {
            Esfuerzo.Sumar(P, 1500f, Esfuerzo.Fuente.Golpes);
            // The day's effort is read back rather than assumed to be 1500, so it is only checked
            // above 1.
            float esfuerzo = Esfuerzo.Hoy(P);
            Assert.True(esfuerzo > 1f);
            float antes = Entrenamiento.StaminaEntrenada(P);

            string salida = Trampa("mt_sleep_train");
            Assert.Contains($"Consolidated effort {esfuerzo:0}. Trained stamina {Entrenamiento.StaminaEntrenada(P):0.0}/", salida);
            Assert.Contains("[Center] You wake up", salida);
            // Sleeping consolidates the day's effort into trained stamina and empties it.
            Assert.Equal(0f, Esfuerzo.Hoy(P));
            Assert.True(Entrenamiento.StaminaEntrenada(P) > antes);
        }

        // CORE-21: the game's raiseskill lifts the Body Level and with it the tōki body cap that mt_status prints.
        [Fact]
        public void RaiseskillSubeElCuerpoYElTopeDelToki()
        {
            Skills.SkillType[] tipos = { Skills.SkillType.Swords, Skills.SkillType.Blocking, Skills.SkillType.Run, Skills.SkillType.Jump, Skills.SkillType.Swim };
            float[] antes = tipos.Select(t => P.GetSkillLevel(t)).ToArray();
            try
            {
                // The printout shows "Skill Swim = 100", so skills stop at 100: Swords at 20
                // raised by 100 lands on 100.
                string salida = Trampa(tipos.Select(t => "raiseskill " + t + " 100").Append("mt_status").ToArray());
                Assert.Contains("Skill Swim = 100", salida);
                float cuerpo = BodyLevel.Compute(P).Total;
                // Five skills at 100 must give a Body Level of at least 55.
                Assert.True(cuerpo >= 55f, salida);
                Assert.Contains($"body cap {ToukiRules.BodyCap(cuerpo)})", salida);
                Assert.True(ToukiRules.BodyCap(cuerpo) > 4);
            }
            finally
            {
                // Adding antes minus 100 undoes that: from 100, adding 20 − 100 = −80 returns
                // Swords to 20.
                for (int i = 0; i < tipos.Length; i++) P.GetSkills().CheatRaiseSkill(tipos[i].ToString(), antes[i] - 100f, false);
            }
        }

        [Fact]
        public void MtAwakenYMtSleepDespiertanYDuermenElToki()
        {
            // Sleeping first makes awaken start from a dormant tōki whatever an earlier test left.
            Trampa("mt_sleep");
            Assert.False(ToukiState.IsAwakened(P));

            string salida = Trampa("mt_awaken");
            Assert.True(ToukiState.IsAwakened(P));
            Assert.Contains("[Center] You feel mana flowing through your body: your Toki has awakened!", salida);

            salida = Trampa("mt_sleep");
            Assert.False(ToukiState.IsAwakened(P));
            Assert.Contains("Your Toki is dormant again.", salida);
        }

        // Each word reaches its milestone, "mastery" too (the alias turns it into "dominio" first).
        [Theory]
        [InlineData("reflex", Hito.Reflejo, "Reflex")]
        [InlineData("natural", Hito.Natural, "Natural Toki")]
        [InlineData("mastery", Hito.Maestria, "Mastery")]
        public void MtMilestoneCompletaElHito(string palabra, Hito hito, string nombre)
        {
            // The milestone is completed with the tōki awake; mt_sleep in finally returns it to
            // dormant.
            Trampa("mt_awaken");
            try
            {
                // Clears stored progress so the command has to fill it from zero.
                P.m_customData.Remove("PRIRONOR.Core.Hito." + hito);
                string salida = Trampa("mt_milestone " + palabra);
                float falta = Hitos.Needed(hito);
                Assert.Equal(falta, Hitos.Progress(P, hito));
                // Natural's need is printed divided by 60: a need of 1800 prints "30/30".
                float enTexto = hito == Hito.Natural ? falta / 60f : falta;
                Assert.Contains($"{nombre}: Lv {Hitos.NivelRequerido(hito)} + {enTexto:0}/{enTexto:0}", salida);
            }
            finally
            {
                Trampa("mt_sleep");
            }
        }

        [Fact]
        public void MtJournalFillAnotaYMtJournalSizeCuenta()
        {
            int antes = Cronica.Leer(P).Count;
            string salida = Trampa("mt_journal_fill 3", "mt_journal_size");
            int despues = Cronica.Leer(P).Count;
            // Entries stop at Cronica.Max, so adding 3 to a full chronicle leaves the count
            // unchanged.
            Assert.Equal(Math.Min(Cronica.Max, antes + 3), despues);
            Assert.Contains($"Added 3 entries. Chronicle: {despues}/60.", salida);
            Assert.Contains($"Chronicle entries: {despues}/60.", salida);
            Assert.Contains("[TopLeft] New entry in your journal (J)", salida);
            // The newest entry is the third filler, which reads level 3.
            Assert.Equal("My Toki reached level 3.", Cronica.Texto(Cronica.Leer(P).Last()));
        }

        [Fact]
        public void MtUnstuckLiberaElAtaque()
        {
            Assert.Contains("OK", _mundo.Ejecutar("mt_unstuck"));
            Assert.False(P.InAttack());
        }

        [Fact]
        public void MtPlanoGuardarVerListarYColocar()
        {
            // A random suffix keeps an old blueprint file from matching this one.
            string nombre = "prueba_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var puestas = new List<GameObject>();
            try
            {
                _mundo.Ejecutar("/goto 300 300");
                puestas.Add(_mundo.Poner<Piece>("/place piece_workbench").gameObject);
                string salida = _mundo.Ejecutar("mt_plano_ver 6");
                Assert.NotNull(VistaPlano.Activa);
                // The view counts the workbench just placed inside its 6 m radius.
                Assert.Contains("[Center] Blueprint view: 1 pieces will be saved (radius 6 m)", salida);

                salida = _mundo.Ejecutar($"mt_plano_guardar {nombre}", "mt_planos");
                string archivo = Path.Combine(Planos.Carpeta, nombre + ".blueprint");
                Assert.Contains("Saved 1 pieces to " + archivo, salida);
                Assert.True(File.Exists(archivo));
                // Saving closes the blueprint view.
                Assert.Null(VistaPlano.Activa);
                // The last non-empty line comes from mt_planos, so the listing includes the new
                // blueprint.
                Assert.Contains(nombre, salida.Split('\n').Last(l => l.Length > 0));

                // Sixty metres away, the saved workbench lies outside Bancos' 20 m radius and is
                // not counted.
                _mundo.Ejecutar("/goto 300 360");
                int antes = Bancos().Count;
                salida = Trampa($"mt_plano_colocar {nombre} noshield", "mt_plano_colocar no_such_blueprint");
                Assert.Contains("Built 1 pieces.", salida);
                Assert.Contains("Blueprint not found: no_such_blueprint", salida);
                Assert.Equal(antes + 1, Bancos().Count);
                // Adds the workbench just built to the objects destroyed in finally.
                puestas.AddRange(Bancos());
            }
            finally
            {
                Planos.Borrar(nombre);
                foreach (GameObject go in puestas) if (go != null) ZNetScene.instance.Destroy(go);
                _mundo.Ejecutar("/frames 1");
            }
        }

        // CORE-43/44: the Place tab's gold preview of another blueprint is not saved with what stands around the player.
        [Fact]
        public void PlanoGuardadoTrasVerOtroNoLlevaSusFantasmas()
        {
            var puestas = new List<GameObject>();
            Vector3 donde = P.transform.position;
            try
            {
                _mundo.Ejecutar("/goto -60 300");
                puestas.Add(_mundo.Poner<Piece>("/place woodwall").gameObject);
                puestas.Add(_mundo.Poner<Piece>("/place woodwall").gameObject);
                // F7 opens the blueprint window; choosing a blueprint on Place draws its preview
                // next to the two walls before saving.
                _mundo.Ejecutar("/key F7", "/click Place", "/click aldea_casa_granjero", "/frames 5", "/click Save", "/click Save blueprint");
                Assert.Contains("Saved 2 pieces as cabana.blueprint.", _mundo.Ejecutar("/screen"));
                // Preview pieces are named MT_Fantasma, so the saved file must not mention them.
                Assert.DoesNotContain("MT_Fantasma", File.ReadAllText(Path.Combine(Planos.Carpeta, "cabana.blueprint")));
            }
            finally
            {
                if (VentanaPlanos.Abierta) _mundo.Ejecutar("/key F7");
                Planos.Borrar("cabana");
                foreach (GameObject go in puestas) if (go != null) ZNetScene.instance.Destroy(go);
                // Invariant formatting writes the coordinates with a dot whatever the machine's
                // culture.
                _mundo.Ejecutar(FormattableString.Invariant($"/goto {donde.x} {donde.z}"));
            }
        }

        // Workbenches within 20 m of the player.
        private static List<GameObject> Bancos()
        {
            var lista = new List<Piece>();
            Piece.GetAllPiecesInRadius(P.transform.position, 20f, lista);
            // Matched by prefix because Unity names spawned copies with a "(Clone)" suffix.
            return lista.Where(pz => pz.gameObject.name.StartsWith("piece_workbench")).Select(pz => pz.gameObject).ToList();
        }

        [Fact]
        public void MtEscudoCambiaElEscudoMasCercano()
        {
            string salida = _mundo.Ejecutar("/goto -300 300", "/spawn MT_EscudoGremio 2");
            Assert.Contains("Spawned MT_EscudoGremio", salida);
            // The shield nearest the player is the one mt_escudo acts on.
            EscudoGremio escudo = EscudoGremio.MasCercano(P.transform.position);
            try
            {
                Assert.NotNull(escudo);
                salida = Trampa("mt_escudo off");
                Assert.False(escudo.Activo);
                Assert.Contains($"Shield: off, level {escudo.Nivel}, radius {escudo.Radio:0} m.", salida);

                // Radius and state change in one run; the printout reflects both.
                salida = Trampa("mt_escudo radius 15", "mt_escudo on");
                Assert.Equal(15f, escudo.Radio);
                Assert.True(escudo.Activo);
                Assert.Contains($"Shield: on, level {escudo.Nivel}, radius 15 m.", salida);
            }
            finally
            {
                if (escudo != null) ZNetScene.instance.Destroy(escudo.gameObject);
                _mundo.Ejecutar("/frames 1");
            }
        }

        [Fact]
        public void MtBossRegistraElJefeEnElGremioYLaCronica()
        {
            // A fresh key makes sure the guild has not already recorded this boss.
            string clave = "defeated_prueba_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string salida = Trampa("mt_boss " + clave);
            Assert.Contains(clave, Gremio.Bosses(P));
            Assert.Contains("[TopLeft] The Adventurers' Guild records your victory over the boss.", salida);
            // The chronicle entry carries the boss key as its only argument.
            Assert.Contains(Cronica.Leer(P), e => e.Clave == "cronica_boss" && e.Args.Length == 1 && e.Args[0] == clave);
        }

        [Fact]
        public void MtPartyInformaYLibera()
        {
            string salida = _mundo.Ejecutar("mt_party");
            // The party holds 4 slots; nobody is expected to be following nearby.
            Assert.Contains($"Party: {Companeros.Contar(P)}/4 slots used, 0 following nearby.", salida);

            salida = _mundo.Ejecutar("mt_party reset");
            Assert.Contains("Party slots freed.", salida);
            // Reset empties the count of used slots.
            Assert.Equal(0, Companeros.Contar(P));
        }

        // A blueprint written and read back keeps its pieces; a name with no usable letters saves nothing.
        [Fact]
        public void PlanoEscritoSeLeeIgual()
        {
            // The wall's rotation (y 0.7071, w 0.7071) is a quarter turn about the vertical axis.
            var piezas = new List<PiezaPlano>
            {
                new PiezaPlano { Nombre = "piece_workbench", Categoria = "Crafting", Px = 1f, Py = 0f, Pz = -2f, Rw = 1f, Sx = 1f, Sy = 1f, Sz = 1f },
                new PiezaPlano { Nombre = "wood_wall", Categoria = "BuildingWorkbench", Px = -1.5f, Py = 1f, Pz = 0.5f, Ry = 0.7071f, Rw = 0.7071f, Sx = 1f, Sy = 1f, Sz = 1f },
            };
            List<PiezaPlano> leidas = PlanoRules.LeerBlueprint(PlanoRules.Escribir(piezas, "casa", "tester"));
            Assert.Equal(piezas.Select(x => x.Nombre), leidas.Select(x => x.Nombre));
            // Compared to three decimals to allow for the text round trip.
            Assert.Equal(-1.5f, leidas[1].Px, 3);
            Assert.Equal(0.7071f, leidas[1].Ry, 3);
            // "../" has no letters a file name can keep, so the name comes back empty.
            Assert.Equal("", PlanoRules.NombreArchivo("../"));
        }
    }
}
