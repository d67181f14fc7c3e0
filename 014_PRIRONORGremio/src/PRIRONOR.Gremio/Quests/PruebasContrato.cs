/*
 * Keeps a ring buffer of the 16 latest marks recorded through Baja, each with a contract id,
 * position and time. Cerca asks whether a mark for the same contract exists within 30 units and
 * 180 seconds. A Harmony patch on Humanoid.Pickup passes every successful pickup by the local
 * player to Contratos.PruebaRecogida as proof.
 */
using HarmonyLib;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Gremio.Quests
{
    /// Marcas recientes de bajas de contratos y recogidas del jugador que cuentan como prueba.
    internal static class PruebasContrato
    {
        private const int Marcas = 16;
        private const float Radio = 30f;
        private const float Segundos = 180f;

        private static readonly Vector3[] Sitios = new Vector3[Marcas];
        private static readonly float[] Horas = new float[Marcas];
        private static readonly string[] Ids = new string[Marcas];
        /// <summary>
        /// Next slot to write. The 17th mark overwrites the oldest, because the index wraps back to
        /// 0 after 15.
        /// </summary>
        private static int _siguiente;

        public static void Baja(string contrato, Vector3 sitio)
        {
            Sitios[_siguiente] = sitio;
            Horas[_siguiente] = Time.time;
            Ids[_siguiente] = contrato;
            _siguiente = (_siguiente + 1) % Marcas;
        }

        /// Si hubo una baja de ese contrato hace poco y cerca de ese sitio.
        public static bool Cerca(string contrato, Vector3 sitio)
        {
            // Every slot is scanned, because the buffer keeps no order by age.
            for (int i = 0; i < Marcas; i++)
            {
                // Compares squared distance with 30² = 900, so no square root is needed.
                if (Ids[i] == contrato && Time.time - Horas[i] <= Segundos
                    && (Sitios[i] - sitio).sqrMagnitude <= Radio * Radio)
                {
                    return true;
                }
            }
            return false;
        }

        /// Cada objeto que recoge el jugador local se pasa a los contratos como prueba.
        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        private static class AlRecoger
        {
            private struct Recogida
            {
                public string Prefab;
                public int Cantidad;
                public Vector3 Sitio;
            }

            /// <summary>
            /// Captures the prefab name, stack count and position before the original Pickup runs,
            /// and hands them to Postfix through __state. The name comes from the drop prefab when
            /// there is one, otherwise from the picked-up object.
            /// </summary>
            private static void Prefix(Humanoid __instance, GameObject go, out Recogida __state)
            {
                __state = default(Recogida);
                if (__instance != Player.m_localPlayer || go == null) { return; }
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null) { return; }
                __state.Prefab = drop.m_itemData.m_dropPrefab != null
                    ? drop.m_itemData.m_dropPrefab.name : Utils.GetPrefabName(go);
                __state.Cantidad = drop.m_itemData.m_stack;
                __state.Sitio = go.transform.position;
            }

            private static void Postfix(bool __result, Recogida __state)
            {
                // Skips failed pickups, and the default state left by a non-local picker or an
                // object without an ItemDrop.
                if (!__result || __state.Prefab == null || __state.Cantidad <= 0) { return; }
                Contratos.PruebaRecogida(Player.m_localPlayer, __state.Prefab, __state.Cantidad, __state.Sitio);
            }
        }
    }
}
