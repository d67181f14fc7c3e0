using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Magia;

// gesto de clima: el jugador local hace durante unos segundos el emote configurado.
public static class GestoClima
{
    /// <summary>
    /// Only the local player gestures. A blank or whitespace-only emote name in the config turns
    /// the gesture off.
    /// </summary>
    public static void Hacer(Player p)
    {
        string gesto = MTMagiaPlugin.GestoClimaNombre.Value?.Trim();
        if (p == null || p != Player.m_localPlayer || string.IsNullOrEmpty(gesto)) return;
        p.StartCoroutine(Gesto(p, gesto, MTMagiaPlugin.GestoClimaSegundos.Value));
    }
    private static IEnumerator Gesto(Player p, string gesto, float segundos)
    {
        // se espera a que el jugador termine de atacar o de conjurar antes de gesticular
        float limite = Time.time + 2f; // por si el cast no termina, que el gesto ocurra igual
        while (p != null && (p.InAttack() || Caster.IsActiveCasting) && Time.time < limite) yield return null;
        // The player's state is checked again after the wait, because it may have died, jumped or
        // mounted something in the meantime.
        if (p == null || p.IsDead() || !p.IsOnGround() || p.IsSwimming() || p.IsAttached() || p.InAttack()) yield break;
        if (!p.StartEmote(gesto, true))
        {
            MTMagiaPlugin.Log.LogWarning($"Gesto de clima no encontrado: {gesto}");
            yield break;
        }
        yield return new WaitForSeconds(segundos);
        // The emote is only stopped if it is still playing. If the player already left it, it is
        // not cut twice.
        if (p != null && p.InEmote())
            Traverse.Create(p).Method("StopEmote").GetValue();
    }
}
