/*
 * Raises health, stamina and eitr regeneration for the local player while resting. Mult builds a
 * factor from the Rested effect, being in bed or asleep, sitting or emoting, and nearby heat, then
 * blends it with the DescansoMult setting. ManaMult weights only the bonus part of that factor
 * again for eitr. Three SEMan postfixes multiply the game's regen multipliers when the SEMan
 * belongs to the local player, and a Hud postfix can keep the eitr bar shown.
 */
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core.Mana;

// Actividad tranquila: sentarse, tumbarse en un lecho o hacer un gesto
public static class Descanso
{
    public static float Mult(Player? p)
    {
        if (p == null)
        {
            return 1f;
        }
        float m = 1f;
        // Rested adds 0.25 to the factor.
        if (p.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("Rested")))
        {
            m += 0.25f;
        }
        // Bed or sleep returns early with +1, giving 2 or 2.25 with Rested, and skips both the
        // sitting bonus and the config blend.
        if (p.InBed() || p.IsSleeping())
        {
            return m + 1.0f;
        }
        // An emote does not count while Meditacion is active; heat adds a further 0.25 only while
        // sitting or emoting.
        if (p.IsSitting() || (p.InEmote() && !Meditacion.Active))
        {
            m += 0.5f;
            if (EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.Heat, 1f) != null)
            {
                m += 0.25f;
            }
        }
        // El reglaje de la config interpola entre sin efecto (0) y efecto completo (1)
        return m * CoreConfig.DescansoMult.Value + (1f - CoreConfig.DescansoMult.Value);
    }

    public static float ManaMult(Player? p)
    {
        float v = CoreConfig.DescansoMana.Value;
        if (Talento.IsLaplace(p))
        {
            v *= CoreConfig.DescansoManaLaplace.Value;
        }
        // Only the bonus above 1 is weighted: Mult 2 with v 0.5 gives 1.5, and v 0 gives 1.
        return 1f + (Mult(p) - 1f) * v;
    }

    public static bool IsLocal(SEMan seman)
    {
        // True only when the character behind this SEMan is the local player.
        return Campos.SEManPersonaje(seman) == Player.m_localPlayer;
    }
}

[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHealthRegen), MethodType.Normal)]
public static class RestHealthPatch
{
    private static void Postfix(SEMan __instance, ref float regenMultiplier)
    {
        if (Descanso.IsLocal(__instance))
        {
            regenMultiplier *= Descanso.Mult(Player.m_localPlayer);
        }
    }
}

[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen), MethodType.Normal)]
public static class RestStaminaPatch
{
    private static void Postfix(SEMan __instance, ref float staminaMultiplier)
    {
        if (Descanso.IsLocal(__instance))
        {
            staminaMultiplier *= Descanso.Mult(Player.m_localPlayer);
        }
    }
}

[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyEitrRegen), MethodType.Normal)]
public static class RestManaPatch
{
    private static void Postfix(SEMan __instance, ref float eitrMultiplier)
    {
        if (Descanso.IsLocal(__instance))
        {
            eitrMultiplier *= Descanso.ManaMult(Player.m_localPlayer);
        }
    }
}

[HarmonyPatch(typeof(Hud), "UpdateEitr", MethodType.Normal)]
[HarmonyPriority(Priority.Last)]
public static class ManaBarAlwaysVisiblePatch
{
    private static void Postfix(Hud __instance, Player player)
    {
        // Forces the Visible flag after the game's own update, only when the player has some
        // maximum eitr.
        if (CoreConfig.BarraManaSiempre.Value && player != null && player.GetMaxEitr() > 0f && __instance.m_eitrAnimator != null)
        {
            __instance.m_eitrAnimator.SetBool("Visible", true);
        }
    }
}
