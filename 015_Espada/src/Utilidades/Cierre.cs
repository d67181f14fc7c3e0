/*
 * Heals a player by a share of the melee damage they actually deal while the second-wind status is
 * on them. The status's owner sets a flag on the player's ZDO, and other peers read that flag.
 * Around Character.RPC_Damage, the victim's health is recorded before the hit and compared after
 * it. The victim's owner then sends the real damage by RPC to the attacker. The attacker's owner
 * checks the report, works out the heal with RecuperacionRules.Cura, takes it from the status's
 * remaining pool and plays a green burst.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Espada;

public sealed class SE_SegundoAliento : StatusEffect
{
    public const string Name = "MT_UtilSegundoAliento";
    public static readonly int Hash = Name.GetStableHashCode();
    /// <summary>
    /// Healing pool for this status instance; each heal subtracts from it, and once it reaches zero
    /// Cura returns 0.
    /// </summary>
    internal float Restante = 50f;

    public override void Setup(Character character) { base.Setup(character); Marcar(true); }
    public override void Stop() { Marcar(false); base.Stop(); }
    /// <summary>
    /// Only the owning client writes the flag; victim owners on other machines read it in
    /// Confirmar.
    /// </summary>
    private void Marcar(bool activo)
    {
        ZNetView view = m_character != null ? m_character.GetComponent<ZNetView>() : null;
        if (view != null && view.IsValid() && view.IsOwner())
            view.GetZDO().Set(RecuperacionImpactos.Activo, activo);
    }
}

/// <summary>Convierte el daño final del dueño en vida y lo comprueba en el dueño del jugador contra el ZDO de la víctima.</summary>
public sealed class RecuperacionImpactos : MonoBehaviour
{
    /// <summary>
    /// ZDO key on the attacker's player object, read on the victim owner's machine.
    /// </summary>
    internal const string Activo = "PRIRONOR.Espada.AlientoActivo";
    private const string Rpc = "MT_Espada_AlientoImpacto";
    private Player _jugador;
    private ZNetView _view;

    private void Start()
    {
        _jugador = GetComponent<Player>();
        _view = GetComponent<ZNetView>();
        if (_view == null || !_view.IsValid())
            return;
        // Registered on every peer so the invoke can be received; Recibir itself acts only on the
        // owner.
        _view.Register<ZDOID, float>(Rpc, Recibir);
        if (_view.IsOwner())
            _view.GetZDO().Set(Activo, false);
    }

    private void Recibir(long emisor, ZDOID victima, float dano)
    {
        if (_view == null || !_view.IsValid() || !_view.IsOwner() || _jugador == null || _jugador.IsDead())
            return;
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(victima) : null;
        // Only the victim's owner is allowed to report a hit, and the victim must be within 40 m
        // (1600 is 40 squared).
        if (zdo == null || zdo.GetOwner() != emisor || (zdo.GetPosition() - transform.position).sqrMagnitude > 1600f)
            return;
        StatusEffect estado = _jugador.GetSEMan()?.GetStatusEffect(SE_SegundoAliento.Hash);
        if (!(estado is SE_SegundoAliento aliento))
            return;
        // Example: 50 damage gives 6, pool 50, missing 30 health, so heal 6 and the pool drops to
        // 44.
        float curar = RecuperacionRules.Cura(dano, aliento.Restante, _jugador.GetMaxHealth() - _jugador.GetHealth());
        if (curar <= 0f)
            return;
        aliento.Restante -= curar;
        _jugador.Heal(curar, true);
        RecuperacionVfx.Brotar(_jugador.GetCenterPoint());
    }

    internal static void Confirmar(Character victima, Player atacante, float dano)
    {
        ZNetView victimaView = victima.GetComponent<ZNetView>();
        ZNetView view = atacante != null ? atacante.GetComponent<ZNetView>() : null;
        // Runs on the victim's owner and reads the attacker's flag from the attacker's ZDO.
        if (victimaView == null || !victimaView.IsValid() || !victimaView.IsOwner() || view == null
            || !view.IsValid() || !view.GetZDO().GetBool(Activo) || dano <= 0f)
            return;
        // Sent through the attacker's view, so the attacker's owner handles it in Recibir.
        view.InvokeRPC(Rpc, victimaView.GetZDO().m_uid, dano);
    }
}

[HarmonyPatch(typeof(Player), "Awake")]
internal static class RecuperacionRegistrarPatch
{
    /// <summary>
    /// Every player gets the component, so the RPC is registered on every player object.
    /// </summary>
    private static void Postfix(Player __instance) => __instance.gameObject.AddComponent<RecuperacionImpactos>();
}

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class RecuperacionDanoPatch
{
    private static void Prefix(Character __instance, HitData hit, bool __runOriginal, out float __state)
    {
        // -1 tells the postfix to skip this hit.
        __state = -1f;
        if (!__runOriginal || hit == null || hit.m_ranged
            || !(hit.GetAttacker() is Player atacante) || !Maestria.Hostile(atacante, __instance)
            || hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows
            || hit.m_skill == Skills.SkillType.ElementalMagic || hit.m_skill == Skills.SkillType.BloodMagic
            || hit.m_damage.GetTotalPhysicalDamage() <= 0f)
            return;
        // Health before the original damage runs.
        __state = __instance.GetHealth();
    }

    private static void Postfix(Character __instance, HitData hit, float __state)
    {
        if (__state < 0f || hit == null)
            return;
        // Real damage is health lost, with the floor at zero: 100 before and -20 after counts as
        // 100.
        RecuperacionImpactos.Confirmar(__instance, hit.GetAttacker() as Player,
            Mathf.Max(0f, __state - Mathf.Max(0f, __instance.GetHealth())));
    }
}

public static class RecuperacionVfx
{
    public static void Brotar(Vector3 pecho)
    {
        if (!MTEspadaPlugin.EfectosTajo.Value)
            return;
        Color verde = new Color(0.15f, 0.95f, 0.3f);
        // Skipped entirely when the tajo effects option is off.
        TrazosViento.Giro(pecho, 1.1f, 4, 1f, verde, 3f);
        PasivasNuevasVfx.Gotas(pecho, verde);
    }
}

public static class RecuperacionRules
{
    public const float Duracion = 12f;
    public const float Fraccion = 0.12f;
    public const float MaxImpacto = 8f;
    public const float MaxActivacion = 50f;
    public const float DanoBerserker = 1.3f;
    public const float ResistenciaBerserker = 0.8f;

    public static float Cura(float danoReal, float restante, float vidaFaltante)
    {
        if (float.IsNaN(danoReal) || float.IsInfinity(danoReal) || danoReal <= 0f || restante <= 0f || vidaFaltante <= 0f)
            return 0f;
        // Example: 100 damage gives 12, capped at 8, then limited by the pool and the missing
        // health.
        return Math.Min(Math.Min(MaxImpacto, danoReal * Fraccion), Math.Min(restante, vidaFaltante));
    }
}
