using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Core.I18n;

namespace PRIRONOR.Core.Compat
{
    /// <summary>Detección de mods habituales y ajustes finos para no pisarlos.</summary>
    public static class ModCompat
    {
        public const string ZenoxBetterUI   = "zenox.betterui";
        public const string NexusBetterUI   = "MK_BetterUI";
        public const string HudCompass      = "neobotics.valheim_mod.hudcompass";

        public static bool Has(string guid) => Chainloader.PluginInfos.ContainsKey(guid);

        /// <summary>Con el BetterUI de Nexus instalado, el HUD de comida queda en sus manos: las ranuras
        /// extra siguen funcionando, pero no se dibujan sus iconos.</summary>
        public static bool FoodHudTaken => Has(NexusBetterUI);

        public static void Report()
        {
            if (Has(ZenoxBetterUI) && Has(NexusBetterUI))
                MTCorePlugin.Log.LogWarning("Hay dos BetterUI instalados (Zenox y Nexus). Deja solo uno: se recomienda Zenox-BetterUI.");
            if (FoodHudTaken)
                MTCorePlugin.Log.LogWarning("BetterUI (Nexus) detectado: las ranuras de comida extra funcionan, pero no se dibujan sus iconos para no romper su HUD.");
            foreach (var g in new[] { ZenoxBetterUI, NexusBetterUI, HudCompass })
                if (Has(g)) MTCorePlugin.Log.LogInfo("Compatibilidad: " + g + " detectado");
        }
    }
}
