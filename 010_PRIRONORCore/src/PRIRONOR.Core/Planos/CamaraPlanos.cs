using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core.Planos
{
    // La cámara libre para trazar planos.
    public static class CamaraPlanos
    {
        // Distancia máxima de la cámara libre al jugador mientras se traza.
        public const float Alcance = 50f;

        // Activa solo mientras se traza.
        public static bool Activa { get; private set; }
        public static void Entrar()
        {
            if (Activa || GameCamera.instance == null) return;
            if (!GameCamera.InFreeFly()) GameCamera.instance.ToggleFreeFly();
            Activa = true;
        }
        public static void Salir()
        {
            if (!Activa) return;
            Activa = false;
            if (GameCamera.instance != null && GameCamera.InFreeFly())
                GameCamera.instance.ToggleFreeFly();
        }
    }

    // Sin techo, la cámara disparada acaba en el otro rincón del mapa y desde
    // allí ya no se traza nada. El límite va sobre LA MANO, no sobre el jugador:
    // ella presta el sitio, el personaje no se mueve.
    [HarmonyPatch(typeof(GameCamera), "UpdateFreeFly")]
    public static class CamaraPlanosLimite
    {
        private static void Postfix(GameCamera __instance)
        {
            Player j = Player.m_localPlayer;
            if (!CamaraPlanos.Activa || j == null) return;
            // El pecho del jugador: la cámara no se aleja de él más del alcance.
            Vector3 mano = j.transform.position + Vector3.up * 1.5f;
            Vector3 paso = __instance.transform.position - mano;
            if (paso.sqrMagnitude > CamaraPlanos.Alcance * CamaraPlanos.Alcance)
                __instance.transform.position = mano + paso.normalized * CamaraPlanos.Alcance;
        }
    }

    // Sin capturas de pantalla mientras se traza.
    [HarmonyPatch(typeof(GameCamera), "ScreenShot")]
    public static class CamaraPlanosSinCaptura
    {
        private static bool Prefix() { return !CamaraPlanos.Activa; }
    }
}
