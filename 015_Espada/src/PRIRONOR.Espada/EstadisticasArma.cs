/*
 * Turns each family's mastery rank into passive bonuses applied through Harmony patches on the
 * local player's attacks. Factor maps a rank, clamped to 0..6, to a fraction for each family. De
 * looks up the rank, taking bows from ArtesArco and the five families from ArtesArma. Clubs, axes,
 * knives and polearms modify outgoing hits; spears extend attack range; bows speed up the draw.
 */
using HarmonyLib;
using PRIRONOR.Core;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// Bonos pasivos según el rango de maestría de cada familia de armas.
    public static class EstadisticasArma
    {
        public static float Factor(Skills.SkillType s, int rango)
        {
            // For example, Knives at rank 6 gives 0.40 and Spears at rank 4 gives 0.10. Any other
            // skill gives 0.
            rango = Mathf.Clamp(rango, 0, 6);
            return s switch
            {
                Skills.SkillType.Spears => 0.025f * rango,
                Skills.SkillType.Clubs => 0.05f * rango,
                Skills.SkillType.Axes => 0.05f * rango,
                Skills.SkillType.Knives => 0.40f / 6f * rango,
                Skills.SkillType.Polearms => 0.05f * rango,
                Skills.SkillType.Bows => 0.04f * rango,
                _ => 0f,
            };
        }

        public static int Rango(Player p, Skills.SkillType s) => s == Skills.SkillType.Bows ? ArtesArco.Rank(p) : ArtesArma.EsFamilia(s) ? ArtesArma.Rank(p, s) : 0;
        public static float De(Player p, Skills.SkillType s) => p == null ? 0f : Factor(s, Rango(p, s));
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    public static class EstadisticasArmaGolpePatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            Player p = Player.m_localPlayer;
            // Skips hits made during a technique, hits by anyone other than the local player, and
            // targets that Maestria.Hostile rejects.
            if (p == null || hit == null || OutgoingStylePatch.EnTecnica || hit.GetAttacker() != p || !Maestria.Hostile(p, __instance)) return;
            float f = EstadisticasArma.De(p, hit.m_skill);
            if (f <= 0f) return;
            switch (hit.m_skill)
            {
                case Skills.SkillType.Clubs: hit.m_staggerMultiplier *= 1f + f; break;
                // The axe bonus applies only while the target humanoid is blocking. Spears and
                // bows are not handled here.
                case Skills.SkillType.Axes when __instance is Humanoid h0 && h0.IsBlocking(): hit.m_damage.Modify(1f + f); break;
                case Skills.SkillType.Knives: hit.m_backstabBonus *= 1f + f; break;
                case Skills.SkillType.Polearms: hit.m_pushForce *= 1f + f; break;
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    public static class EstadisticasLanzaPatch
    {
        static void Postfix(Humanoid __instance, bool __result)
        {
            // Runs only when the attack actually started and the attacker is the local player.
            if (!__result || __instance is not Player p || p != Player.m_localPlayer) return;
            if (p.GetCurrentWeapon()?.m_shared?.m_skillType != Skills.SkillType.Spears) return;
            var a = Campos.AtaqueActual(p);
            float f = EstadisticasArma.De(p, Skills.SkillType.Spears);
            // Scales the current attack's range; for example, spear rank 6 gives a factor of 1.15.
            if (a != null && f > 0f) a.m_attackRange *= 1f + f;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "GetAttackDrawPercentage")]
    public static class EstadisticasArcoPatch
    {
        static void Postfix(Humanoid __instance, ref float __result)
        {
            if (__result <= 0f || __instance is not Player p || p != Player.m_localPlayer || !ArtesArco.EsArco(p)) return;
            float f = EstadisticasArma.De(p, Skills.SkillType.Bows);
            // The boosted draw is capped at 1; for example, 0.9 with bow rank 5 (0.2) gives 1.08,
            // which becomes 1.
            if (f > 0f) __result = Mathf.Min(1f, __result * (1f + f));
        }
    }
}
