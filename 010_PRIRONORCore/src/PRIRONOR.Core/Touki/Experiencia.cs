using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core.Touki
{
    /// <summary>
    /// Weapon experience from vanilla events only:
    ///  - Actual swings: +xp per started attack, at most once per second.
    ///  - Kills (melee or ranged): xp grows with the victim's max health; bosses 3×.
    ///  - The most-trained weapon gets an extra multiplier.
    /// </summary>
    public static class Experiencia
    {
        public static Skills.SkillType Principal(Player p)
        {
            // Strict > keeps the earlier skill on ties. With every level at 0 the result is
            // Swords, the first listed.
            Skills.SkillType best = 0; float nivel = -1f;
            foreach (var s in BodyLevel.MeleeWeapons.Concat(BodyLevel.RangedWeapons))
            {
                float l = p.GetSkillLevel(s);
                if (l > nivel) { nivel = l; best = s; }
            }
            return best;
        }

        public static bool EsArma(Skills.SkillType s) => System.Array.IndexOf(BodyLevel.MeleeWeapons, s) >= 0 || System.Array.IndexOf(BodyLevel.RangedWeapons, s) >= 0;
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    public static class XpAlAirePatch
    {
        private static float _last;

        private static void Postfix(Humanoid __instance, bool __result)
        {
            // Only attacks that actually started count.
            if (!(__instance is Player p) || !__result || p != Player.m_localPlayer) return;
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            if (w == null || !Experiencia.EsArma(w.m_shared.m_skillType)) return;
            // One throttle is shared by all weapons.
            if (Time.time - _last < 1f) return; // at most one swing per second
            _last = Time.time;
            ((Character)p).RaiseSkill(w.m_shared.m_skillType, CoreConfig.XpAlAire.Value);
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    public static class XpMatarPatch
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            Player p = Player.m_localPlayer;
            // Checked after the damage is applied, so IsDead marks the killing blow.
            if (p == null || hit == null || __instance == p || __instance.IsPlayer() || !__instance.IsDead()) return;
            if (hit.GetAttacker() != p || !Experiencia.EsArma(hit.m_skill)) return;
            // Kill xp grows with the victim's max health (0.5-6); bosses 3×.
            float xp = Mathf.Clamp(__instance.GetMaxHealth() / 50f, 0.5f, 6f) * CoreConfig.XpMatar.Value;
            // For example, 100 max health gives 2 × XpMatar, and a boss with 1000 gives 6 × 3 = 18
            // × XpMatar.
            if (__instance.IsBoss()) xp *= 3f;
            p.RaiseSkill(hit.m_skill, xp);
        }
    }

    /// <summary>The most-trained weapon of the local player gains extra xp
    /// (config multiplier).</summary>
    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    public static class XpEspecialistaPatch
    {
        private static void Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
        {
            Player p = Player.m_localPlayer;
            // Every skill raise of the local player passes here, including xp granted by these
            // patches, so the multiplier stacks on them.
            if (p == null || factor <= 0f || Campos.SkillsJugador(__instance) != p) return;
            // Principal is re-evaluated for every raise, so the specialist weapon changes as soon
            // as another weapon overtakes it.
            if (Experiencia.EsArma(skillType) && skillType == Experiencia.Principal(p))
                factor *= CoreConfig.XpEspecialista.Value;
        }
    }
}
