using HarmonyLib;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.Rueda;
using UnityEngine;

namespace PRIRONOR.Core.Barra
{
    /// <summary>
    /// Hotbar 1-8 con la barra propia: 1-4 usan las casillas de la barra y 5-8
    /// las extra de los Packs; con la rueda abierta, la tecla asigna a la casilla.
    /// En modo objeto (según Alt) la tecla va al hotbar original.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
    public static class BarraArtesHotbarPatch
    {
        /// <summary>
        /// Runs ahead of prefixes with default priority, so the bar can take the key before other
        /// patches see it.
        /// </summary>
        [HarmonyPriority(600)]
        private static bool Prefix(Player __instance, int index)
        {
            // Recorded before any early return, so AltObjetoPatch does not fire the same Alt+digit
            // a second time this frame.
            if (__instance == Player.m_localPlayer && index >= 1 && index <= 8 && BarraArtes.AltHeld())
                BarraArtesHotbarPatch.UsadoEn[index] = Time.frameCount;
            if (__instance != Player.m_localPlayer || index < 1 || index > BarraArtes.Activas || !CoreConfig.BarraArtes.Value
                || DiarioVentana.Abierto || VentanaPacks.Abierta) return true;
            // With the wheel open, Alt sends the key to the item. Otherwise the Alt setting
            // decides through ModoObjeto.
            if (RuedaHabilidades.Abierta ? BarraArtes.AltHeld() : BarraArtes.ModoObjeto()) return true;
            if (RuedaHabilidades.Abierta)
            {
                RuedaHabilidades.AsignarABarra(__instance, index - 1);
                return false;
            }
            BarraProveedor b = BarraArtes.Para(__instance);
            if (b == null || PacksArtes.EsLibre(__instance)) return true;
            // Keys 5-8 map to extra indices 0-3. For example, key 6 becomes extra 1.
            if (index > BarraArtes.Casillas)
                return !BarraArtes.UsarExtra(__instance, b, index - 1 - BarraArtes.Casillas,
                    BarraArtes.TeclaHotbar(index - 1));
            // Negated because returning false skips the original: a consumed key must not also use
            // the item.
            return !BarraArtes.Usar(__instance, b, index - 1, BarraArtes.TeclaHotbar(index - 1));
        }

        /// <summary>
        /// Size 9 so the array is indexed directly by hotbar number 1-8. Entry 0 is unused.
        /// </summary>
        internal static readonly int[] UsadoEn = new int[9];
    }

    /// <summary>
    /// Con Alt mantenido el juego no llama al hotbar: se hace aquí, salvo que en
    /// este frame ya lo atendiera el parche del hotbar.</summary>
    [HarmonyPatch(typeof(Player), "Update")]
    public static class AltObjetoPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !BarraArtes.AltHeld()) return;
            for (int i = 0; i < Teclas.Length; i++)
                if (Input.GetKeyDown(Teclas[i]) && BarraArtesHotbarPatch.UsadoEn[i + 1] != Time.frameCount)
                { // el original (pila, desenfundar… con su TakeInput)
                    // If the game is not taking input, stop. When TakeInput is not found, the
                    // check is skipped.
                    if (TakeInput != null && !(bool)TakeInput.Invoke(__instance, null)) return;
                    if (DiarioVentana.Abierto || VentanaPacks.Abierta) return;
                    __instance.UseHotbarItem(i + 1);
                }
        }

        private static readonly System.Reflection.MethodInfo TakeInput =
            AccessTools.Method(typeof(Character), "TakeInput");
        private static readonly UnityEngine.KeyCode[] Teclas =
            { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4,
              KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8 };
    }
}
