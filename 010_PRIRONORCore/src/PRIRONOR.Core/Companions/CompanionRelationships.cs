/*
 * Blocks damage between allied companions and the player side. Harmony prefixes on
 * Character.Damage and RPC_Damage pass the attacker and victim to CompanionRelationships. It
 * classifies each Character into a CompanionParticipant and asks CompanionRelationshipRules for
 * the verdict. When a prefix returns false, the original method is skipped and the hit is dropped.
 */
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Core.Npc;

namespace PRIRONOR.Core.Companions;

public static class CompanionRelationshipRules
{
    public static bool PreventDamage(CompanionParticipant attacker, CompanionParticipant target)
    {
        // A pair is blocked only when one side is an allied companion. Player against PlayerAlly
        // still passes. HostileCompanion against AlliedCompanion also passes, because
        // HostileCompanion is not a player ally.
        return attacker == CompanionParticipant.AlliedCompanion && IsPlayerAlly(target) ||
               target == CompanionParticipant.AlliedCompanion && IsPlayerAlly(attacker);
    }

    private static bool IsPlayerAlly(CompanionParticipant participant)
    {
        return participant == CompanionParticipant.Player ||
               participant == CompanionParticipant.PlayerAlly ||
               participant == CompanionParticipant.AlliedCompanion;
    }
}

public static class CompanionRelationships
{
    /// <summary>Prevents damage between an allied companion and a player, player ally or other allied companion.</summary>
    public static bool PreventDamage(Character attacker, Character target)
    {
        // A hit with no attacker is never blocked.
        if (attacker == null || target == null) return false;
        return CompanionRelationshipRules.PreventDamage(Classify(attacker), Classify(target));
    }

    /// <summary>
    /// The order of checks matters. Player comes first, then the companion component, then a
    /// Companeros entry with nonzero LiderId in the Players faction. Only after those do tamed or
    /// Players-faction creatures count as PlayerAlly.
    /// </summary>
    private static CompanionParticipant Classify(Character character)
    {
        if (character is Player) return CompanionParticipant.Player;
        ICompanionEntity companion = character.GetComponent<ICompanionEntity>();
        if (companion != null) return companion.IsAllied ? CompanionParticipant.AlliedCompanion : CompanionParticipant.HostileCompanion;
        CompaneroNpc npc = Companeros.De(character);
        if (npc != null && npc.LiderId != 0 && character.m_faction == Character.Faction.Players)
            return CompanionParticipant.AlliedCompanion;
        return character.IsTamed() || character.m_faction == Character.Faction.Players
            ? CompanionParticipant.PlayerAlly : CompanionParticipant.Other;
    }
}

[HarmonyPatch(typeof(Character), "Damage")]
internal static class CompanionDamagePatch
{
    private static bool Prefix(Character __instance, HitData hit)
    {
        // A null hit always lets the original method run; the same rule applies in the RPC_Damage
        // patch below.
        return hit == null || !CompanionRelationships.PreventDamage(hit.GetAttacker(), __instance);
    }
}

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class CompanionReceiveDamagePatch
{
    private static bool Prefix(Character __instance, HitData hit)
    {
        return hit == null || !CompanionRelationships.PreventDamage(hit.GetAttacker(), __instance);
    }
}
