using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magia;

// Mojado + rayo: quien está mojado recibe de un jugador el daño de rayo duplicado y el de hielo ×1,5.
[HarmonyPatch(typeof(Character), "RPC_Damage")]
public static class RayoMojadoPatch
{
    private static readonly int Wet = "Wet".GetStableHashCode();

    private static void Prefix(Character __instance, HitData hit, bool __runOriginal)
    {
        // If another prefix already skipped the original, no damage is applied, so nothing is
        // multiplied.
        if (!__runOriginal) return;
        if (hit == null || (hit.m_damage.m_lightning <= 0 && hit.m_damage.m_frost <= 0) || hit.GetAttacker() is not Player) return;
        var sem = __instance.GetSEMan();
        if (sem == null || !sem.HaveStatusEffect(Wet)) return;
        // For example, 40 lightning becomes 80 and 20 frost becomes 30. Only hits from players are
        // boosted.
        hit.m_damage.m_lightning *= 2f;
        hit.m_damage.m_frost *= 1.5f;
    }
}
