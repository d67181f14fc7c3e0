using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>Textos de teclas para los avisos al pasar el cursor.</summary>
    public static class TeclasHover
    {
        // Se lee cada vez: $KEY_* depende del idioma actual, así que memoizarlo dejaría
        // la etiqueta en el idioma de la primera lectura.
        public static string Usar => I18n.Tr.Localize("$KEY_Use");
    }

    /// <summary>
    /// Activa el poder de los Desterrados (poder de guardián) con la tecla propia del mod.
    /// </summary>
    public class TeclasValheim : MonoBehaviour
    {
        void Update()
        {
            Player jugador = Player.m_localPlayer;
            var tecla = MTKeys.PoderDesterrados;
            if (jugador == null || tecla == null || tecla.Value == KeyCode.None ||
                tecla.Value == MTKeys.Paso.Value || Poder == null)
            {
                return;
            }
            if (!MTKeys.Down(tecla) || !EntradaJuego.Libre(jugador)) return;
            FramePoder = Time.frameCount;
            try { Poder.Invoke(jugador, null); }
            catch (System.Exception e)
            {
                MTCorePlugin.Log.LogWarning("MT Core · Poder de los Desterrados: " + e.Message);
            }
        }

        private static readonly System.Reflection.MethodInfo Poder =
            HarmonyLib.AccessTools.Method(typeof(Player), "StartGuardianPower");
        internal static int FramePoder = -1;
    }

    /// <summary>
    /// Anula el botón GP del juego en el fotograma en que el mod activó el poder, o mientras se
    /// mantiene la tecla de paso.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown), new System.Type[] { typeof(string) })]
    public static class PoderEnTeclaPasoPatch
    {
        private static bool Prefix(string __0, ref bool __result)
        {
            if (__0 != "GP") return true;
            bool abierto = TeclasValheim.FramePoder == Time.frameCount ||
                (MTKeys.Paso != null && MTKeys.Paso.Value != KeyCode.None && MTKeys.Held(MTKeys.Paso));
            if (!abierto) return true;
            __result = false;
            return false;
        }
    }
}
