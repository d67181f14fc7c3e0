/*
 * Holds one flat table of configuration section and key names. Each row of four strings gives a
 * section and a key, then a second section and key; in every row here the second pair is the
 * English form of the first.
 */
namespace PRIRONOR.Ojos;

internal static class ConfigNombres
{
    /// <summary>
    /// Rows are four strings wide, so the length must stay a multiple of four (33 rows, 132
    /// strings): index 36, for example, starts the VistaLejana/Aumento/Far Sight/Zoom row. The rows
    /// are not grouped by section, since Prevision comes back after Identificacion. Visual is the
    /// same in both languages, and the V2 keys carry the suffix on both sides.
    /// </summary>
    public static readonly string[] Tabla =
    {
        "Prevision", "Adelanto", "Foresight", "Lead",
        "Prevision", "VelocidadSilueta", "Foresight", "SilhouetteSpeed",
        "Prevision", "OpacidadFantasmaTenue", "Foresight", "FaintGhostOpacity",
        "Prevision", "ColorSilueta", "Foresight", "SilhouetteColor",
        "Prevision", "MaxSiluetas", "Foresight", "MaxSilhouettes",
        "Prevision", "MarcaSueloArea", "Foresight", "AreaGroundMark",
        "Prevision", "ManaPorGolpe", "Foresight", "ManaPerHit",
        "Prevision", "DistanciaObjetivo", "Foresight", "TargetDistance",
        "Prevision", "DistanciaCerca", "Foresight", "NearDistance",
        "VistaLejana", "Aumento", "Far Sight", "Zoom",
        "VistaLejana", "AumentoMaximo", "Far Sight", "MaxZoom",
        "VistaLejana", "ManaPorSegundo", "Far Sight", "ManaPerSecond",
        "VistaLejana", "VelocidadAlMirar", "Far Sight", "LookSpeed",
        "VistaLejana", "AumentoArco", "Far Sight", "BowZoom",
        "VistaLejana", "Telemetro", "Far Sight", "Rangefinder",
        "Visual", "ColorPrevision", "Visual", "ForesightColor",
        "Visual", "ColorVistaLejana", "Visual", "FarSightColor",
        "Visual", "ColorIdentificacion", "Visual", "IdentificationColor",
        "Visual", "LlamasOjos", "Visual", "EyeFlames",
        "Visual", "TamanoBrillo", "Visual", "GlowSize",
        "Identificacion", "Altura", "Identification", "Height",
        "Identificacion", "Distancia", "Identification", "Distance",
        "Prevision", "VelocidadEnemigoAtacandoV2", "Foresight", "EnemyAttackingSpeedV2",
        "Prevision", "VelocidadJefeMenorAtacando", "Foresight", "MinibossAttackingSpeed",
        "Prevision", "VelocidadJefeAtacandoV2", "Foresight", "BossAttackingSpeedV2",
        "Prevision", "ManaPorRalentizar", "Foresight", "ManaPerSlow",
        "Desgaste", "Durabilidad", "Wear", "Durability",
        "Desgaste", "IdentificacionPorSegundoV2", "Wear", "IdentificationPerSecondV2",
        "Desgaste", "VistaLejanaPorSegundoV2", "Wear", "FarSightPerSecondV2",
        "Desgaste", "PrevisionPorGolpeV2", "Wear", "ForesightPerHitV2",
        "Desgaste", "SoloLlevarloPorSegundoV2", "Wear", "JustWearingPerSecondV2",
        "Botin", "Multiplicador", "Loot", "Multiplier",
        "Teclas", "VistaLejana", "Keys", "FarSight",
    };
}
