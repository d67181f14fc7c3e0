/*
 * Turns sword use into mastery XP. An attack-trigger prefix reports the local player's sword
 * swings, damage prefixes report sword hits on trees, logs, rocks and tree-type destructibles, and
 * a death prefix pays out for enemy kills. Every payout goes through Reward, which adds a Rested
 * bonus, awards Espada XP, echoes XP into Agua and Norte when any was gained, and writes the
 * shared static LastReward and NoticeUntil values that describe the latest gain.
 */
using HarmonyLib;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Espada;

/// <summary>
/// Progreso lento pero visible. Cada intencion de golpe cuenta; los contactos
/// reales, la fatiga y las bajas entrenan tambien.
/// </summary>
public static class EntrenamientoEspada
{
    /// <summary>
    /// A property rather than a field, so the translation is looked up again on every read.
    /// </summary>
    private static string Idle => Tr.Get("espada_attack_train_swinging_air_counts");
    public static TrainingSession Session = new();
    /// <summary>
    /// Reward sets this to six seconds past the current time.
    /// </summary>
    public static float NoticeUntil;
    public static string LastReward = Idle;
    public static int ComboHit;

    public static void Reset()
    {
        Session = new TrainingSession();
        LastReward = Idle;
        ComboHit = 0;
        NoticeUntil = 0;
    }

    public static void Swing(Player p)
    {
        // This runs on every sword trigger, even when the session then refuses the swing.
        Maestria.Reset(p);
        // A refused swing gives no reward and skips the fatigue check too.
        if (!Session.Begin(Time.time)) return;
        Reward(p, Session.Upgrade(Time.time, 1), Tr.Get("espada_sword_practice"));
        Fatigue(p);
    }

    public static void Contact(Player p, bool combat)
    {
        // Combat contact asks the session for 4 and other contact for 2; the shown patches pass
        // only false.
        Reward(p, Session.Upgrade(Time.time, combat ? 4 : 2), combat ? Tr.Get("espada_hit_combat") : Tr.Get("espada_tree_rock"));
    }

    public static void Fatigue(Player p)
    {
        // Pays a flat 8 whenever the session reports a fatigue event for the current stamina
        // percentage.
        if (!Session.Fatigue(Time.time, p.GetStaminaPercentage())) return;
        Reward(p, 8, Tr.Get("espada_effort_complete_recover_stamina"));
    }

    public static void Reward(Player p, int amount, string source)
    {
        if (amount <= 0) return;
        // Rested raises the amount by a quarter, rounded up: 1 becomes 2, 2 becomes 3, 8 becomes
        // 10.
        if (p.GetSEMan().HaveStatusEffect("Rested".GetStableHashCode())) amount = Mathf.CeilToInt(amount * 1.25f);
        int got = Maestria.Award(p, Estilo.Espada, amount);
        if (got > 0)
        {
            // The echoes scale with the boosted request, not with what Espada actually granted.
            Maestria.Award(p, Estilo.Agua, MaestriaRules.Eco(amount, UnityEngine.Random.value));
            Maestria.Award(p, Estilo.Norte, MaestriaRules.Eco(amount, UnityEngine.Random.value));
        }
        // A grant of zero means Espada is capped, so the text reports maximum experience.
        LastReward = got > 0 ? $"+{got} XP · {source}" : Tr.Get("espada_maximum_experience_reached");
        // Requests of 8 or more, such as fatigue, kills and bosses, show in orange with emphasis.
        if (got > 0) PRIRONOR.Core.XpTexto.Mostrar(p, $"+{got} XP", amount >= 8 ? new UnityEngine.Color(1f, 0.6f, 0.2f) : PRIRONOR.Core.XpTexto.Oro, amount >= 8);
        NoticeUntil = Time.time + 6f;
    }
}

[HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
public static class PracticaAirePatch
{
    private static readonly System.Reflection.FieldInfo CharacterField = AccessTools.Field(typeof(Attack), "m_character");
    private static readonly System.Reflection.FieldInfo WeaponField = AccessTools.Field(typeof(Attack), "m_weapon");

    private static void Prefix(Attack __instance)
    {
        var p = CharacterField.GetValue(__instance) as Player;
        var weapon = WeaponField.GetValue(__instance) as ItemDrop.ItemData;
        // Counts only attacks by the living local player with a weapon that uses the Swords skill.
        if (p != null && p == Player.m_localPlayer && !p.IsDead() && weapon != null && weapon.m_shared.m_skillType == Skills.SkillType.Swords)
            EntrenamientoEspada.Swing(p);
    }
}

[HarmonyPatch]
public static class PracticaEntornoPatch
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (var type in new[] { typeof(TreeBase), typeof(TreeLog), typeof(MineRock), typeof(MineRock5), typeof(Destructible) })
            yield return AccessTools.Method(type, "Damage", new[] { typeof(HitData) });
    }

    private static void Prefix(object __instance, HitData hit)
    {
        var p = Player.m_localPlayer;
        if (p == null || hit == null || hit.GetAttacker() != p || hit.m_skill != Skills.SkillType.Swords) return;
        // Destructibles count only when their type is Tree.
        if (__instance is Destructible d && d.m_destructibleType != DestructibleType.Tree) return;
        EntrenamientoEspada.Contact(p, false);
    }
}

[HarmonyPatch(typeof(Character), "OnDeath")]
public static class BajaEspadaPatch
{
    private static readonly System.Reflection.FieldInfo LastHit = AccessTools.Field(typeof(Character), "m_lastHit");
    /// <summary>
    /// Weak keys ensure each character pays out once without keeping dead characters alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, object> Paid = new();

    private static void Prefix(Character __instance)
    {
        var p = Player.m_localPlayer;
        var hit = LastHit.GetValue(__instance) as HitData;
        if (p == null || hit == null || hit.GetAttacker() != p || __instance.IsPlayer() || __instance.IsTamed() || !BaseAI.IsEnemy(p, __instance) || Paid.TryGetValue(__instance, out _)) return;
        Paid.Add(__instance, new object());
        if (hit.m_skill == Skills.SkillType.Swords)
        {
            EntrenamientoEspada.Reward(p, __instance.IsBoss() ? 40 : 12, __instance.IsBoss() ? Tr.Get("espada_boss_slain") : Tr.Get("espada_sword_kill"));
            if (CombatState.KilledQuickly(__instance)) Logros.Add(p, Logro.MuerteRapida);
        }
        // Changing weapon between two recorded kills earns an achievement.
        if (CombatState.LastKillWeapon != 0 && CombatState.LastKillWeapon != hit.m_skill) Logros.Add(p, Logro.MuerteOtraArma);
        CombatState.LastKillWeapon = hit.m_skill;
        // This stamina refund applies to any qualifying kill, whatever the weapon.
        if (Estilos.Rank(p, Estilo.Norte) >= 6 && Maestria.Armed(p)) p.AddStamina(20f);
    }
}
