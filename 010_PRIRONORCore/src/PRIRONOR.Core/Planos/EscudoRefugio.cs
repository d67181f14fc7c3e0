/*
 * Harmony prefix on Character.RPC_Damage that returns false to skip the original method. A hit is
 * dropped when the target's center point lies inside a shield and BaseAI counts the attacker as
 * the target's enemy.
 */
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core.Planos
{
    // Dentro del escudo del asentamiento, los golpes de un enemigo se anulan.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class EscudoRefugio
    {
        static bool Prefix(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null)
            {
                return true;
            }

            if (!EscudoGremio.Protege(__instance.GetCenterPoint()))
            {
                return true;
            }

            Character atacante = hit.GetAttacker();
            // Hits with no attacker, self-inflicted hits and hits between non-enemies go through
            // unchanged.
            if (atacante == null || atacante == __instance || !BaseAI.IsEnemy(atacante, __instance))
            {
                return true;
            }

            EscudoGremio.Golpe(__instance.transform.position);
            return false;
        }
    }
}
