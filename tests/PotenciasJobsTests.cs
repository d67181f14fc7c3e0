using System.Linq;
using PRIRONOR.Core.Duelos;
using PRIRONOR.Potencias;
using PRIRONOR.Potencias.Ranking;
using UnityEngine;
using Xunit;

namespace MT.Tests
{
    /// <summary>MT Potencias (issue 14) fought as a player fights: swings of a real weapon (/attack) in real armour, no health set by hand.</summary>
    [Collection("Mundo")]
    public class PotenciasJobsTests
    {
        private readonly Mundo _mundo;
        public PotenciasJobsTests(Mundo mundo) { _mundo = mundo; }

        private static Player P => Player.m_localPlayer;

        private static readonly string[] Equipo = { "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace", "MT_EspadaDiosDragon" };

        private static T Cercano<T>(string prefab) where T : Component
            => Object.FindObjectsOfType<T>().Where(c => Utils.GetPrefabName(c.gameObject) == prefab)
                .OrderBy(c => (c.transform.position - P.transform.position).sqrMagnitude).FirstOrDefault();

        // At the world's start, in carapace armour with the Dragon God's sword, fed.
        private void Armarse()
        {
            _mundo.Ejecutar("/goto 0 0", "/wait 1");
            foreach (string e in Equipo) _mundo.Ejecutar("/equip " + e);
            _mundo.Ejecutar("/give CookedMeat", "/use CookedMeat", "/wait 5");
        }

        private void Desarmarse(string prefab)
        {
            foreach (ZNetView v in Object.FindObjectsOfType<ZNetView>())
                if (Utils.GetPrefabName(v.gameObject) == prefab) Object.Destroy(v.gameObject);
            _mundo.Ejecutar("/frames 1");
            PRIRONOR.Core.Npc.Companeros.LiberarAusentes(P);
            foreach (ItemDrop.ItemData it in P.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && Equipo.Contains(i.m_dropPrefab.name)).ToList())
            {
                P.UnequipItem(it, false);
                P.GetInventory().RemoveItem(it);
            }
            P.Heal(P.GetMaxHealth(), false);
            _mundo.Ejecutar("/goto 0 0", "/wait 1");
        }

        // POT-05: the duel with Kalman is won by swinging the sword until he yields; then he follows.
        [Fact]
        public void POT05_DueloConKalmanGanadoAEspadazos()
        {
            // Rank 7 unclaimed, as in a world where nobody has beaten him yet (another test may have).
            string rango7 = PRIRONOR.Core.Registro.RegistroMundo.Leer("potencia_7");
            Rango7(null);
            var datos = new System.Collections.Generic.Dictionary<string, string>(P.m_customData);
            Armarse();
            _mundo.Ejecutar("/spawn MT_Kalman");
            Character kalman = Cercano<Character>("MT_Kalman");
            try
            {
                Assert.Contains("Duel with Aleksander Kalman! Stay inside the ring.", _mundo.Ejecutar("/interact"));
                string salida = "";
                for (int i = 0; i < 60 && DuelArena.IsInActiveDuel(kalman); i++)
                    salida += _mundo.Ejecutar("/attack", "/wait 1.5");
                Assert.Contains("You defeated Aleksander Kalman in a duel.", salida);
                Assert.True(RankingPotencias.LeerClave(7, out string quien, out _), salida);
                Assert.Equal(P.GetPlayerName(), quien);

                // Walk up to him again once he has settled, and he follows.
                _mundo.Ejecutar("/wait 5");
                Vector3 k = kalman.transform.position;
                _mundo.Ejecutar($"/goto {k.x + 0.8f:0.0} {k.z:0.0}".Replace(',', '.'));
                salida = _mundo.Ejecutar("/interact");
                Assert.Contains("Aleksander Kalman follows you.", salida);
            }
            finally
            {
                Desarmarse("MT_Kalman");
                Rango7(rango7);
                P.m_customData.Clear();
                foreach (var kv in datos) P.m_customData[kv.Key] = kv.Value;
            }
        }

        private static void Rango7(string valor)
        {
            var zdo = (ZDO)typeof(PRIRONOR.Core.Registro.RegistroMundo).GetMethod("Zdo", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
            zdo.Set("mt_r_potencia_7", valor ?? "");
        }
    }
}
