/*
 * Holds sword utility abilities plus their shared host. A controller on the scene checks the local
 * player every second through UtilidadesEspada.Revisar. It also runs the visual coroutines that
 * the abilities start and can force or clear a monster's target. A patch on Character.Damage
 * spends a timed guard-break window on the local player's next hostile melee hit. Last Breath and
 * Berserker each add a status effect, then pulse effects that stop once the player dies or the
 * status ends.
 */
using System;
using System.Collections;
using HarmonyLib;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using UnityEngine;
using Habilidad = PRIRONOR.Core.Habilidades.Habilidad;

namespace PRIRONOR.Espada;

public class UtilidadesController : MonoBehaviour
{
    public static UtilidadesController Instance { get; private set; }
    /// <summary>
    /// Seconds left until the next Revisar call.
    /// </summary>
    private float _revisar;

    /// <summary>m_targetCreature de la IA, privado.</summary>
    private static readonly AccessTools.FieldRef<MonsterAI, Character> ObjetivoIA =
        AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

    /// <summary>
    /// The abilities' Lanzar methods start coroutines through Instance, so a controller must exist
    /// first.
    /// </summary>
    private void Awake() => Instance = this;

    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (p == null || p.IsDead())
            return;
        _revisar -= Time.deltaTime;
        if (_revisar > 0f)
            return;
        // Limits Revisar to about once per second.
        _revisar = 1f;
        UtilidadesEspada.Revisar(p);
    }

    /// <summary>
    /// Returns null unless this client owns the character, since its AI only runs on the owner.
    /// </summary>
    private static MonsterAI IAPropia(Character c)
    {
        ZNetView v = c != null ? c.GetComponent<ZNetView>() : null;
        if (v == null || !v.IsValid() || !v.IsOwner())
            return null;
        return c.GetComponent<MonsterAI>();
    }

    internal static void Provocar(Character c, Player p)
    {
        MonsterAI ai = IAPropia(c);
        if (ai == null)
            return;
        // Failures are logged through AvisoUnaVez under a fixed key.
        try { ObjetivoIA(ai) = p; }
        catch (Exception e) { AvisoUnaVez.Log("UtilidadesController:50", e); }
    }

    internal static void Distraer(Character c, Player p)
    {
        MonsterAI ai = IAPropia(c);
        if (ai == null)
            return;
        // Clears the target only if it is this player, so other targets are left alone.
        try { if (ObjetivoIA(ai) == p) ObjetivoIA(ai) = null; }
        catch (Exception e) { AvisoUnaVez.Log("UtilidadesController:57", e); }
    }
}

/// <summary>Rompeguardia: el siguiente golpe cuerpo a cuerpo sale imbloqueable, con empuje triple y +20 % de daño.</summary>
[HarmonyPatch(typeof(Character), "Damage")]
public static class RompeguardiaPatch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        Player p = Player.m_localPlayer;
        // Needs an open window, no technique in progress, and a hostile non-ranged, non-bow hit
        // from the local player.
        if (p == null || hit == null || Time.time > UtilidadesEspada.RompeguardiaHasta
            || OutgoingStylePatch.EnTecnica || hit.GetAttacker() != p || hit.m_ranged
            || hit.m_skill == Skills.SkillType.Bows || !Maestria.Hostile(p, __instance))
            return;
        // Zeroing the window means only this one hit is boosted.
        UtilidadesEspada.RompeguardiaHasta = 0f;
        hit.m_blockable = false;
        hit.m_staggerMultiplier *= 3f;
        hit.m_damage.Modify(1.2f);
        DefUtilidad def = UtilidadesEspada.Def(Utilidad.Rompeguardia);
        // Falls back to yellow sparks when no definition is found.
        PasivasNuevasVfx.Chispas(hit.m_point, hit.m_dir, def != null ? def.Color : Color.yellow);
    }
}

public class SE_UltimoSuspiro : StatusEffect
{
    public const string Name = "MT_UtilUltimoSuspiro";
    public static readonly int Hash = Name.GetStableHashCode();
    /// <summary>
    /// Keeps the end-of-duration heal from happening more than once.
    /// </summary>
    private bool _curado;

    /// <summary>Un golpe que mataría deja al portador a 1 de vida.</summary>
    public override void OnDamaged(HitData hit, Character attacker)
    {
        if (m_character == null || hit == null)
            return;
        float vida = m_character.GetHealth();
        float danio = hit.GetTotalDamage();
        // Example: 30 health and 50 damage scale the hit by 29/50, leaving 1 health; at 1 health
        // or less the factor is 0.
        if (danio > 0f && danio >= vida - 1f)
            hit.m_damage.Modify(Mathf.Max(0f, vida - 1f) / danio);
    }

    /// <summary>Al terminar la duración devuelve un 25 % de la vida, una sola vez.</summary>
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        // Fires once m_time is within 1.5 frames of m_ttl, for example from 9.97 with a ttl of 10
        // and dt of 0.02.
        if (_curado || m_character == null || m_time < m_ttl - dt * 1.5f)
            return;
        _curado = true;
        if (!m_character.IsDead())
            m_character.Heal(m_character.GetMaxHealth() * 0.25f, true);
    }
}

public class UtilUltimoSuspiro : DefUtilidad
{
    protected override bool PuedeAhora(Player p)
    {
        if (!base.PuedeAhora(p))
            return false;
        // Usable only at 35 % health or below, for example 70 or less out of 200.
        if (p.GetHealth() <= p.GetMaxHealth() * 0.35f)
            return true;
        Habilidad.Avisar(p, Tr.Get("util_last_breath_not_yet", Mathf.RoundToInt(35f)));
        return false;
    }

    public override void Lanzar(Player p, bool conToki, Projectile flecha)
    {
        p.GetSEMan()?.AddStatusEffect(SE_UltimoSuspiro.Hash, true, 0, 0f, -1);
        SonidoHabilidad.Reproducir(Pecho(p), "fuego", 1, 0f);
        ArcoVfx.Ataduras(Pecho(p), 1.2f, 4f, Color);
        TajoAnillo.Onda(p.transform.position + Vector3.up * 0.15f, Vector3.up, Color, 2.2f);
        PRIRONOR.Core.Touki.RugidoToki.EstallarColor(p.transform.position, 0.9f, Color);
        // Needs UtilidadesController.Instance to be set, or this call fails.
        UtilidadesController.Instance.StartCoroutine(Latido(p, Color));
    }

    private static IEnumerator Latido(Player p, Color c)
    {
        // Four pulses, the first one after a second, and they stop early on death or when the
        // status is gone.
        for (int i = 0; i < 4; i++)
        {
            yield return new WaitForSeconds(1f);
            if (p == null || p.IsDead())
                yield break;
            if (!(p.GetSEMan()?.HaveStatusEffect(SE_UltimoSuspiro.Hash) ?? false))
                yield break;
            PRIRONOR.Core.Vfx.OndaRadial.Emitir(Pecho(p), c, 1.6f, 0.45f);
            SonidoHabilidad.Reproducir(Pecho(p), "rotura", 1, 0f);
            // The ring grows by 0.2 each pulse, from 1.4 to 2.0.
            TajoAnillo.Onda(p.transform.position + Vector3.up * 0.15f, Vector3.up, c, 1.4f + 0.2f * i);
            TrazosViento.Rizos(Pecho(p), Vector3.up, 4, c, 1f);
        }
    }
}

/// <summary>Furia: +30 % daño cuerpo a cuerpo, -20 % recibido.</summary>
public class SE_Berserker : StatusEffect
{
    public const string Name = "MT_UtilBerserker";
    public static readonly int Hash = Name.GetStableHashCode();

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        // Skips bows, crossbows and ranged hits; every other skill, magic included, gets the 1.3
        // factor.
        if (hitData == null || skill == Skills.SkillType.Bows
            || skill == Skills.SkillType.Crossbows || hitData.m_ranged)
            return;
        hitData.m_damage.Modify(1.3f);
    }

    public override void OnDamaged(HitData hit, Character attacker)
    {
        if (hit != null)
            hit.m_damage.Modify(0.8f);
    }
}

public class UtilBerserker : DefUtilidad
{
    public override void Lanzar(Player p, bool conToki, Projectile flecha)
    {
        p.GetSEMan()?.AddStatusEffect(SE_Berserker.Hash, true, 0, 0f, -1);
        PRIRONOR.Core.Touki.RugidoToki.Gesto(p);
        SonidoHabilidad.Reproducir(Pecho(p), "fuego", 1, 0f);
        PRIRONOR.Core.Vfx.OndaRadial.Emitir(Pecho(p), Color, 2f, 0.5f);
        UtilidadesController.Instance.StartCoroutine(AuraFuria(p, Color));
    }

    /// <summary>Llamas y un anillo cada segundo mientras el SE siga.</summary>
    private static IEnumerator AuraFuria(Player p, Color c)
    {
        // Up to ten pulses, with the check made before each one, so the first pulse plays at once.
        for (int i = 0; i < 10; i++)
        {
            if (p == null || p.IsDead() || !(p.GetSEMan()?.HaveStatusEffect(SE_Berserker.Hash) ?? false))
                yield break;
            TajoAnillo.Cupula(Pecho(p), c, 1.4f);
            // The spin direction alternates each second.
            TrazosViento.Giro(Pecho(p), 1.3f, 6, i % 2 == 0 ? 1f : -1f, c, 3f);
            PasivasNuevasVfx.Llamas(p.transform.position, c);
            yield return new WaitForSeconds(1f);
        }
    }
}
