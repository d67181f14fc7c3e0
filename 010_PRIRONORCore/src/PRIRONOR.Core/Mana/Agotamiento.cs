/*
 * Puts the player into a timed exhaustion state when their eitr runs out, and makes that state
 * hinder them. Trigger sets Manto off, restarts the SE_Agotamiento effect, then sets its collapse
 * window and lifetime according to the configured mode. SE_Agotamiento reads CollapseSeconds on
 * every modifier call to stop eitr regen, cut stamina regen, slow or stop movement and block
 * jumps. Two Harmony patches query the same effect: one cancels the local player's attacks while
 * collapsed, the other trims the local player's outgoing damage while exhausted in Anime mode.
 */
using HarmonyLib;
using PRIRONOR.Core.I18n;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Core.Mana;

public static class Agotamiento
{
    /// <summary>
    /// Starting far in the past means the first trigger after load is never reinforced, since
    /// Time.time minus -9999 is always at least 60.
    /// </summary>
    private static float _lastTrigger = -9999f;

    public static bool IsExhausted(Player p)
    {
        return p.GetSEMan().HaveStatusEffect(SE_Agotamiento.Hash);
    }

    public static bool IsCollapsed(Player p)
    {
        var se = p.GetSEMan().GetStatusEffect(SE_Agotamiento.Hash) as SE_Agotamiento;
        // Collapsed only while the effect's elapsed time is below CollapseSeconds; with
        // CollapseSeconds 2 that is the first two seconds, and with 0 it never holds.
        return se != null && se.GetDuration() < se.CollapseSeconds;
    }

    public static void Trigger(Player p)
    {
        bool anime = CoreConfig.Agotamiento.Value == CoreConfig.ModoAgotamiento.Anime;
        // Repetirlo en menos de un minuto alarga la caída
        bool reforzado = anime && Time.time - _lastTrigger < 60f;
        // Updated after reforzado is computed so the comparison uses the previous trigger time; it
        // is updated in both modes.
        _lastTrigger = Time.time;
        Manto.TurnOff(p, true);
        var seman = p.GetSEMan();
        // Removing first makes the add start the effect over instead of finding the running one,
        // so the timer and lifetime set below apply from zero.
        seman.RemoveStatusEffect(SE_Agotamiento.Hash, true);
        // If the add yields no SE_Agotamiento, nothing more happens, although Manto has already
        // been turned off.
        if (seman.AddStatusEffect(SE_Agotamiento.Hash, true) is not SE_Agotamiento se)
        {
            return;
        }
        if (!anime)
        {
            // CollapseSeconds 0 turns off the collapse, slowdown and stamina penalty, leaving only
            // the eitr regen stop for 10 seconds.
            se.CollapseSeconds = 0f;
            se.m_ttl = 10f;
            p.Message(MessageHud.MessageType.Center, Tr.Get("core_have_run_out_mana"));
            return;
        }
        se.CollapseSeconds = reforzado ? 3f : 2f;
        // Lifetime includes the collapse: normal 2 + 15 = 17 s, reinforced 3 + 25 = 28 s.
        se.m_ttl = se.CollapseSeconds + (reforzado ? 25f : 15f);
        p.Stagger(-p.transform.forward);
        p.Message(MessageHud.MessageType.Center,
            reforzado ? Tr.Get("core_faint_from_draining_mana") : Tr.Get("core_fall_knees_mana_exhausted"));
    }
}

public class SE_Agotamiento : StatusEffect
{
    public const string Name = "MT_Agotamiento";
    /// <summary>
    /// Stable hash of Name, used for every SEMan lookup of this effect.
    /// </summary>
    public static readonly int Hash = StringExtensionMethods.GetStableHashCode(Name);

    public float CollapseSeconds;

    /// <summary>
    /// Registers the template with a default 15 s lifetime; Trigger overwrites m_ttl and
    /// CollapseSeconds on each applied instance.
    /// </summary>
    public static void Register(Sprite? icon)
    {
        var se = ScriptableObject.CreateInstance<SE_Agotamiento>();
        se.name = Name;
        se.m_name = Tr.Token("core_se_agotamiento");
        se.m_tooltip = Tr.Token("core_se_agotamiento_tt");
        se.m_icon = icon;
        se.m_ttl = 15f;
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
    }

    private bool Collapsed => GetDuration() < CollapseSeconds;

    public override void ModifyEitrRegen(ref float eitrRegen)
    {
        // Agotado no se rellena
        eitrRegen = 0;
    }

    public override void ModifyStaminaRegen(ref float staminaRegen)
    {
        // Only in Anime mode, where CollapseSeconds is positive, and for the whole lifetime, not
        // just the collapse.
        if (CollapseSeconds > 0f)
        {
            staminaRegen *= 0.5f;
        }
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        if (CollapseSeconds <= 0f)
        {
            return;
        }
        // Zero speed during the collapse, then 80% for the rest of the effect.
        speed *= Collapsed ? 0f : 0.8f;
    }

    public override void ModifyJump(Vector3 baseJump, ref Vector3 jump)
    {
        if (Collapsed)
        {
            jump = Vector3.zero;
        }
    }
}

[HarmonyPatch(typeof(Humanoid), "StartAttack")]
public static class CollapseBlocksAttackPatch
{
    /// <summary>
    /// Returning false skips the original StartAttack and reports it as not started.
    /// </summary>
    private static bool Prefix(Humanoid __instance, ref bool __result)
    {
        if (__instance is Player p && p == Player.m_localPlayer && Agotamiento.IsCollapsed(p))
        {
            __result = false;
            return false;
        }
        return true;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.Damage), MethodType.Normal)]
public static class ExhaustedDamagePatch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        var self = Player.m_localPlayer;
        // Only hits dealt by the local player to someone else are affected.
        if (self == null || hit == null || __instance == self || hit.GetAttacker() != self)
        {
            return;
        }
        if (CoreConfig.Agotamiento.Value == CoreConfig.ModoAgotamiento.Anime && Agotamiento.IsExhausted(self))
        {
            // 0.85 scales the hit's damage down by 15%.
            hit.m_damage.Modify(0.85f);
        }
    }
}
