/*
 * Spawns, places and interacts with the Potencias content through the shared world's console
 * commands, then checks the command output and the live objects it leaves. Each world test removes
 * what it created in a finally block through Quitar, which destroys every instance of a prefab,
 * lets a frame pass and releases absent companions, so later tests in the "Mundo" collection start
 * without leftovers. Cercano picks the instance nearest the local player, so a farther copy is not
 * the one tested. The last two tests call the ranking and technique scoring rules directly.
 */
using System.Linq;
using PRIRONOR.Core.Duelos;
using PRIRONOR.Potencias;
using PRIRONOR.Potencias.Components;
using PRIRONOR.Potencias.Creatures;
using PRIRONOR.Potencias.Ranking;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Potencias: Orsted, Aleksander Kalman, the monument of the Seven Powers, as the player reaches them.</summary>
    [Collection("Mundo")]
    public class PotenciasTests
    {
        private readonly Mundo _mundo;
        public PotenciasTests(Mundo mundo) { _mundo = mundo; }

        private static Player P => Player.m_localPlayer;

        /// <summary>
        /// Filters every loaded component of type T by prefab name and returns the one with the
        /// smallest squared distance to the player, or null when none match; squared distance keeps
        /// the same order without a square root.
        /// </summary>
        private static T Cercano<T>(string prefab) where T : Component
            => Object.FindObjectsOfType<T>().Where(c => Utils.GetPrefabName(c.gameObject) == prefab)
                .OrderBy(c => (c.transform.position - P.transform.position).sqrMagnitude).FirstOrDefault();

        // Gone, and out of the player's party if it had joined it.
        private void Quitar(string prefab)
        {
            foreach (ZNetView v in Object.FindObjectsOfType<ZNetView>())
                if (Utils.GetPrefabName(v.gameObject) == prefab) ZNetScene.instance.Destroy(v.gameObject);
            _mundo.Ejecutar("/frames 1");
            PRIRONOR.Core.Npc.Companeros.LiberarAusentes(P);
        }

        // The world's start, where nothing else stands in front of the player to take the hover.
        private void AlInicio() => _mundo.Ejecutar("/goto 0 0", "/wait 1");

        [Fact]
        public void POT01_OrstedEsEspadachinaConCapaYVidaDeConfig()
        {
            string salida = _mundo.Ejecutar("/spawn MT_Orsted");
            Humanoid orsted = Cercano<Humanoid>("MT_Orsted");
            try
            {
                Assert.Contains("Spawned MT_Orsted", salida);
                Assert.NotNull(orsted);
                // Her maximum health must equal the configured value, not a prefab default.
                Assert.Equal(MTPotenciasPlugin.OrstedHealth.Value, orsted.GetMaxHealth());
                Assert.NotNull(orsted.GetComponent<CapaOrsted>());
                Assert.NotNull(orsted.GetComponent<PotenciaBrain>());
                Assert.Equal("Orsted", orsted.GetComponent<PotenciaBrain>().GetHoverName());
                // The cape is checked as an equipped Shoulder item in her inventory.
                Assert.Contains(orsted.GetInventory().GetAllItems(), i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder && i.m_equipped);
            }
            finally { Quitar("MT_Orsted"); }
        }

        [Fact]
        public void POT02_TrasLaClaveRumorYDeNocheOrstedJuntoAlMonumento()
        {
            // Both the rumour flag and the appearance key are cleared first, so an earlier run
            // cannot make the assertions below pass.
            P.m_customData.Remove("mt_orsted_rumor");
            ZoneSystem.instance.RemoveGlobalKey("mt_orsted_aparecido");
            try
            {
                // Setting the boss key in daytime (0.4) must bring the rumour message within the
                // six seconds waited.
                string salida = _mundo.Ejecutar("/setkey " + MTPotenciasPlugin.OrstedJefe.Value, "/time 0.4", "/wait 6");
                Assert.Contains("Orsted, the Dragon God, is abroad", salida);
                Assert.True(P.m_customData.ContainsKey("mt_orsted_rumor"));

                // With the monument placed, night (0.95) is what makes her appear beside it and
                // sets the appearance key.
                salida = _mundo.Ejecutar("/place MT_MonumentoPotencias", "/time 0.95", "/wait 6");
                Assert.Contains("Orsted stands before you", salida);
                Assert.NotNull(Cercano<PotenciaBrain>("MT_Orsted"));
                Assert.True(ZoneSystem.instance.GetGlobalKey("mt_orsted_aparecido"));
            }
            finally
            {
                ZoneSystem.instance.RemoveGlobalKey(MTPotenciasPlugin.OrstedJefe.Value);
                Quitar("MT_Orsted");
                Quitar("MT_MonumentoPotencias");
                _mundo.Ejecutar("/time 0.4");
            }
        }

        [Fact]
        public void POT04_OrstedSoloSeUneSiSuRangoEsDeUnJugador()
        {
            AlInicio();
            _mundo.Ejecutar("/spawn MT_Orsted");
            PotenciaBrain orsted = Cercano<PotenciaBrain>("MT_Orsted");
            try
            {
                // Rank 2 may already belong to a player from an earlier test; only when it does
                // not is the refusal checked and the defeat registered, with two frames for the
                // record to take hold. Either way the next interaction must leave her allied.
                if (!RankingPotencias.ReclamadoPorJugador(2))
                {
                    Mundo.Mira(orsted.gameObject);
                    Assert.Contains("Orsted does not follow those she has not yielded to.", _mundo.Ejecutar("/interact"));
                    RankingPotencias.RegistrarDerrota(2, P);
                    _mundo.Ejecutar("/frames 2");
                }
                Mundo.Mira(orsted.gameObject);
                string salida = _mundo.Ejecutar("/interact");
                Assert.Contains("Interacting with MT_Orsted", salida);
                Assert.True(orsted.IsAllied, salida);
            }
            finally { Quitar("MT_Orsted"); }
        }

        [Fact]
        public void POT06_07_ElMonumentoMuestraLaLosaDeLasSietePotencias()
        {
            AlInicio();
            // Poner returns the placed monument, and Mira turns the player to it so that /interact
            // reaches it rather than anything else.
            Mundo.Mira(_mundo.Poner<MonumentoPotencias>("/place MT_MonumentoPotencias").gameObject);
            string salida = _mundo.Ejecutar("/interact", "/screen");
            try
            {
                Assert.Contains("Interacting with MT_MonumentoPotencias", salida);
                Assert.True(VentanaMonumento.Abierta, salida);
                Assert.Contains("Monument of the Seven Powers", salida);
                // The slab lists each rank as number, a middle dot and title.
                Assert.Contains("7 · North God", salida);
                Assert.Contains("2 · Dragon God", salida);
            }
            finally
            {
                // The window is closed even when an assertion fails, since the open state is read
                // statically by later checks.
                VentanaMonumento.Cerrar();
                Quitar("MT_MonumentoPotencias");
            }
        }

        [Fact]
        public void POT08_AlLlegarAUnaCeldaConMonolitoSeColoca()
        {
            // The scan moves east along row 3 from column 3 until the rules say this world's UID
            // has a monolith in that cell.
            long mundo = ZNet.instance.GetWorldUID();
            int cx = 3, cy = 3;
            while (!MonolitosRules.Tiene(mundo, cx, cy)) cx++;
            Vector3 punto = MonolitosRules.Punto(mundo, cx, cy);
            Vector3 antes = P.transform.position;
            try
            {
                // Eleven seconds give the arrival at the cell time to place the world monument and
                // set the cell's global key.
                string salida = _mundo.Ejecutar($"/goto {punto.x:0} {punto.z:0}", "/wait 11");
                Assert.True(ZoneSystem.instance.GetGlobalKey(MonolitosRules.Clave(cx, cy)), salida);
                Assert.NotNull(Cercano<MonumentoPotencias>("MT_MonumentoPotencias_Mundo"));
            }
            finally
            {
                Quitar("MT_MonumentoPotencias_Mundo");
                // The player goes back to where the test found them.
                _mundo.Ejecutar($"/goto {antes.x:0} {antes.z:0}");
            }
        }

        [Fact]
        public void Ranking_LeerClaveDevuelveJugadorYDia_YRangosFueraDeEscala()
        {
            // A registered defeat reads back after one frame with the player's name and the
            // current day.
            RankingPotencias.RegistrarDerrota(5, P);
            _mundo.Ejecutar("/frames 1");
            Assert.True(RankingPotencias.LeerClave(5, out string quien, out int dia));
            Assert.Equal(P.GetPlayerName(), quien);
            Assert.Equal(EnvMan.instance.GetDay(), dia);
            Assert.Equal("Death God", RankingPotencias.Titulo(5));

            // Rank 8 is outside the seven ranks: registering it leaves nothing readable, rank 0 is
            // never claimed, rank 1 has an empty default bearer and rank 7 defaults to Aleksander
            // Kalman.
            RankingPotencias.RegistrarDerrota(8, P);
            Assert.False(RankingPotencias.LeerClave(8, out _, out _));
            Assert.False(RankingPotencias.ReclamadoPorJugador(0));
            Assert.Equal("", RankingPotencias.PortadorPorDefecto(1));
            Assert.Equal("Aleksander Kalman", RankingPotencias.PortadorPorDefecto(7));
        }

        [Fact]
        public void Tecnicas_EspadaDiosSoloEnFase3_YLaBalaPrefiereAlQueDisparaDeLejos()
        {
            // At 5 m the god sword scores zero in phase 2, and in phase 3 must outscore the
            // telegraphed strike.
            var cerca = new SituacionCombate { Distancia = 5f, Fase = 2 };
            Assert.Equal(0f, new EspadaDiosDragon().Puntuar(cerca));
            cerca.Fase = 3;
            Assert.True(new EspadaDiosDragon().Puntuar(cerca) > new GolpeTelegrafiado().Puntuar(cerca));

            // At 20 m in phase 1 the stone bullet scores higher once the target attacks from
            // range, while the counter scores zero at that distance.
            var lejos = new SituacionCombate { Distancia = 20f, Fase = 1 };
            float normal = new BalaDePiedra().Puntuar(lejos);
            lejos.ObjetivoADistancia = true;
            Assert.True(new BalaDePiedra().Puntuar(lejos) > normal);
            Assert.Equal(0f, new Contraataque().Puntuar(lejos));
        }
    }
}
