using HarmonyLib;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Core.Mana;

/// <summary>Regeneración de mana del jugador local: multiplicador global, comodidad y camino; con Laplace, además, su multiplicador.</summary>
[HarmonyPatch(typeof(SEMan), "ModifyEitrRegen")]
public static class SlowerManaRegenPatch
{
    private static void Postfix(SEMan __instance, ref float eitrMultiplier)
    {
        Player p = Player.m_localPlayer;
        if (Campos.SEManPersonaje(__instance) != p) return;

        eitrMultiplier *= CoreConfig.RegenManaMult.Value * Ritmo.Comodidad(p) * CaminoAfinidad.MultRegenMana(p);

        if (Talento.IsLaplace(p))
            eitrMultiplier *= Talento.ReservaMult(p) * CoreConfig.RegenLaplace.Value;
    }
}

/// <summary>Cada subida de Reserva del jugador local es una oportunidad de despertar el Factor de Laplace.</summary>
[HarmonyPatch(typeof(Player), "OnSkillLevelup")]
public static class LaplaceLevelupPatch
{
    private static void Postfix(Player __instance, Skills.SkillType skill)
    {
        if (__instance == Player.m_localPlayer && skill == MTSkills.Reserva)
            Talento.TryAwakenLaplace(__instance);
    }
}

/// <summary>Carga extra del jugador local por cuerpo, toki y entrenamiento, con tope según tenga toki o no.</summary>
[HarmonyPatch(typeof(SEMan), "ModifyMaxCarryWeight")]
public static class CarryWeightPatch
{
    // Se recalcula como mucho una vez por segundo, o al invalidarlo.
    private static Player _para;
    private static float _bonus;
    private static float _hasta;

    public static void Invalidar() => _hasta = 0f;

    private static void Postfix(SEMan __instance, ref float limit)
    {
        Player p = Player.m_localPlayer;
        if (p == null || Campos.SEManPersonaje(__instance) != p) return;

        if (p != _para || Time.time >= _hasta)
        {
            _para = p;
            _hasta = Time.time + 1f;

            int toki = ToukiRules.Level(p);
            float carga = BodyLevel.Compute(p).Total * CoreConfig.CargaPorCuerpo.Value + toki * CoreConfig.CargaPorToki.Value + Entrenamiento.CargaEntrenada(p);
            float tope = toki > 0 ? CoreConfig.CargaTopeConToki.Value : CoreConfig.CargaTopeSinToki.Value;
            _bonus = Mathf.Min(carga, tope);
        }

        limit += _bonus;
    }
}

/// <summary>Al subir cualquier habilidad, la carga extra se recalcula.</summary>
[HarmonyPatch(typeof(Player), "OnSkillLevelup")]
public static class CarryWeightLevelupPatch
{
    private static void Postfix() => CarryWeightPatch.Invalidar();
}
