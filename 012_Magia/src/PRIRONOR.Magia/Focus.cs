using System.Collections.Generic;
using PRIRONOR.Core;

namespace PRIRONOR.Magia;

/// El bastón con que lanzas.
public static class Focus
{
    /// Qué bastón lanza.
    private static ItemDrop.ItemData? Staff(Player p)
    {
        // Returns null for no weapon, a broken one, the Mk1 cannon, vanilla weapons when
        // BastonesVanilla is off, and anything whose skill is not Elemental or Blood magic
        // (MT_Varita prefabs are exempt from that last check).
        ItemDrop.ItemData? w = p.GetCurrentWeapon();
        if (w == null || w.m_dropPrefab == null)
            return null;
        if (Desgaste.Roto(w))
            return null;
        var skill = w.m_shared.m_skillType;
        // El cañón Mk1 es artillería, no un bastón.
        if (w.m_dropPrefab!.name == "MT_CanonMk1")
            return null;
        if (!w.m_dropPrefab!.name.StartsWith("MT_") && !MTMagiaPlugin.BastonesVanilla.Value)
            return null;
        if (!w.m_dropPrefab!.name.StartsWith("MT_Varita") && skill != Skills.SkillType.ElementalMagic
            && skill != Skills.SkillType.BloodMagic)
            return null;
        return w;
    }

    public static bool HasFocus(Player p) => Staff(p) != null;

    /// ¿Ese prefab lleva un núcleo? (para construir el tooltip con los MISMOS números)
    public static bool Nucleo(string prefab, out Escuela e) =>
        Cores.TryGetValue(prefab, out e) || Bastones.Nucleos.TryGetValue(prefab, out e);
    private static readonly Dictionary<string, Escuela> Cores = new()
    {
        { "StaffFireball", Escuela.Fuego }, { "StaffClusterbomb", Escuela.Fuego },
        { "StaffIceShards", Escuela.Agua }, { "StaffFrostOrbs", Escuela.Agua },
        { "StaffLightning", Escuela.Viento }, { "StaffThunderBlood", Escuela.Viento },
        { "StaffGreenRoots", Escuela.Tierra }, { "StaffShield", Escuela.Barrera },
        { "StaffSkeleton", Escuela.Invocacion }, { "StaffRedTroll", Escuela.Invocacion },
        { "StaffSpiritCaller", Escuela.Invocacion }, { "StaffOrbofAhri", Escuela.Invocacion },
    };

    /// ¿El bastón actual lanza también el Grimorio? (los propios siempre; los vanilla, según el ajuste)
    public static bool CastsGrimoire(Player p) =>
        (Staff(p) is { } w) && (w.m_dropPrefab!.name.StartsWith("MT_") || MTMagiaPlugin.BastonesGrimorio.Value);

    private static float Tier(Player p)
    {
        ItemDrop.ItemData? w = Staff(p);
        if (w == null)
            return 0f;
        float t = Bastones.Tier(w.m_dropPrefab!.name);
        if (t < 0f)
            t = w.m_dropPrefab!.name.StartsWith("MT_Varita") ? 0.05f : 0.15f;
        return t + 0.02f * (w.m_quality - 1);
    }

    private static float CoreBonus(Player p, Escuela school)
    {
        ItemDrop.ItemData? w = Staff(p);
        if (w == null) return 0f;
        // Vanilla Cores are checked first, then the custom Nucleos. A core of another school gives
        // no bonus.
        if ((!Cores.TryGetValue(w.m_dropPrefab!.name, out Escuela core) && !Bastones.Nucleos.TryGetValue(w.m_dropPrefab!.name, out core))
            || core != school) return 0f;
        return 1f;
    }

    /// ¿El bastón actual es legendario (lleva núcleo propio)?
    private static bool Legendary(Player p)
    {
        ItemDrop.ItemData? w = Staff(p);
        return w != null && Bastones.Nucleos.ContainsKey(w.m_dropPrefab!.name);
    }

    /// <summary>
    /// Only reached from the legendary branches below, where Staff is known to be non-null.
    /// </summary>
    private static float Quality(Player p) => 0.02f * (Staff(p)!.m_quality - 1);

    // RAREZA: son EXCLUYENTES. Los legendarios no suman el tier: solo cuentan con su núcleo.
    public static float CostCut(Player p, Escuela school) =>
        Legendary(p) ? (CoreBonus(p, school) > 0f ? 0.35f + Quality(p) : 0f)
                     : 1f - (1f - Tier(p)) * (1f - 0.1f * CoreBonus(p, school));

    /// <summary>
    /// Non-legendary power adds tier and core linearly, while CostCut combines them
    /// multiplicatively. Tier 0.15 with a matching core gives 0.30 power but a cost cut of 1 −
    /// 0.85·0.90 = 0.235.
    /// </summary>
    public static float PowerBonus(Player p, Escuela school) =>
        Legendary(p) ? (CoreBonus(p, school) > 0f ? 0.40f + Quality(p) : 0f)
                     : Tier(p) + 0.15f * CoreBonus(p, school);

    // Un bastón no es un pergamino: recorta el pago del recital solo un 20%.
    public static float ReciteCut(Player p) => Staff(p) != null ? 0.20f : 0f;
}
