using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magia;

/// Fuego sobre esqueletos: daño de fuego reducido según el ajuste.
/// Solo recorta el daño de fuego antes de que las resistencias lo procesen.
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
public static class SkeletonFireResistPatch
{
    /// <summary>
    /// A prefix runs before the original Damage, so the scaled m_fire is what resistances and
    /// everything later see. Names are matched by prefix, which also covers "(Clone)" instances.
    /// </summary>
    private static void Prefix(Character __instance, HitData hit)
    {
        if (hit == null || hit.m_damage.m_fire <= 0f)
            return;
        string nm = __instance.gameObject.name;
        if (nm.StartsWith("Skeleton") || nm.StartsWith("Charred"))
            hit.m_damage.m_fire *= MTMagiaPlugin.FuegoContraEsqueletos.Value;
    }
}
