using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magia
{
    [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr), typeof(Character), typeof(ItemDrop.ItemData))]
    public static class AttackEitrPatch
    {
        // Attacks of the local player cost no Eitr while they cast with a grimoire.
        private static void Postfix(Character character, ItemDrop.ItemData weapon, ref float __result)
        {
            // The equality check ensures the cast to Player holds. Other characters and unarmed
            // attacks keep their normal cost.
            if (character == Player.m_localPlayer && weapon != null && Focus.CastsGrimoire((Player)character)) __result = 0;
        }
    }
}
