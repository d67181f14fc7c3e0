/*
 * Holds a flat table of configuration names. Each entry is four strings, a Spanish section and key
 * followed by an English section and key. There are eleven entries, grouped by section.
 */
using PRIRONOR.Core;
using BepInEx.Configuration;
using static PRIRONOR.Core.CoreConfig;

namespace PRIRONOR.Paso
{
    internal static class ConfigNombres
    {
        /// <summary>
        /// Entry n spans indexes 4n to 4n+3: Spanish section, Spanish key, English section, English
        /// key.
        /// </summary>
        public static readonly string[] Tabla =
        {
            "Visual", "ImagenesResiduales", "Visual", "Afterimages",
            "Visual", "ColorSiluetas", "Visual", "SilhouetteColor",
            "Visual", "LineasVelocidad", "Visual", "SpeedLines",
            "Juego", "PasoSinMantoPermitido", "Gameplay", "StepWithoutMantleAllowed",
            "Enfriamiento", "EsperaNv4", "Cooldown", "CooldownLv4",
            "Enfriamiento", "EsperaNv10", "Cooldown", "CooldownLv10",
            "Enfriamiento", "RompeDistancia", "Cooldown", "BreakDistance",
            "Cansancio", "Ventana", "Fatigue", "Window",
            "Cansancio", "CostePorSeguido", "Fatigue", "CostPerChain",
            "Cansancio", "EsperaPorSeguido", "Fatigue", "CooldownPerChain",
            "Cansancio", "MaxSeguidos", "Fatigue", "MaxChain"
        };
    }
}
