/*
 * Limits loot from recently marked structures. Marcar remembers a WearNTear for six seconds, and
 * the patch on WearNTear.Destroy opens a breaking window while such a piece is destroyed. Procesar
 * then trims the drops gathered by Nuevo: the network owner keeps one drop per item name, cut to a
 * single unit, and destroys the rest. Rompiendo counts nested windows, and each window start
 * clears the names seen so far.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magia
{
    // Botín mínimo: mientras se rompe una estructura marcada, cada objeto soltado queda
    // en una sola unidad y las pilas repetidas del mismo objeto se retiran.
    public static class BotinMinimo
    {
        const float Recuerdo = 6f;
        static readonly Dictionary<WearNTear, float> Tocadas = new Dictionary<WearNTear, float>();
        static readonly HashSet<string> Vistos = new HashSet<string>();
        static readonly List<ItemDrop> Nuevos = new List<ItemDrop>();
        internal static int Rompiendo;

        public static void Marcar(WearNTear w)
        {
            if (w == null) return;
            // Past 256 entries, destroyed and expired entries are purged before the new one is
            // added.
            if (Tocadas.Count > 256) Limpiar();
            Tocadas[w] = Time.time + Recuerdo;
        }

        internal static bool Tocada(WearNTear w)
            => w != null && Tocadas.TryGetValue(w, out var t) && Time.time < t;

        static void Limpiar()
        {
            var borrar = new List<WearNTear>();
            foreach (var kv in Tocadas)
                if (kv.Key == null || Time.time >= kv.Value) borrar.Add(kv.Key);
            foreach (var k in borrar) Tocadas.Remove(k);
        }

        internal static void Empezar() { Rompiendo++; Vistos.Clear(); }
        /// <summary>
        /// Clamped at zero so an unmatched Terminar cannot push the count negative.
        /// </summary>
        internal static void Terminar() { if (--Rompiendo <= 0) Rompiendo = 0; }

        internal static void Nuevo(ItemDrop d) { if (d != null) Nuevos.Add(d); }

        internal static void Procesar()
        {
            if (Nuevos.Count == 0) return;
            foreach (var d in Nuevos)
            {
                if (d == null) continue;
                var zn = d.GetComponent<ZNetView>();
                // Only the network owner changes or destroys the drop.
                if (zn == null || !zn.IsValid() || !zn.IsOwner()) continue;
                string nom = d.m_itemData?.m_shared?.m_name ?? d.name;
                // Vistos persists until the next Empezar, so a later Procesar in the same window
                // still removes repeats.
                if (!Vistos.Add(nom))
                {
                    // Ya hay una pila de este objeto en el montón: esta se retira.
                    ZNetScene.instance?.Destroy(d.gameObject);
                    continue;
                }
                if (d.m_itemData != null && d.m_itemData.m_stack > 1)
                {
                    d.m_itemData.m_stack = 1;
                    // Also written to the ZDO so other clients see the single unit.
                    zn.GetZDO()?.Set(ZDOVars.s_stack, 1);
                }
            }
            Nuevos.Clear();
        }
    }

    // Destrucción de una estructura marcada: abre y cierra la ventana de botín mínimo.
    [HarmonyPatch]
    public static class BotinMinimoDestroyPatch
    {
        static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(typeof(WearNTear), "Destroy");
        /// <summary>
        /// Skips the patch when reflection finds no Destroy method on WearNTear.
        /// </summary>
        static bool Prepare() => TargetMethod() != null;

        static void Prefix(WearNTear __instance, ref bool __state)
        {
            __state = BotinMinimo.Tocada(__instance);
            if (__state) BotinMinimo.Empezar();
        }

        /// <summary>
        /// A finalizer runs even if Destroy throws, so every window opened by Prefix gets closed.
        /// </summary>
        static void Finalizer(bool __state) { if (__state) BotinMinimo.Terminar(); }
    }
}
