using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Core.UI;

namespace PRIRONOR.Core
{
    // Cierre único del Esc. Cada ventana se registra con un par de líneas y aquí se pregunta por la tecla.
    public static class VentanasEsc
    {
        private class Ventana { public Func<bool> Abierta; public Action Cerrar; }
        private static readonly List<Ventana> Lista = new List<Ventana>();

        // Si Escape ya se consumió este frame (una ventana lo usó), los demás huecos no actúan.
        private static int _escUsadoEn = -10;
        public static void EscUsado() { _escUsadoEn = UnityEngine.Time.frameCount; }
        /// <summary>
        /// True in the frame Escape was used and in the next one: used at frame 100, it holds at
        /// 100 and 101. The starting value of -10 keeps it false at start-up.
        /// </summary>
        internal static bool EscRecienUsado => UnityEngine.Time.frameCount - _escUsadoEn <= 1;

        public static void Registrar(Func<bool> abierta, Action cerrar)
        {
            // A pair with either part missing is dropped silently and never asked about.
            if (abierta == null || cerrar == null) return;
            Lista.Add(new Ventana { Abierta = abierta, Cerrar = cerrar });
        }

        internal static bool AlgunaAbierta()
        {
            if (MediadorFocoUI.HayVentanaAbierta) return true;
            for (int i = 0; i < Lista.Count; i++)
            {
                // A check that throws counts as closed and is logged once, so one broken window
                // cannot keep Escape blocked.
                try { if (Lista[i].Abierta()) return true; }
                catch (Exception e) { AvisoUnaVez.Log("VentanasEsc.Estado", e); }
            }
            return false;
        }

        internal static bool CerrarAbierta()
        {
            bool cerro = false;
            // This closes every open window, not just the first: first the mediator's windows,
            // then each registered one.
            if (MediadorFocoUI.HayVentanaAbierta) { MediadorFocoUI.CerrarTodas(); cerro = true; }
            for (int i = 0; i < Lista.Count; i++)
            {
                var v = Lista[i];
                bool abierta;
                try { abierta = v.Abierta(); }
                catch (Exception e) { MTCorePlugin.Log.LogWarning("VentanasEsc: " + e.Message); continue; }
                if (!abierta) continue;
                try { v.Cerrar(); }
                catch (Exception e) { MTCorePlugin.Log.LogWarning("VentanasEsc: " + e.Message); }
                cerro = true;
            }
            return cerro;
        }
    }

    // Escape cierra primero las ventanas propias; si alguna se cerró, el menú no se abre.
    [HarmonyPatch(typeof(Menu), "Update")]
    public static class VentanasEscPatch
    {
        private static bool Prefix()
        {
            if (!ZInput.GetKeyDown(UnityEngine.KeyCode.Escape, false)) return true;
            // Returning false skips Menu.Update for this frame, so the same key press cannot also
            // open the menu.
            if (VentanasEsc.EscRecienUsado) return false;
            return !VentanasEsc.CerrarAbierta();
        }
    }
}
