/*
 * Drives the villages feature through the shared test world: each world fact spawns or places
 * things with Mundo's console commands, sets the time of day, then reads component state or the
 * text the commands return. Anything spawned is removed in a finally block through Quitar. Most
 * facts also put the time back to 0.5 or the player back where they were, because every class in
 * the Mundo collection works on the same world. The last three facts need no world: they call
 * AldeaRules directly to check the cell odds, the zone margin and the generated square.
 */
using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Aldeas;
using PRIRONOR.Aldeas.Creatures;
using PRIRONOR.Aldeas.Mundo;
using PRIRONOR.Core.Npc;
using PRIRONOR.Dialogos.Rueda;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>
    /// xUnit hands every class in the Mundo collection the same Mundo fixture and runs them one at
    /// a time, so what a test leaves behind is what the next one finds.
    /// </summary>
    [Collection("Mundo")]
    public class AldeasTests
    {
        private readonly Mundo _mundo;
        public AldeasTests(Mundo mundo) { _mundo = mundo; }

        /// <summary>
        /// The rumour lines ALD-05 accepts: it passes if the screen after clicking Rumours contains
        /// any one of them, so a rumour not listed here fails it.
        /// </summary>
        private static readonly string[] Rumores =
        {
            "The harvest was good this year", "Something moves in the dark forest", "a storm is coming",
            "a man with silver hair", "Don't stay out after dark", "Travellers came through",
        };

        /// <summary>
        /// Spawns an MT_Aldeano that many metres out. InvariantCulture writes 1.5 with a point, so
        /// a culture with comma decimals cannot turn the command's number into 1,5.
        /// </summary>
        private AldeanoNpc Aldeano(float distancia)
        {
            return _mundo.Poner<AldeanoNpc>("/spawn MT_Aldeano " + distancia.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        private void Quitar(params Component[] cs)
        {
            // A villager that was talked to may leave the conversation wheel open. It is closed
            // before destroying, null components are skipped, and two frames let the destroys take
            // effect before the caller goes on.
            if (RuedaConversacion.Abierta) RuedaConversacion.Cerrar();
            foreach (Component c in cs)
                if (c != null) ZNetScene.instance.Destroy(c.gameObject);
            _mundo.Ejecutar("/frames 2");
        }

        // ALD-01
        [Fact]
        public void MtAldeanoEsUnHumanoCivilQueHuyeYNoSueltaNada()
        {
            AldeanoNpc a = Aldeano(2f);
            try
            {
                // Villagers are on the players' faction yet flee by archetype. They drop nothing
                // (no CharacterDrop, or an empty list), and their hover name is one of four roles.
                Character c = a.GetComponent<Character>();
                Assert.Equal(Character.Faction.Players, c.m_faction);
                Assert.Equal(ArquetipoConducta.Huidizo, a.GetComponent<PersonalidadNpc>().Arquetipo);
                CharacterDrop drop = a.GetComponent<CharacterDrop>();
                Assert.True(drop == null || drop.m_drops.Count == 0);
                Assert.Contains(c.GetHoverName(), new[] { "Farmer", "Woodcutter", "Innkeeper", "Village elder" });
            }
            finally { Quitar(a); }
        }

        // ALD-02
        [Fact]
        public void ElDiaDelAldeanoTrabajoPlazaYCama()
        {
            AldeanoNpc a = Aldeano(2f);
            try
            {
                // Each time jump is followed by a wait so the routine has run before its state is
                // read: 0.4 expects work, 0.72 the square at dusk.
                _mundo.Ejecutar("/time 0.4", "/wait 2");
                Assert.Equal(EstadoRutina.Trabajar, a.Estado);
                _mundo.Ejecutar("/time 0.72", "/wait 2");
                Assert.Equal(EstadoRutina.PlazaAtardecer, a.Estado);
                // The bed is placed only after the dusk check. At 0.95 the villager must end
                // within 0.1 m of its spawn point, sleeping on the bed that now exists.
                Bed cama = _mundo.Poner<Bed>("/place bed");
                _mundo.Ejecutar("/time 0.95", "/wait 4");
                Assert.Equal(EstadoRutina.DormirNoche, a.Estado);
                Assert.True(Vector3.Distance(a.transform.position, cama.m_spawnPoint.position) < 0.1f);
                Quitar(cama);
            }
            finally { Quitar(a); _mundo.Ejecutar("/time 0.5"); }
        }

        // ALD-02: threatened, it runs to a defender (the player, not another villager); once safe with the player near, it thanks.
        [Fact]
        public void AmenazadoCorreHaciaUnDefensorYLuegoDaLasGracias()
        {
            // The start is saved so finally can return to it; it is formatted with one decimal and
            // any comma turned to a point for the console.
            Vector3 antes = Player.m_localPlayer.transform.position;
            _mundo.Ejecutar("/goto -40 40"); // away from what other tests leave near the start, in the way of its run
            // Both villagers and the elite greydwarf are spawned in the same direction at 9, 11
            // and 13 m. The first villager therefore has the other villager 2 m away but the
            // player 9 m away, so heading for the player is a real choice.
            AldeanoNpc a = Aldeano(9f);
            AldeanoNpc otro = Aldeano(11f);
            Character enemigo = _mundo.Poner<Character>("/spawn Greydwarf_Elite 13");
            // Read after the spawns; this is the point the villager's approach is measured
            // against.
            Vector3 jugador = Player.m_localPlayer.transform.position;
            try
            {
                _mundo.Ejecutar("/time 0.4", "/wait 1");
                Assert.Equal(EstadoRutina.Huyendo, a.Estado);
                // From 9 m, towards the player (once the enemy catches up, it may turn and fight it).
                float cerca = float.MaxValue;
                // Keeps the smallest distance over eight half-second waits, four seconds in all,
                // instead of the final one, so the test passes however the run ends.
                for (int i = 0; i < 8; i++)
                {
                    _mundo.Ejecutar("/wait 0.5");
                    cerca = Mathf.Min(cerca, Vector3.Distance(a.transform.position, jugador));
                }
                Assert.True(cerca < 7f, "closest " + cerca);
                // Destroying the enemy ends the threat. The next two seconds' output must carry
                // the thanks line, and the state must have left Huyendo.
                ZNetScene.instance.Destroy(enemigo.gameObject);
                string salida = _mundo.Ejecutar("/wait 2");
                Assert.NotEqual(EstadoRutina.Huyendo, a.Estado);
                Assert.Contains("Thank you! You saved my life!", salida);
            }
            finally { Quitar(a, otro, enemigo); _mundo.Ejecutar("/time 0.5", $"/goto {antes.x:0.0} {antes.z:0.0}".Replace(',', '.')); }
        }

        // ALD-03 and ALD-04
        [Fact]
        public void IrAUnaCeldaConAldeaLevantaLaAldeaYSeAvista()
        {
            // Walks square rings of cells, radius 1 to 7 around the origin. It looks for a cell
            // that has a village, whose key is not yet set and whose chosen zone lies in Meadows.
            // The clave == null test in all three loops stops them at the first match.
            long mundo = ZNet.instance.GetWorldUID();
            Vector3 centro = Vector3.zero;
            string clave = null;
            for (int r = 1; r < 8 && clave == null; r++)
            for (int cx = -r; cx <= r && clave == null; cx++)
            for (int cy = -r; cy <= r && clave == null; cy++)
            {
                if (!AldeaRules.TieneAldea(mundo, cx, cy) || ZoneSystem.instance.GetGlobalKey(AldeaRules.ClaveCelda(cx, cy))) continue;   // a village no other test has raised yet
                AldeaRules.ZonaElegida(mundo, cx, cy, out int zx, out int zy);
                // Zone coordinates times 64 give the zone centre in metres, the same spacing
                // ZoneSystem uses when it places locations.
                Vector3 c = new Vector3(zx * 64f, 0f, zy * 64f);
                if (WorldGenerator.instance.GetBiome(c.x, c.z) != Heightmap.Biome.Meadows) continue;
                centro = c;
                clave = AldeaRules.ClaveCelda(cx, cy);
            }
            // Fails if no unraised Meadows village exists within seven rings.
            Assert.NotNull(clave);
            // The map marking setting is shared, so it is switched on only here for the sighting
            // line and switched off in finally.
            MTAldeasPlugin.MostrarEnMapa.Value = true;
            // A fresh object carrying AvistadorAldeas does the sighting for this test and is
            // destroyed afterwards.
            GameObject avistador = new GameObject("avistador");
            avistador.AddComponent<AvistadorAldeas>();
            try
            {
                // Stands 10 m off the centre on both axes and waits 13 s for the village to rise.
                // Then the cell's global key must be set, with four villagers, a fire pit and at
                // least three beds all within 40 m.
                string salida = _mundo.Ejecutar($"/goto {centro.x + 10f} {centro.z + 10f}", "/wait 13");
                Assert.True(ZoneSystem.instance.GetGlobalKey(clave));
                AldeanoNpc[] aldeanos = Object.FindObjectsByType<AldeanoNpc>(FindObjectsSortMode.None)
                    .Where(x => Vector3.Distance(x.transform.position, centro) < 40f).ToArray();
                Assert.Equal(4, aldeanos.Length);
                Piece[] piezas = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
                    .Where(x => Vector3.Distance(x.transform.position, centro) < 40f).ToArray();
                Assert.Contains(piezas, p => p.name.StartsWith("fire_pit"));
                Assert.True(piezas.Count(p => p.name.StartsWith("bed")) >= 3);
                Assert.Contains("Sighted: Village. Marked on your map.", salida);
                // The villagers found are destroyed here.
                foreach (AldeanoNpc x in aldeanos) ZNetScene.instance.Destroy(x.gameObject);
            }
            finally
            {
                Object.Destroy(avistador);
                MTAldeasPlugin.MostrarEnMapa.Value = false;
                _mundo.Ejecutar("/goto 0 0");
            }
        }

        // ALD-05
        [Fact]
        public void PreguntarRumoresAUnAldeanoDaUnRumor()
        {
            AldeanoNpc a = Aldeano(1.5f);
            try
            {
                // The time is set to 0.78 before the talk. Mira aims the view at the villager so
                // /interact reaches it, and the wheel must offer Rumours.
                _mundo.Ejecutar("/time 0.78");
                Mundo.Mira(a.gameObject);
                string salida = _mundo.Ejecutar("/interact", "/screen");
                Assert.Contains("Rumours", salida);
                salida = _mundo.Ejecutar("/click Rumours");
                Assert.Contains(Rumores, r => salida.Contains(r));
            }
            finally { Quitar(a); _mundo.Ejecutar("/time 0.5"); }
        }

        [Fact]
        public void LaCeldaDelSpawnNuncaTieneAldeaYUnaDeCadaCuatroSi()
        {
            // Counts villages over a 40 by 40 block of cells, 1600 in all, for seed 12345. The
            // count must lie within 120 of a quarter (280 to 520), and cell 0,0 must have none.
            int con = 0;
            for (int cx = -20; cx < 20; cx++)
            for (int cy = -20; cy < 20; cy++)
                if (AldeaRules.TieneAldea(12345L, cx, cy)) con++;
            Assert.False(AldeaRules.TieneAldea(12345L, 0, 0));
            Assert.InRange(con, 1600 / 4 - 120, 1600 / 4 + 120);
        }

        [Fact]
        public void LaZonaElegidaQuedaDentroDeSuCeldaConMargen()
        {
            // For cell (3, -2) each zone index is made relative to the cell's first zone: subtract
            // 3 cells of ZonasPorCelda from zx, and add 2 to zy because cy is -2. Both offsets
            // must lie from 2 to ZonasPorCelda - 3, two zones clear of each edge.
            AldeaRules.ZonaElegida(777L, 3, -2, out int zx, out int zy);
            Assert.InRange(zx - 3 * AldeaRules.ZonasPorCelda, 2, AldeaRules.ZonasPorCelda - 3);
            Assert.InRange(zy + 2 * AldeaRules.ZonasPorCelda, 2, AldeaRules.ZonasPorCelda - 3);
        }
    
        [Fact]
        public void LaPlazaGeneradaLlevaLaHogueraEnElCentroYGirosComoCuaternion()
        {
            // The first piece must be the fire pit at x 0 with Rw 1, the unturned quaternion; the
            // three-decimal tolerance absorbs float rounding.
            List<PRIRONOR.Core.Planos.PiezaPlano> plaza = AldeaRules.GenerarPlaza();
            Assert.Equal("fire_pit", plaza[0].Nombre);
            Assert.Equal(0f, plaza[0].Px);
            Assert.Equal(1f, plaza[0].Rw, 3);
            // The bench turned 90 degrees: sin(45°) on y and w, a quaternion of length 1.
            Assert.Equal(0.7071f, plaza[1].Ry, 3);
            Assert.Equal(0.7071f, plaza[1].Rw, 3);
        }
    }
}
