/*
 * Weakens each hit on a non-player, untamed creature outside the Players faction before
 * Character.RPC_Damage applies it, using a factor from AguanteGrupoRules and the count
 * Companeros.Cerca returns within 30 units.
 */
using HarmonyLib;
using PRIRONOR.Core.Npc;
using UnityEngine;

namespace PRIRONOR.Monstruos
{
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    public static class AguanteGrupoPatch
    {
        private const float Radio = 30f;

        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !MonstruosConfig.AguanteGrupo.Value) return;
            if (__instance.IsPlayer() || __instance.IsTamed()) return;
            if (__instance.m_faction == Character.Faction.Players) return;
            if (Companeros.De(__instance) != null) return;

            var cerca = Companeros.Cerca(__instance.transform.position, Radio);
            if (cerca == 0) return;

            var factor = AguanteGrupoRules.Factor(cerca, MonstruosConfig.AguantePorCompanero.Value, MonstruosConfig.AguanteTope.Value);
            // The factor is never above 1, so hits are only ever weakened here.
            if (factor < 1f) hit.m_damage.Modify(factor);
        }
    }
}
