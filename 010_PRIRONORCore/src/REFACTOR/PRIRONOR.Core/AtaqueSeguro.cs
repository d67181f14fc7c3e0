using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.Interfaz;
using PRIRONOR.Core.Mana;
using PRIRONOR.Core.Rueda;
using UnityEngine;

namespace PRIRONOR.Core;

public static class AtaqueSeguro
{
    /// <summary>Se avisa al desbloquear, para que cada mod suelte lo suyo (debe ser rápido).</summary>
    public static event Action<Player> Reiniciar;

    /// <summary>Mods que declaran al jugador ocupado durante ciertas acciones SUYAS.</summary>
    public static readonly List<Func<Player, bool>> OcupadoAProposito = new List<Func<Player, bool>>();

    internal static bool Ocupado(Player p)
    {
        foreach (Func<Player, bool> f in OcupadoAProposito)
        {
            try
            {
                if (f(p)) { return true; }
            }
            catch (Exception e)
            {
                AvisoUnaVez.Log("AtaqueSeguro:24", e);
            }
        }
        return false;
    }

    /// <summary>El ataque visto por última vez y desde cuándo: los primeros segundos cuenta como real.</summary>
    private static Attack _visto;
    private static float _vistoDesde;

    /// <summary>¿Es de verdad el golpe que toca? No basta con que no termine: seguir vivo con otra
    /// arma dejaba el Humanoid trabado.</summary>
    public static bool AtaqueReal(Player p, Attack a)
    {
        if (a == null || a.IsDone())
        {
            return false;
        }
        ItemDrop.ItemData arma = Campos.AtaqueArma(a);
        ItemDrop.ItemData actual = p.GetCurrentWeapon();
        if (arma != null && actual != null && arma != actual)
        {
            return false;
        }
        if (a != _visto)
        {
            _visto = a;
            _vistoDesde = Time.time;
        }
        return Time.time - _vistoDesde <= 3f || a.m_loopingAttack || p.IsDrawingBow()
               || actual?.m_shared.m_skillType == Skills.SkillType.Bows
               || actual?.m_shared.m_skillType == Skills.SkillType.Crossbows;
    }

    /// <param name="motivo">Para el registro: saber por qué se abrió el cerrojo</param>
    public static void Liberar(Player p, string motivo)
    {
        if (p == null)
        {
            return;
        }
        BloqueoClic.Liberar();
        try
        {
            Reiniciar?.Invoke(p);
        }
        catch (Exception e)
        {
            MTCorePlugin.Log.LogError("AtaqueSeguro: " + e);
        }
        Attack a = Campos.AtaqueActual(p);
        if (a != null && !AtaqueReal(p, a))
        {
            try { a.Stop(); } catch (Exception e) { AvisoUnaVez.Log("AtaqueSeguro:56", e); }
            Campos.AtaqueActual(p) = null;
            a = null;
        }
        if (p.InAttack() && a == null)
        {
            ZSyncAnimation anim = Campos.Anim(p);
            if (anim != null)
            {
                anim.SetTrigger("attack_abort");
                anim.SetBool("attack_rapidfire", false);
            }
        }
        Animator animator = Campos.Animador(p);
        if (animator != null && animator.speed < 0.05f)
        {
            animator.speed = 1f;
        }
        _fallaDesde = -1f;
        MTCorePlugin.Log.LogInfo("[Ataque] desbloqueado: " + motivo);
    }

    private static float _fallaDesde = -1f;

    internal static void Resultado(Player p, bool salio)
    {
        if (salio)
        {
            _fallaDesde = -1f;
            return;
        }
        if (!ZInput.GetButton("Attack") && !ZInput.GetButton("SecondaryAttack"))
        {
            _fallaDesde = -1f;
            return;
        }
        if (AtaqueReal(p, Campos.AtaqueActual(p)) || RuedaHabilidades.Abierta || CapturaRaton.Activa
            || DiarioVentana.Abierto || p.IsStaggering() || p.InDodge() || Agotamiento.IsCollapsed(p) || BloqueoClic.Bloquea || Ocupado(p))
        {
            // ataque propio (también secundario), bloqueo propio, rueda, diario o estado del jugador
            _fallaDesde = -1f;
            return;
        }
        if (_fallaDesde < 0f)
        {
            _fallaDesde = Time.time;
        }
        else if (Time.time - _fallaDesde >= 0.5f)
        {
            Liberar(p, "pulsabas atacar y no salía");
        }
    }
}

// Si se pulsa atacar y el ataque no sale durante medio segundo, se libera el bloqueo.
// Prioridad última: ve el resultado final de StartAttack.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
public static class AtaqueSeguroPatch
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Humanoid __instance, bool __result)
    {
        if (__instance is Player jugador && jugador == Player.m_localPlayer)
        {
            AtaqueSeguro.Resultado(jugador, __result);
        }
    }
}

// Cambiar de arma libera los ataques que hubieran quedado atascados.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
public static class AtaqueSeguroEquipPatch
{
    private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
    {
        if (!__result || item == null
            || !(__instance is Player p) || p != Player.m_localPlayer || !item.IsWeapon())
        {
            return;
        }
        AtaqueSeguro.Liberar(p, "cambio de arma");
    }
}
