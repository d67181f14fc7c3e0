/*
 * Drives guild features through console commands on the shared Mundo fixture, then checks command
 * output, player data, coin counts and spawned objects. Most tests wrap their body in ConRestauro,
 * which snapshots custom data, position, coins and health and puts them back afterwards. Objects a
 * test spawns are cleared with Quitar by radius. Trampas turns dev commands on first where needed.
 * All tests in the "Mundo" collection share one player and one world, so each undoes its own
 * changes instead of relying on a fresh world.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.Viaje;
using PRIRONOR.Gremio.Correo;
using PRIRONOR.Gremio.Quests;
using PRIRONOR.Gremio.Viajes;
using PRIRONOR.Teletransporte;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Gremio: healer, boss rewards, rank, banner and circle rent, shops, bands and camps.</summary>
    [Collection("Mundo")]
    public class GremioJobsBTests
    {
        /// <summary>
        /// Injected by the xUnit collection fixture; the same world and player persist from test to
        /// test and across classes in the collection.
        /// </summary>
        private readonly Mundo _mundo;
        public GremioJobsBTests(Mundo mundo) { _mundo = mundo; }

        private static Player P => Player.m_localPlayer;

        /// <summary>
        /// Formats with the invariant culture so console commands always get a dot as decimal
        /// separator, e.g. 12.5f gives "12.5" and never "12,5".
        /// </summary>
        private static string C(float v) => v.ToString(CultureInfo.InvariantCulture);

        /// <summary>Runs a job with the player's data, coins and place put back afterwards.</summary>
        private void ConRestauro(System.Action accion)
        {
            // A copy, because the test body may change P.m_customData in place.
            var datos = new Dictionary<string, string>(P.m_customData);
            Vector3 donde = P.transform.position;
            int oro = Monedas.Contar(P.GetInventory());
            float salud = P.GetHealth();
            // Restoring in finally puts state back even when an assertion inside accion throws.
            try { accion(); }
            finally
            {
                // Clearing before refilling also drops keys the test added, not just the ones it
                // changed.
                P.m_customData.Clear();
                foreach (var kv in datos) P.m_customData[kv.Key] = kv.Value;
                // Balances only coins: an excess is withdrawn, a shortfall is given back; e.g. 40
                // before and 15 now gives "/give Coins 25". Other items are not restored here.
                int ahora = Monedas.Contar(P.GetInventory());
                if (ahora > oro) Monedas.Retirar(P.GetInventory(), ahora - oro);
                else if (ahora < oro) _mundo.Ejecutar("/give Coins " + (oro - ahora));
                // Only x and z are passed; height is left to the goto command.
                _mundo.Ejecutar("/goto " + C(donde.x) + " " + C(donde.z));
                P.SetHealth(salud);
            }
        }

        /// <summary>
        /// Destroys every networked object whose position is strictly closer than radio to centro,
        /// except the player itself, so anything standing there goes, not only what the test
        /// spawned.
        /// </summary>
        private static void Quitar(Vector3 centro, float radio)
        {
            foreach (ZNetView v in Object.FindObjectsOfType<ZNetView>())
            {
                // The null check covers objects already destroyed earlier in the loop, which Unity
                // reports as null.
                if (v != null && v.gameObject != P.gameObject && Vector3.Distance(v.transform.position, centro) < radio)
                    ZNetScene.instance.Destroy(v.gameObject);
            }
        }

        private void Trampas()
        {
            // The devcommands command toggles cheats, so it is run only when they are off; running
            // it again would turn them off.
            if (!global::Console.instance.IsCheatsEnabled()) _mundo.Ejecutar("devcommands");
        }

        [Fact]
        public void GRE13_ElCuranderoCobra25YCuraDelTodo()
        {
            ConRestauro(() =>
            {
                // Empties the purse so the refusal reads "you have 0" and no coins are taken.
                Monedas.Retirar(P.GetInventory(), Monedas.Contar(P.GetInventory()));
                P.SetHealth(5f);
                Assert.Contains("Not enough gold: it costs 25, you have 0.", _mundo.Ejecutar("gremio_curar"));
                Assert.Equal(5f, P.GetHealth());

                // 30 coins given, 25 charged: 5 are expected to remain.
                string salida = _mundo.Ejecutar("/give Coins 30", "gremio_curar");
                Assert.Contains("You and your party are fully healed.", salida);
                Assert.Equal(P.GetMaxHealth(), P.GetHealth());
                Assert.Equal(5, Monedas.Contar(P.GetInventory()));
            });
        }

        [Fact]
        public void GRE15_16_LosJefesDanPuntosUnaVezYSubenElRango()
        {
            Trampas();
            ConRestauro(() =>
            {
                // Makes the player a guild member before the boss rewards are reported.
                Afiliacion.Ingresar(P);
                int antes = GuildQuestManager.GetPlayerPoints(P);
                // Three bosses reported, then two waits for the rewards to arrive; the three must
                // total 350 points, 200 of them from Bonemass, which is enough to reach rank E.
                string salida = _mundo.Ejecutar("mt_boss defeated_eikthyr", "mt_boss defeated_gdking", "mt_boss defeated_bonemass", "/wait 6", "/wait 5");
                Assert.Contains(": +50 points.", salida);
                Assert.Contains("Bonemass: +200 points.", salida);
                Assert.Equal(antes + 350, GuildQuestManager.GetPlayerPoints(P));
                Assert.Contains("The Adventurers' Guild promotes you to rank E!", salida);
                Assert.Equal(RangoAventurero.E, EnlaceGremioCore.Rango(P));

                // A further wait brings no new award and the points stay put: each boss pays only
                // once.
                Assert.DoesNotContain("points.", _mundo.Ejecutar("/wait 6"));
                Assert.Equal(antes + 350, GuildQuestManager.GetPlayerPoints(P));
            });
        }

        [Fact]
        public void PremiosJefes_SoloLosNoCobradosYConocidos()
        {
            // Pendiente takes a boss key and a comma-separated list of those already paid: 0 when
            // the key is in the list, 200 for an unpaid Bonemass, and 0 for an unknown key even
            // with a null list.
            Assert.Equal(0, PremiosJefesRules.Pendiente("defeated_eikthyr", "defeated_gdking,defeated_eikthyr"));
            Assert.Equal(200, PremiosJefesRules.Pendiente("defeated_bonemass", "defeated_eikthyr"));
            Assert.Equal(0, PremiosJefesRules.Pendiente("defeated_nadie", null));
        }

        [Fact]
        public void GRE14_22_ElEstandarteVendeElCirculoYLlegaLaRenta()
        {
            ConRestauro(() =>
            {
                _mundo.Ejecutar("/goto 3000 0");
                // Far from any circle, placing the banner is refused.
                Assert.Contains("Cannot place MT_EstandarteGuardia here.", _mundo.Ejecutar("/place MT_EstandarteGuardia"));
                // Spawns an ancient circle 2 m ahead, looks at it and interacts; it must start
                // unowned.
                Mundo.Mira(_mundo.Poner<ZNetView>("/spawn MT_CirculoAntiguo 2").gameObject);
                _mundo.Ejecutar("/interact");
                ICirculoMundo circulo = Circulos.Cercano(P.transform.position, 4f);
                Assert.Equal(DuenoCirculo.Libre, circulo.Dueno);
                // Circles sold weeks ago and all released since: the new one's rent starts next week.
                string mundo = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
                // Week index: game seconds divided by 1800 gives the day, then divided by
                // CirculosRules.DiasSemana; e.g. with 7 days a week, 126000 s is day 70, week 10.
                long semana = (long)(ZNet.instance.GetTimeSeconds() / 1800d) / CirculosRules.DiasSemana;
                // Keys are suffixed with the world UID so records are per world; an empty sold
                // list and a last-rent week five back set up the case in the comment above.
                P.m_customData["mt_gremio_vendidos." + mundo] = "";
                P.m_customData["mt_gremio_renta_semana." + mundo] = (semana - 5).ToString(CultureInfo.InvariantCulture);
                try
                {
                    string salida = _mundo.Ejecutar("/place MT_EstandarteGuardia", "/frames 2");
                    Assert.Contains("You sold this circle to the Guild.", salida);
                    Assert.Equal(DuenoCirculo.Gremio, circulo.Dueno);
                    Assert.Single(RentaCirculos.Vendidos(P));
                    // Straight after the sale no rent is due yet.
                    Assert.False(RentaCirculos.Cobrar(P));

                    // A week later the rent comes by mail.
                    P.m_customData["mt_gremio_renta_semana." + mundo] = (semana - 1).ToString(CultureInfo.InvariantCulture);
                    Assert.True(RentaCirculos.Cobrar(P));
                    CorreoRules.Carta carta = Buzon.Cartas(P).Last();
                    Assert.Equal(CorreoRules.Tipo.RentaCirculos, carta.Tipo);
                    Assert.True(carta.Oro > 0);
                    Assert.False(RentaCirculos.Cobrar(P));
                }
                finally
                {
                    // Drops the circle from the player's network, then destroys the circle and
                    // banner within 8 m.
                    RedCirculos.Olvidar(P, circulo.Posicion, 6f);
                    Quitar(circulo.Posicion, 8f);
                }
            });
        }

        [Fact]
        public void GRE12_ElMercadoVendeConOroYJefe()
        {
            // Remembers the boss key so the finally removes it only if this test set it.
            bool llave = ZoneSystem.instance.GetGlobalKey("defeated_eikthyr");
            ConRestauro(() =>
            {
                int cobre = P.GetInventory().CountItems("$item_copper");
                // Lists the market, then asks for an item that is not sold.
                string salida = _mundo.Ejecutar("gremio_mercado", "gremio_buy nada");
                Assert.Contains("GUILD MARKET", salida);
                Assert.Contains("cobre", salida);
                Assert.Contains("That item is not sold here.", salida);
                try
                {
                    // The copper offer needs this boss key.
                    ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                    Monedas.Retirar(P.GetInventory(), Monedas.Contar(P.GetInventory()));
                    salida = _mundo.Ejecutar("/give Coins 100", "gremio_buy cobre");
                    // 100 coins less 45 leaves 55, and 5 copper arrive.
                    Assert.Contains("Bought Copper x5 for 45 gold.", salida);
                    Assert.Equal(55, Monedas.Contar(P.GetInventory()));
                    Assert.Equal(cobre + 5, P.GetInventory().CountItems("$item_copper"));
                }
                finally
                {
                    if (!llave) ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                    // Removes only the copper bought here.
                    P.GetInventory().RemoveItem("$item_copper", P.GetInventory().CountItems("$item_copper") - cobre);
                }
            });
        }

        [Fact]
        public void GRE18_LaBandaDeBarbarosAparece()
        {
            Trampas();
            ConRestauro(() =>
            {
                _mundo.Ejecutar("/goto 9000 0");
                // Identity rotation faces +z, north.
                P.transform.rotation = Quaternion.identity;   // facing north, into the Deep North (south of here is the Ashlands' lava)
                Vector3 aqui = P.transform.position;
                float max = P.GetMaxHealth();
                // Max health goes back in the finally; current health is put back by ConRestauro.
                P.SetMaxHealth(100000f);    // the band and the warlord must not kill the shared player
                P.SetHealth(100000f);
                try
                {
                    string salida = _mundo.Ejecutar("gremio_banda");
                    Assert.Contains("barbarians.", salida);
                    // At least three barbarians must stand within 80 m.
                    Assert.True(Character.GetAllCharacters().Count(c => c.name.StartsWith("MT_Barbaro")
                        && Vector3.Distance(c.transform.position, aqui) < 80f) >= 3);
                    Quitar(aqui, 100f);
                }
                finally
                {
                    Quitar(aqui, 100f);
                    P.SetMaxHealth(max);
                }
            });
        }

        // GRE-19: the warlord of a bandit fort falls, the fort is conquered, and the chest beside its banner opens with its
        // gold, which Take all moves into the inventory.
        [Fact]
        public void GRE19_ElCofreDeLaFortalezaConquistadaSeAbreYSuOroPasaAlInventario()
        {
            Trampas();
            ConRestauro(() =>
            {
                _mundo.Ejecutar("/goto 3000 1000");
                P.transform.rotation = Quaternion.identity;
                Vector3 aqui = P.transform.position;
                P.SetGodMode(true);    // the band must not kill the shared player
                try
                {
                    // Spawns an occupied bandit fort and waits 10 s for its band.
                    string salida = _mundo.Ejecutar("gremio_guarida fort", "/wait 10");
                    Assert.Contains("ocupada", salida);
                    // The warlord's guard gone and he struck down from behind (no block, no luck): the fort is conquered.
                    List<Character> banda = Character.GetAllCharacters().Where(c => c.name.StartsWith("MT_")
                        && Vector3.Distance(c.transform.position, aqui) < 60f).ToList();
                    // Single: exactly one warlord must be within 60 m.
                    Character caudillo = banda.Single(c => c.name.StartsWith("MT_CaudilloBandido"));
                    foreach (Character c in banda) if (c != caudillo) ZNetScene.instance.Destroy(c.gameObject);
                    // The hit lands at his centre along his own facing, i.e. from behind, with
                    // slash damage one above his health so a single hit kills.
                    HitData golpe = new HitData { m_point = caudillo.GetCenterPoint(), m_dir = caudillo.transform.forward };
                    golpe.m_damage.m_slash = caudillo.GetHealth() + 1f;
                    caudillo.Damage(golpe);
                    salida = _mundo.Ejecutar("/frames 2");
                    // A destroyed Unity object compares equal to null; the output is the failure
                    // message.
                    Assert.True(caudillo == null, salida);
                    Assert.Contains("Guarida de bandidos conquistada", salida + _mundo.Ejecutar("/wait 6"));

                    // The nearest wooden chest is taken as the one by the banner.
                    Container cofre = Mundo.Cercano<Container>("piece_chest_wood");
                    int oro = cofre.GetInventory().CountItems("Coins");
                    Assert.True(oro > 0);
                    Vector3 donde = cofre.transform.position;
                    // Stands 1 m south of the chest, then looks at it and opens it.
                    _mundo.Ejecutar("/goto " + C(donde.x) + " " + C(donde.z - 1f));
                    Mundo.Mira(cofre.gameObject);
                    _mundo.Ejecutar("/interact");
                    // The screen dump lists the chest's contents as UI text.
                    Assert.Contains("UI Text Container/item: Coins x" + oro, _mundo.Ejecutar("/screen"));
                    int antes = P.GetInventory().CountItems("Coins");
                    _mundo.Ejecutar("/click Take all");
                    Assert.Equal(antes + oro, P.GetInventory().CountItems("Coins"));
                    // The chest ends empty, its item list leaves the screen, and Escape closes it
                    // without opening the menu.
                    Assert.Equal(0, cofre.GetInventory().NrOfItems());
                    Assert.DoesNotContain("Container/item", _mundo.Ejecutar("/screen"));
                    _mundo.Ejecutar("/key Escape");
                    Assert.False(Menu.IsVisible());
                }
                finally
                {
                    Quitar(aqui, 100f);
                    P.SetGodMode(false);
                }
            });
        }

        [Fact]
        public void GRE20_UnaCeldaLejanaTieneSuCampamentoDelGremio()
        {
            ConRestauro(() =>
            {
                // The world UID feeds the camp rules that decide which cells have a camp.
                long mundo = ZNet.instance.GetWorldUID();
                string salida = "";
                int celda = 3;
                // A cell whose camp nobody built yet: other tests' travels build the camps they pass near.
                for (; celda < 30 && !salida.Contains("(not built yet"); celda++)
                {
                    if (!PRIRONOR.Gremio.Mundo.CampamentoRules.TieneCampamento(mundo, celda, 0)) continue;
                    salida = _mundo.Ejecutar("/goto " + (celda * 512 + 100) + " 100", "gremio_campamentos");
                }
                // Captures the cell index and the camp's x and z.
                var m = System.Text.RegularExpressions.Regex.Match(salida, @"Cell (\d+),0: has a camp near (-?\d+), (-?\d+) \(not built yet");
                Assert.True(m.Success, salida);
                var sitio = new Vector3(float.Parse(m.Groups[2].Value), 0f, float.Parse(m.Groups[3].Value));
                try
                {
                    // The cell placer looks at the players every 10 s; the camp banner brings its guards, bank and mailbox as it starts.
                    salida = _mundo.Ejecutar("/goto " + m.Groups[2].Value + " " + m.Groups[3].Value, "/wait 11");
                    Assert.Contains("Campamento del Gremio en", salida);
                    Assert.Contains(Character.GetAllCharacters(), c => c.name.StartsWith("MT_Guardia_Infanteria") && Utils.DistanceXZ(c.transform.position, sitio) < 30f);
                    Assert.Contains(Character.GetAllCharacters(), c => c.name.StartsWith("MT_Guardia_Arquero") && Utils.DistanceXZ(c.transform.position, sitio) < 30f);
                    var piezas = Object.FindObjectsOfType<Piece>().Where(x => Utils.DistanceXZ(x.transform.position, sitio) < 30f).Select(x => x.name).ToList();
                    Assert.Contains(piezas, n => n.StartsWith("MT_EstandarteCampamento"));
                    Assert.Contains(piezas, n => n.StartsWith("MT_Banco"));
                    Assert.Contains(piezas, n => n.StartsWith("MT_BuzonGremio"));
                }
                finally
                {
                    Quitar(sitio, 60f);
                    // Removes the cell's global key so its camp counts as not built for later
                    // tests.
                    ZoneSystem.instance.RemoveGlobalKey(PRIRONOR.Gremio.Mundo.CampamentoRules.ClaveCelda(int.Parse(m.Groups[1].Value), 0));
                }
            });
        }

        // GRE-20 with ShowGuildCamps: a camp whose site is off its zone's centre is sighted once and its pin stays.
        [Fact]
        public void GRE20_ElCampamentoAvistadoSeMarcaUnaVez()
        {
            // Turns on camp map marks, registers the place type and adds the sighting component on
            // a fresh GameObject; all three are undone in the finally.
            ConfigViajes.CampamentosEnMapa.Value = true;
            PRIRONOR.Core.Mapa.LugaresMapa.Registrar("gremio_campamento", null, "gremio_map_camp");
            GameObject avistador = new GameObject("avistador");
            avistador.AddComponent<PRIRONOR.Gremio.Mundo.AvistadorCampamentos>();
            ConRestauro(() =>
            {
                try
                {
                    string salida = _mundo.Ejecutar("/goto 100 100", "gremio_campamentos", "/wait 4");
                    Assert.Contains("Cell 0,0: has a camp", salida);
                    Assert.Contains("Sighted: Guild camp. Marked on your map.", salida);
                    // Ten more seconds bring no second sighting.
                    Assert.DoesNotContain("Sighted: Guild camp", _mundo.Ejecutar("/wait 10"));
                    // M opens the map, the screen dump shows the pin's name, M closes it.
                    Assert.Contains("/name: Guild camp", _mundo.Ejecutar("/key M", "/screen", "/key M"));
                }
                finally
                {
                    Object.Destroy(avistador);
                    ConfigViajes.CampamentosEnMapa.Value = false;
                    // Forgets camp marks within 2000 m of the player.
                    PRIRONOR.Core.Mapa.MarcasLugares.Olvidar("gremio_campamento", P.transform.position, 2000f);
                }
            });
        }

        [Fact]
        public void GRE21_ElPuestoDelGremioCreceConSuCajaSinJugadoresCerca()
        {
            ConRestauro(() =>
            {
                // A circle spawned here must belong to the guild straight away.
                _mundo.Ejecutar("/goto 7000 0", "/spawn MT_CirculoAntiguo 2");
                ICirculoMundo circulo = Circulos.Cercano(P.transform.position, 4f);
                try
                {
                    Assert.Equal(DuenoCirculo.Gremio, circulo.Dueno);
                    Assert.Contains("Outpost: owner Gremio, stage 0/5, upgrades 0/3 (1 blueprints)", _mundo.Ejecutar("gremio_puesto"));
                    ((Component)circulo).GetComponent<ZNetView>().GetZDO().Set("mt_puesto_caja", 100000);
                    _mundo.Ejecutar("/goto 7000 400", "/wait 11", "/goto 7000 0");
                    Assert.Matches(@"Outpost: owner Gremio, stage 5/5, upgrades [1-3]/3", _mundo.Ejecutar("gremio_puesto"));
                }
                finally
                {
                    RedCirculos.Olvidar(P, circulo.Posicion, 6f);
                    Quitar(circulo.Posicion, 40f);
                }
            });
        }

        [Fact]
        public void GRE17_UnGrupoDeAventurerosLuchaAcampaYViaja()
        {
            Trampas();
            ConRestauro(() =>
            {
                // A greydwarf camp the world's generation left in the Black Forest, the nearest to the start.
                Vector3 lugar = ZoneSystem.instance.GetLocationList().Where(l => l.m_location.m_prefabName == "Greydwarf_camp1")
                    .OrderBy(l => l.m_position.magnitude).First().m_position;
                // Hash of the ZDO key holding the party's phase.
                int fase = "mt_grupo_fase".GetStableHashCode();
                List<Character> grupo = new List<Character>();
                try
                {
                    // Daytime, then 70 m west of the camp, and a party is sent there.
                    string salida = _mundo.Ejecutar("/time 0.3", "/goto " + C(lugar.x - 70f) + " " + C(lugar.z), "gremio_encuentros grupo");
                    Assert.Contains("Greydwarf_camp1  70 m  [village]", salida);
                    Assert.Matches(@"Party of \d sent\.", salida);
                    grupo = Character.GetAllCharacters().Where(c => c.name.StartsWith("MT_Aventurero")
                        && Vector3.Distance(c.transform.position, lugar) < 40f).ToList();
                    Assert.NotEmpty(grupo);

                    // They fight what stands in the camp.
                    _mundo.Ejecutar("/goto " + C(lugar.x - 3f) + " " + C(lugar.z), "/spawn Greydwarf_Elite 2", "/goto " + C(lugar.x - 70f) + " " + C(lugar.z));
                    System.Func<bool> enPie = () => Character.GetAllCharacters().Any(c => c.name.StartsWith("Greydwarf_Elite") && !c.IsDead()
                        && Vector3.Distance(c.transform.position, lugar) < 60f);
                    // Waits up to 12 × 5 s = 60 s for the elite to fall.
                    for (int i = 0; i < 12 && enPie(); i++) _mundo.Ejecutar("/wait 5");
                    Assert.False(enPie());

                    // Calm for 40 s: they camp around a fire; after their 90 s rest, by day, they travel on (and camp where they arrive).
                    _mundo.Ejecutar("/wait 45");
                    Character lider = grupo.First(c => c != null && !c.IsDead());
                    // Phase 2 goes with a fire within 12 m of the leader, the camping stage.
                    Assert.Equal(2, lider.GetComponent<ZNetView>().GetZDO().GetInt(fase));
                    Assert.Contains(Object.FindObjectsOfType<Fireplace>(), f => Vector3.Distance(f.transform.position, lider.transform.position) < 12f);
                    Vector3 acampada = lider.transform.position;
                    // Waits up to 20 × 10 s for the leader to move 30 m from where he camped.
                    for (int i = 0; i < 20 && Vector3.Distance(lider.transform.position, acampada) < 30f; i++) _mundo.Ejecutar("/wait 10");
                    Assert.True(Vector3.Distance(lider.transform.position, acampada) >= 30f);
                    Assert.NotEqual(Vector3.zero, lider.GetComponent<ZNetView>().GetZDO().GetVec3("mt_grupo_destino", Vector3.zero));
                }
                finally
                {
                    // Clears around each member wherever he went, then 250 m around the camp, and
                    // sets the time back.
                    foreach (Character c in grupo) if (c != null) Quitar(c.transform.position, 20f);
                    Quitar(lugar, 250f);
                    _mundo.Ejecutar("/time 0.5");
                }
            });
        }
    }
}
