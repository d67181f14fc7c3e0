/*
 * Works out the local player's extra maximum eitr, stamina and health, and trains the Reserva
 * skill from eitr spent. OwnMana maps the Reserva level onto a curve between the configured start
 * and maximum, and OwnManaTotal adds bonuses from comfort, the better magic level, and the
 * Meditacion and Control skills. The GetTotalFoodValue postfix adds these to the food totals,
 * applies multipliers after all additions, and caps each total last. UseEitrPatch records eitr
 * before a spend, then triggers Agotamiento on empty and raises Reserva from the amount actually
 * spent.
 */
using HarmonyLib;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Core.Mana;

public static class ManaRules
{
    public static float OwnMana(float reservaLevel)
    {
        float normalInicial = CoreConfig.ReservaInicial.Value;
        float maxima = CoreConfig.ReservaMaxima.Value;
        // Example: level 50, exponent 2, start 20, max 200 gives t 0.5, curve 0.25, 20 + 180 ×
        // 0.25 = 65; levels above 100 clamp to the maximum.
        float t = Mathf.Clamp01(reservaLevel / 100f);
        float curvado = Mathf.Pow(t, CoreConfig.ReservaExponente.Value);
        return normalInicial + (maxima - normalInicial) * curvado;
    }

    public static float OwnManaTotal(Player p)
    {
        // A delegate that is not set counts as level 0.
        float attack = Especialidades.Especialidades.AttackMagicLevel?.Invoke(p) ?? 0f;
        float support = Especialidades.Especialidades.SupportMagicLevel?.Invoke(p) ?? 0f;
        // Cuenta solo la mejor de las dos magias
        float magia = Mathf.Max(attack, support);
        // The comfort term is ReservaInicial × (Comodidad − 1), so it is zero when Comodidad is 1.
        return OwnMana(p.GetSkillLevel(MTSkills.Reserva))
            + CoreConfig.ReservaInicial.Value * (Ritmo.Comodidad(p) - 1f)
            + magia * CoreConfig.ManaPorRango.Value
            + p.GetSkillLevel(MTSkills.Meditacion) * CoreConfig.ManaPorMeditacion.Value
                + p.GetSkillLevel(MTSkills.Control) * CoreConfig.ManaPorControl.Value;
    }
}

[HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
public static class TotalFoodValuePatch
{
    private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
    {
        // Only the local player's totals change.
        if (__instance != Player.m_localPlayer)
        {
            return;
        }
        stamina += Entrenamiento.StaminaEntrenada(__instance);
        stamina += Entrenamiento.StaminaAguante(__instance);
        stamina += ToukiRules.Fuerza(__instance) * CoreConfig.StaminaPorNivelToki.Value;
        stamina += Especialidades.Especialidades.StaminaEspada(__instance);
        eitr += ManaRules.OwnManaTotal(__instance) * Talento.ReservaMult(__instance);
        eitr += ToukiRules.Fuerza(__instance) * CoreConfig.ManaPorNivelToki.Value;
        if (ToukiRules.Apagado(__instance))
        {
            float magia = Mathf.Max(Especialidades.Especialidades.AttackMagicLevel?.Invoke(__instance) ?? 0f,
                Especialidades.Especialidades.SupportMagicLevel?.Invoke(__instance) ?? 0f);
            eitr += SinTokiRules.ManaSinToki(magia, CoreConfig.ManaPorNivelToki.Value, CoreConfig.ManaSinTokiParte.Value) * ToukiRules.Intensidad();
        }
        // Both multipliers act on the whole eitr sum: a 0.2 bonus with a 0.25 natural reserve
        // gives ×1.2 × 0.75 = 0.9.
        eitr *= 1f + SE_MenteEnCalma.ManaBonus(__instance);
        eitr *= 1f - Manto.NaturalReserve(__instance);
        // Uses hp as it came in, before this postfix adds anything, so it scales the food health.
        float vidaManto = hp * ToukiRules.Fuerza(__instance) * CoreConfig.VidaMantoPorNivel.Value * Manto.Factor(__instance);
        hp += ToukiRules.PassiveMaxHealth(__instance) + vidaManto;
        hp += SinTokiRules.VidaCuerpo(BodyLevel.Compute(__instance).Total, CoreConfig.VidaPorCuerpo.Value, CoreConfig.VidaCuerpoSinToki.Value, ToukiRules.Apagado(__instance));
        // The caps come last so no bonus can push a total past them.
        hp = Mathf.Min(hp, Topes.Cap(__instance));
        stamina = Mathf.Min(stamina, Topes.CapStamina(__instance));
        eitr = Mathf.Min(eitr, Topes.CapMana(__instance));
    }
}

[HarmonyPatch(typeof(Player), "UseEitr")]
public static class UseEitrPatch
{
    private static void Prefix(Player __instance, out float __state)
    {
        // -1 marks a non-local player so the postfix does nothing for them.
        __state = __instance == Player.m_localPlayer ? __instance.GetEitr() : -1f;
    }

    private static void Postfix(Player __instance, float v, float __state)
    {
        if (__state < 0f || v <= 0f)
        {
            return;
        }
        // The real drop in eitr is measured rather than trusting v; nothing happens if eitr did
        // not fall.
        float gastado = __state - __instance.GetEitr();
        if (gastado <= 0f)
        {
            return;
        }
        // At or below 0.01 counts as empty; this check comes before the Manto/Meditacion return,
        // so those spends can also cause exhaustion.
        if (__instance.GetEitr() <= 0.01f)
        {
            Agotamiento.Trigger(__instance);
        }
        // Lo que se va al manto o a la meditación no entrena la reserva
        if (Manto.Transferring || Meditacion.Paying)
        {
            return;
        }
        // Example: 30 eitr spent with ManaPorPuntoDeExperiencia 10 gives 3 xp, 4.5 with Laplace,
        // then × BonusVaciarse if eitr is now below 10%.
        float xp = gastado / CoreConfig.ManaPorPuntoDeExperiencia.Value;
        if (Talento.IsLaplace(__instance))
        {
            xp *= 1.5f;
        }
        if (__instance.GetEitrPercentage() < 0.1f)
        {
            xp *= CoreConfig.BonusVaciarse.Value;
        }
        __instance.RaiseSkill(MTSkills.Reserva, xp);
    }
}
