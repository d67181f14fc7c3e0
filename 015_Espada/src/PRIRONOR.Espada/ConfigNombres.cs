/*
 * Lists configuration section and key names in Spanish and English, as one flat array read in
 * groups of four.
 */
namespace PRIRONOR.Espada
{
    /// <summary>Secciones y claves de configuración, en español e inglés.</summary>
    internal static class ConfigNombres
    {
        /// <summary>
        /// Each group holds the Spanish section, Spanish key, English section and English key, so
        /// group i starts at index 4*i. The 15 groups give 60 strings, and a section name repeats
        /// in every group that uses it.
        /// </summary>
        public static readonly string[] Tabla =
        {
            "Interfaz", "SiluetaEvasion", "Interface", "DodgeSilhouette",
            "JcJ", "TrianguloEscuelas", "PvP", "SchoolTriangle",
            "Combate", "ContraataqueAgua", "Combat", "WaterCounter",
            "Combate", "ProbabilidadFlujoTotal", "Combat", "FullFlowChance",
            "Progresión", "MultiplicadorExperiencia", "Progression", "XpMultiplier",
            "Maestría", "ProbabilidadDobleGolpe", "Mastery", "DoubleHitChance",
            "Maestría", "ProbabilidadTripleGolpe", "Mastery", "TripleHitChance",
            "Maestría", "DurabilidadAhorroMaxV2", "Mastery", "DurabilitySavingMaxV2",
            "Maestría", "RepararAlGolpear", "Mastery", "RepairOnHit",
            "Interfaz", "TajosConManto", "Interface", "MantleSlashes",
            "Técnicas", "SupersonicaAlcance", "Techniques", "SupersonicReach",
            "Interfaz", "EfectosTajo", "Interface", "SlashEffects",
            "Interfaz", "SonidoRemolino", "Interface", "WhirlSound",
            "Técnicas", "AtajosAlt", "Techniques", "AltShortcuts",
            "Técnicas", "MostrarAtajos", "Techniques", "ShowShortcuts",
        };
    }
}
