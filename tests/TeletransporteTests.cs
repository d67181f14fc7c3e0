/*
 * Integration tests for teleport circles, run in the live game world shared by the "Mundo"
 * collection. Most tests send console commands through _mundo.Ejecutar to move the player, place
 * circles and press keys. They then read the text that "/screen" returns, the coin count and the
 * player's position. IrA, PonerYActivar, DejarMonedas and Fila build each scene, and Quitar plus
 * the finally blocks undo it, because the world, the player's circle list and the registered toll
 * outlast a single test. The Celdas tests call RedCirculosRules directly with fixed world seeds
 * and need no world.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Viaje;
using PRIRONOR.Teletransporte;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Teletransporte (006): circles, the destinations window, travel, the scroll and the ancient circles of the world.</summary>
    [Collection("Mundo")]
    public class TeletransporteTests
    {
        /// <summary>
        /// xUnit injects this collection fixture. Every class in the "Mundo" collection gets the
        /// same instance, and tests in one collection do not run in parallel, so each test here
        /// starts from whatever world state the previous one left.
        /// </summary>
        private readonly Mundo _mundo;
        public TeletransporteTests(Mundo mundo) { _mundo = mundo; }

        private static Player Jugador => Player.m_localPlayer;

        /// <summary>
        /// Formats with at most two decimals and the invariant culture, so the console command
        /// always gets a dot separator whatever the machine's locale; 4000f gives "4000" and 2.5f
        /// gives "2.5".
        /// </summary>
        private static string Coord(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        // The player goes there and waits until the game lets them teleport again (2 s after arriving).
        private void IrA(float x, float z)
        {
            _mundo.Ejecutar("/goto " + Coord(x) + " " + Coord(z), "/wait 2.1");
        }

        // A circle placed in front of the player and activated with E; returns it.
        private CirculoTeletransporte PonerYActivar(float x, float z)
        {
            IrA(x, z);
            // Only the start of the activation message is checked, because the rest of the
            // circle's name is not fixed by this helper.
            var circulo = _mundo.Poner<CirculoTeletransporte>("/place MT_PortalGremio");
            // Mira points the player at the circle, so the next /interact reaches it and not
            // another object in front.
            Mundo.Mira(circulo.gameObject);
            Assert.Contains("Teleport circle activated: Circle of the ", _mundo.Ejecutar("/interact"));
            return circulo;
        }

        // Forgets the circles (player's list) and removes them from the world, so other tests don't see them.
        private static void Quitar(params CirculoTeletransporte[] circulos)
        {
            foreach (CirculoTeletransporte c in circulos)
            {
                if (c == null) continue;
                // The circle is forgotten by position and radius rather than by object reference,
                // so this has to run while the object still exists and its transform can be read.
                RedCirculos.Olvidar(Jugador, c.transform.position, 6f);
                ZNetScene.instance.Destroy(c.gameObject);
            }
            // Closing the window at the end keeps a window left open by a failed assertion from
            // reaching the next test.
            VentanaDestinosCirculo.Cerrar();
        }

        private static void DejarMonedas(int n)
        {
            Inventory inv = Jugador.GetInventory();
            // Every coin is removed first, so n sets the exact count instead of adding to what
            // earlier tests left; with n of 0 the inventory ends up empty of coins.
            Monedas.Retirar(inv, Monedas.Contar(inv));
            if (n > 0) inv.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), n);
        }

        /// <summary>
        /// Only horizontal distance counts: height differences between terrain at the player and at
        /// a circle do not affect the arrival checks or the metres shown in a row.
        /// </summary>
        private static float DistanciaXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        // The second line of a destination's row in the window, as the player sees it from here: "Biome  •  N m".
        private static string Fila(CirculoTeletransporte destino)
        {
            Vector3 pos = destino.transform.position;
            // The text has to match the window's row exactly, because tests click rows by this
            // string. The distance is rounded to whole metres from where the player stands now, so
            // a circle 150.4 m away gives "... 150 m".
            return RedCirculos.ObtenerNombreBioma(RedCirculos.ObtenerBioma(pos)) + "  •  "
                + string.Format("{0:0} m", DistanciaXZ(pos, Jugador.transform.position));
        }

        // A toll as MT Gremio charges it: a fixed fee in coins taken from the inventory.
        private sealed class PeajeFijo : IPeajeCirculos
        {
            public int Oro;
            /// <summary>
            /// The fee ignores every argument and is always Oro; Cobrar returns what
            /// Monedas.Retirar reports, so a withdrawal that fails also refuses the charge.
            /// </summary>
            public int Tarifa(Player p, Vector3 origen, Vector3 destino, DuenoCirculo dueno, long vendedor) => Oro;
            public bool Cobrar(Player p, int oro, Vector3 destino) => Monedas.Retirar(p.GetInventory(), oro);
        }

        // ---- TEL-01 ----
        [Fact]
        public void Tel01_ElCirculoSeConstruyeConElMartilloYElAntiguoNoSeDesmonta()
        {
            PieceTable martillo = ZNetScene.instance.GetPrefab("_HammerPieceTable").GetComponent<PieceTable>();
            // The piece is looked up by prefab name in the hammer's build table, so a piece
            // registered under another table fails the NotNull below.
            GameObject portal = martillo.m_pieces.FirstOrDefault(g => g.name == "MT_PortalGremio");
            Assert.NotNull(portal);
            Piece pieza = portal.GetComponent<Piece>();
            Assert.Equal(Piece.PieceCategory.Misc, pieza.m_category);
            Assert.Equal("Stone:20 FineWood:20 GreydwarfEye:10 SurtlingCore:2",
                string.Join(" ", pieza.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)));
            Assert.Equal("Teleport Circle", Localization.instance.Localize(pieza.m_name));
            Assert.NotNull(portal.GetComponent<CirculoTeletransporte>());
            Assert.Equal("gremio_circulo", portal.GetComponent<PRIRONOR.Core.Mapa.LugarMarcable>().Tipo);

            // The ancient circle is checked for no WearNTear component, m_canBeRemoved false and
            // Antiguo true.
            GameObject antiguo = ZNetScene.instance.GetPrefab("MT_CirculoAntiguo");
            Assert.Null(antiguo.GetComponent<WearNTear>());
            Assert.False(antiguo.GetComponent<Piece>().m_canBeRemoved);
            Assert.True(antiguo.GetComponent<CirculoTeletransporte>().Antiguo);
        }

        // TEL-01: an activated circle's light (hung with its model) breathes: its intensity on screen rises and falls around 2.2.
        [Fact]
        public void Tel01_LaLuzDelCirculoRespira()
        {
            CirculoTeletransporte a = PonerYActivar(3000f, 0f);
            try
            {
                var luz = new List<float>();
                for (int i = 0; i < 3; i++)
                {
                    // Each pass advances 15 frames and reads the light's intensity from the
                    // bracketed number after its object path in the screen dump; three samples are
                    // taken.
                    var m = System.Text.RegularExpressions.Regex.Match(_mundo.Ejecutar("/frames 15", "/screen"), @"Light MT_PortalGremio\(Clone\)/MT_Circulo_Luz \[([0-9.]+)\]");
                    Assert.True(m.Success);
                    luz.Add(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
                }
                // Every sample must lie within 30% of 2.2, that is from 1.54 to 2.86, and at least
                // two samples must differ, so a light stuck at one value fails.
                Assert.All(luz, l => Assert.InRange(l, 2.2f * 0.7f, 2.2f * 1.3f));
                Assert.True(luz.Distinct().Count() > 1, string.Join(" ", luz));
            }
            finally { Quitar(a); }
        }

        // ---- TEL-02 ----
        [Fact]
        public void Tel02_LaPrimeraEActivaYLaSiguienteAbreLosDestinos()
        {
            CirculoTeletransporte a = PonerYActivar(2000f, 0f);
            IrA(2000f, 120f);
            // b is placed 120 m north of the activated circle a but is not activated yet.
            var b = _mundo.Poner<CirculoTeletransporte>("/place MT_PortalGremio");
            try
            {
                Assert.Contains("Not activated", b.GetHoverText());
                Assert.Equal(DuenoCirculo.Construido, b.Dueno);

                Mundo.Mira(b.gameObject);
                string salida = _mundo.Ejecutar("/interact");
                Assert.Contains("Teleport circle activated", salida);
                // The first interaction only activates; the window stays closed until the next
                // one.
                Assert.False(VentanaDestinosCirculo.Abierta);
                Assert.Contains("destinations active", b.GetHoverText());

                Mundo.Mira(b.gameObject);
                salida = _mundo.Ejecutar("/interact", "/screen");
                Assert.True(VentanaDestinosCirculo.Abierta);
                Assert.Contains("Label: Teleport Circles", salida);
                // Fila(a) is computed from where the player stands now, at b, the same viewpoint
                // the window uses for its distance.
                Assert.Contains("Label: " + Fila(a), salida);

                _mundo.Ejecutar("/key Escape");
                Assert.False(VentanaDestinosCirculo.Abierta);
            }
            finally { Quitar(a, b); }
        }

        // ---- TEL-03: travel from the window, paying the toll, with a follower ----
        [Fact]
        public void Tel03_ViajarDesdeLaVentanaCobraElPeajeYLlevaALosCompaneros()
        {
            // The toll is global state, so the current one is saved here and put back in finally
            // for the tests that follow.
            IPeajeCirculos antes = Circulos.Peaje;
            CirculoTeletransporte a = PonerYActivar(4000f, 0f);
            CirculoTeletransporte b = PonerYActivar(4000f, 150f);
            GameObject npc = null;
            try
            {
                Circulos.RegistrarPeaje(new PeajeFijo { Oro = 5 });
                // 12 coins against a 5-coin toll: after paying, 12 − 5 = 7 remain, as checked
                // after the click.
                DejarMonedas(12);
                Mundo.Mira(b.gameObject);
                _mundo.Ejecutar("/interact");
                Assert.True(VentanaDestinosCirculo.Abierta);

                // A companion who follows the player.
                npc = _mundo.Poner<Humanoid>("/spawn Dverger 2").gameObject;
                // Seguir reports its refusal reason in motivo, which becomes the failure message.
                Assert.True(npc.AddComponent<CompaneroNpc>().Seguir(Jugador, out string motivo), motivo);

                string salida = _mundo.Ejecutar("/click " + Fila(a), "/screen");
                // After the row is selected, the detail panel shows a Distance label followed by
                // the metres part of the row text, the piece after the bullet separator, e.g. "150
                // m".
                Assert.Contains("Label: Distance\nLabel: " + Fila(a).Split("  •  ")[1] + "\n", salida);
                Assert.Contains("Label: Cost", salida);
                Assert.Contains("Label: 5", salida);
                salida = _mundo.Ejecutar("/click TRAVEL  »");
                Assert.False(VentanaDestinosCirculo.Abierta);
                Assert.Equal(7, Monedas.Contar(Jugador.GetInventory()));
                // The jump happens inside the void transition, not at the click.
                Assert.True(VacioTeleport.Viajando);
                // Straight after the click the coins are already gone, but the player is still
                // within 6 m of b.
                Assert.True(DistanciaXZ(Jugador.transform.position, b.transform.position) < 6f);

                // 12 seconds covers the void transition, and the output is appended so the arrival
                // message is searched in the whole sequence.
                salida += _mundo.Ejecutar("/wait 12");
                Assert.Contains("The circle carries you and your party through the void.", salida);
                Assert.True(DistanciaXZ(Jugador.transform.position, a.transform.position) < 1f);
                // The follower must land within 3.5 m of a, a looser bound than the player's 1 m.
                Assert.True(DistanciaXZ(npc.transform.position, a.transform.position) < 3.5f);
            }
            finally
            {
                Circulos.RegistrarPeaje(antes);
                // Despedir ends the follow before the companion's object is destroyed; the null
                // checks cover a spawn that failed.
                if (npc != null) { npc.GetComponent<CompaneroNpc>()?.Despedir(); ZNetScene.instance.Destroy(npc); }
                Quitar(a, b);
            }
        }

        // ---- TEL-03: the toll blocks a destination the player can't pay ----
        [Fact]
        public void Tel03_SinOroParaElPeajeNoSeViaja()
        {
            IPeajeCirculos antes = Circulos.Peaje;
            CirculoTeletransporte a = PonerYActivar(4500f, 0f);
            CirculoTeletransporte b = PonerYActivar(4500f, 150f);
            try
            {
                Circulos.RegistrarPeaje(new PeajeFijo { Oro = 5 });
                // 3 coins against a 5-coin toll leaves 5 − 3 = 2 short, the figure the window
                // reports.
                DejarMonedas(3);
                Mundo.Mira(b.gameObject);
                _mundo.Ejecutar("/interact");
                string salida = _mundo.Ejecutar("/click " + Fila(a), "/screen");
                Assert.Contains("Button (disabled): TRAVEL  »", salida);
                Assert.Contains("You need 2 more gold", salida);
                // Clicking the disabled button and waiting must change nothing: coins stay at 3
                // and the player stays by b.
                _mundo.Ejecutar("/click TRAVEL  »", "/wait 3");
                Assert.Equal(3, Monedas.Contar(Jugador.GetInventory()));
                Assert.True(DistanciaXZ(Jugador.transform.position, b.transform.position) < 6f);
            }
            finally
            {
                Circulos.RegistrarPeaje(antes);
                DejarMonedas(0);
                Quitar(a, b);
            }
        }

        // ---- TEL-03: the cheat ----
        [Fact]
        public void Tel03_ElTrucoLlevaAlPrimerCirculoActivado()
        {
            CirculoTeletransporte a = PonerYActivar(5000f, 0f);
            // The player moves 400 m from the only circle activated here, so the jump is easy to
            // tell apart.
            IrA(5000f, 400f);
            try
            {
                // devcommands toggles cheats, so it is only sent when they are off; mt_circulo_tp
                // needs them.
                if (!Console.instance.IsCheatsEnabled()) _mundo.Ejecutar("devcommands");
                // The expected target is the first entry RedCirculos.ObtenerDestinos returns for
                // the player's position with a 6 m radius, the same list the cheat is checked
                // against.
                DestinoCirculo primero = RedCirculos.ObtenerDestinos(Jugador, Jugador.transform.position, 6f)[0];
                string salida = _mundo.Ejecutar("mt_circulo_tp", "/wait 12");
                Assert.Contains("through the void", salida);
                Assert.True(DistanciaXZ(Jugador.transform.position, primero.Posicion) < 1f);
            }
            finally { Quitar(a); }
        }

        // ---- TEL-04 ----
        [Fact]
        public void Tel04_ElPergaminoSeVendeYAlUsarloAbreLosDestinosYSeGasta()
        {
            var tienda = new GameObject("Haldor_prueba");
            Trader mercader = tienda.AddComponent<Trader>();
            _mundo.Ejecutar("/frames 1");
            // The offer is read after one frame on a bare Trader, so the scroll has to be in its
            // item list by then; Single fails if it is missing or listed twice.
            Trader.TradeItem oferta = mercader.m_items.Single(i => i.m_prefab.name == "MT_PergaminoGremio");
            Assert.Equal(60, oferta.m_price);
            Object.Destroy(tienda);

            CirculoTeletransporte a = PonerYActivar(6000f, 0f);
            IrA(6000f, 300f);
            try
            {
                // The scroll opens the destinations window with no circle nearby; the window shows
                // the scroll count and the warning that it burns.
                string salida = _mundo.Ejecutar("/give MT_PergaminoGremio", "/use MT_PergaminoGremio", "/screen");
                Assert.True(VentanaDestinosCirculo.Abierta);
                Assert.Contains("The scroll burns when you travel", salida);
                Assert.Contains("1 scroll", salida);
                _mundo.Ejecutar("/click " + Fila(a), "/click TRAVEL  »");
                // The scroll is already gone right after TRAVEL is clicked, before the 12-second
                // wait for arrival.
                Assert.DoesNotContain(Jugador.GetInventory().GetAllItems(), PergaminoTeletransporte.Es);
                _mundo.Ejecutar("/wait 12");
                Assert.True(DistanciaXZ(Jugador.transform.position, a.transform.position) < 1f);
            }
            finally { Quitar(a); }
        }

        // ---- TEL-05 ----
        [Fact]
        public void Tel05_AlAcercarseSeColocaElCirculoAntiguoDeLaCeldaYLaConsolaLoDice()
        {
            long mundo = ZNet.instance.GetWorldUID();
            var sitios = new List<Vector3>();
            int cx = 0, cy = 0;
            bool hallada = false;
            // Scans cells 2 to 7 on both axes for the first cell that should have a circle, is not
            // yet marked by its global key, and where ColocadorCirculos.Sitios finds a site;
            // sitios holds that cell's sites when the loop stops.
            for (int i = 2; i < 8 && !hallada; i++)
                for (int j = 2; j < 8 && !hallada; j++)
                {
                    // A set ClaveCelda key marks a cell whose circle has already been placed, so
                    // those cells are skipped.
                    if (!RedCirculosRules.TieneCirculo(mundo, i, j) || ZoneSystem.instance.GetGlobalKey(RedCirculosRules.ClaveCelda(i, j))) continue;
                    ColocadorCirculos.Sitios(mundo, i, j, sitios);
                    if (sitios.Count > 0) { cx = i; cy = j; hallada = true; }
                }
            Assert.True(hallada);
            Vector3 sitio = sitios[0];

            // Standing 2 m from the site and waiting 11 s gives the placer time to act before
            // mt_circulos reports.
            IrA(sitio.x, sitio.z + 2f);
            string salida = _mundo.Ejecutar("/wait 11", "mt_circulos");
            // The console shows the site rounded to whole metres: a site at 1234.6, 987.2 appears
            // as "circle near 1235, 987".
            Assert.Contains("Cell " + cx + "," + cy + ": circle near " + Coord(Mathf.Round(sitio.x)) + ", " + Coord(Mathf.Round(sitio.z)), salida);
            Assert.True(ZoneSystem.instance.GetGlobalKey(RedCirculosRules.ClaveCelda(cx, cy)));
            // Whether the line says guild or free is decided by EsDelGremio for the same seed and
            // cell.
            Assert.Contains(RedCirculosRules.EsDelGremio(mundo, cx, cy) ? "(guild) - placed" : "(free) - placed", salida);
            var circulo = (CirculoTeletransporte)Circulos.Cercano(sitio, 8f);
            Assert.NotNull(circulo);
            Assert.True(circulo.DelMundo);

            // An ancient circle takes the cell's rune as its name when activated,
            try
            {
                Mundo.Mira(circulo.gameObject);
                salida = _mundo.Ejecutar("/interact");
                // The activation message carries the rune RedCirculosRules.Runa gives for this
                // seed and cell.
                Assert.Contains("Teleport circle activated: " + RedCirculosRules.Runa(mundo, cx, cy) + " Circle (", salida);
                // and its discovery makes the news, once.
                Vector3 pos = circulo.transform.position;
                // News entries are matched by a B field that starts with the circle's rounded x
                // and z, e.g. "1235:987:"; Assert.Single fails on no match and on a duplicate.
                string donde = Mathf.RoundToInt(pos.x).ToString(CultureInfo.InvariantCulture) + ":" + Mathf.RoundToInt(pos.z).ToString(CultureInfo.InvariantCulture) + ":";
                Assert.Single(PRIRONOR.Core.Registro.Noticias.Lista(), n => n.Tipo == "circulo" && n.B.StartsWith(donde));
            }
            finally { RedCirculos.Olvidar(Jugador, circulo.transform.position, 6f); }
        }

        // ---- Cell rules ----
        [Fact]
        public void Celdas_ElInicioSiempreTieneCirculoLibreYFueraDeSuZona()
        {
            // Seeds 1, 38, 75, 112, 149 and 186: six worlds in all.
            for (long mundo = 1; mundo < 200; mundo += 37)
            {
                Assert.True(RedCirculosRules.TieneCirculo(mundo, 0, 0));
                Assert.False(RedCirculosRules.EsDelGremio(mundo, 0, 0));
                RedCirculosRules.ZonaElegida(mundo, 0, 0, out int zx, out int zy);
                // The larger of the two absolute zone offsets from 0,0 must be 3 to 5, so the
                // start circle is never in zones -2 to 2 on both axes.
                int lejos = Mathf.Max(Mathf.Abs(zx), Mathf.Abs(zy));
                Assert.InRange(lejos, 3, 5);
            }
        }

        // TEL-02: the start cell's circle standing in a negative neighbouring cell keeps the start cell's rules; others keep theirs.
        [Fact]
        public void Celdas_ElCirculoDelInicioEnOtraCeldaSigueSiendoDelInicio()
        {
            long mundo = 0;
            int zx, zy;
            // Tries seeds from 1 upward until the start cell's chosen zone has a negative
            // coordinate.
            do RedCirculosRules.ZonaElegida(++mundo, 0, 0, out zx, out zy); while (zx >= 0 && zy >= 0);
            Assert.True(RedCirculosRules.Celda(zx) < 0 || RedCirculosRules.Celda(zy) < 0);
            // The zone next to the chosen one, at (zx+1, zy−1), must still resolve to cell 0,0 and
            // keep its free status and rune.
            RedCirculosRules.CeldaDelCirculo(mundo, zx + 1, zy - 1, out int cx, out int cy);
            Assert.Equal((0, 0), (cx, cy));
            Assert.False(RedCirculosRules.EsDelGremio(mundo, cx, cy));
            Assert.Equal(RedCirculosRules.Runa(mundo, 0, 0), RedCirculosRules.Runa(mundo, cx, cy));
            // A negative cell's own chosen zone resolves back to that cell, -1,-1.
            RedCirculosRules.ZonaElegida(mundo, -1, -1, out int ox, out int oy);
            RedCirculosRules.CeldaDelCirculo(mundo, ox, oy, out cx, out cy);
            Assert.Equal((-1, -1), (cx, cy));
        }

        [Fact]
        public void Celdas_UnaDeCadaCincoTieneCirculoYCuatroDeCadaDiezSonDelGremio()
        {
            int con = 0, gremio = 0, total = 0;
            for (int cx = -30; cx < 30; cx++)
                for (int cy = -30; cy < 30; cy++)
                {
                    // Start cells are excluded; guild status is counted for every cell, whether or
                    // not it has a circle.
                    if (RedCirculosRules.EsInicio(cx, cy)) continue;
                    total++;
                    if (RedCirculosRules.TieneCirculo(12345L, cx, cy)) con++;
                    if (RedCirculosRules.EsDelGremio(12345L, cx, cy)) gremio++;
                }
            // Over the 3600 cells from -30 to 29 on both axes with seed 12345, about 20% (17–23%)
            // must have a circle and about 40% (36–44%) must be guild cells.
            Assert.InRange(con / (float)total, 0.17f, 0.23f);
            Assert.InRange(gremio / (float)total, 0.36f, 0.44f);
        }

        [Fact]
        public void Celdas_LasZonasNegativasCaenEnSuCeldaYElSueloNoSeQuita()
        {
            // Celda rounds down in steps of 16: zones 0–15 are cell 0 and 16 is cell 1, while -1
            // to -16 are cell -1 and -17 is cell -2, so negatives are not rounded toward zero.
            Assert.Equal(0, RedCirculosRules.Celda(15));
            Assert.Equal(1, RedCirculosRules.Celda(16));
            Assert.Equal(-1, RedCirculosRules.Celda(-1));
            Assert.Equal(-1, RedCirculosRules.Celda(-16));
            Assert.Equal(-2, RedCirculosRules.Celda(-17));
            // For seed 99, cell 3,4 and a last argument of 0, QuitarPiedra must return false for
            // every k from 0 to 199.
            for (int k = 0; k < 200; k++)
                Assert.False(RedCirculosRules.QuitarPiedra(99L, 3, 4, k, 0f));
        }
    }
}
