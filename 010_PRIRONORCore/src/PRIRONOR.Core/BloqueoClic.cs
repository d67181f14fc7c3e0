using HarmonyLib;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.Rueda;
using UnityEngine;

namespace PRIRONOR.Core;

/// <summary>
/// Clics y ataques del jugador obsoletos: con un menú abierto, o mientras siga
/// pulsado el botón con que se cerró, no deben pasar a la partida.
/// </summary>
public class BloqueoClic : MonoBehaviour
{
    private static readonly AccessTools.FieldRef<Player, float> ColaAtaque =
        AccessTools.FieldRefAccess<Player, float>("m_queuedAttackTimer");
    private static readonly AccessTools.FieldRef<Player, float> ColaSecundario =
        AccessTools.FieldRefAccess<Player, float>("m_queuedSecondAttackTimer");

    private static bool _activo;

    /// <summary>Hasta cuándo (Time.time) siguen bloqueados los ataques.</summary>
    public static float BloqueadoHasta;

    /// <summary>
    /// A null OtroMenuAbierto hook counts as no other menu open.
    /// </summary>
    private static bool MenuAbierto => DiarioVentana.Abierto || CapturaRaton.Activa || (DiarioVentana.OtroMenuAbierto?.Invoke() ?? false);

    private static bool Pulsado => ZInput.GetMouseButton(0) || ZInput.GetMouseButton(1)
                                   || ZInput.GetButton("Attack") || ZInput.GetButton("SecondaryAttack");

    /// <summary>
    /// There are three causes: a menu is open, a button is still held after a block, or the time
    /// window is still running.
    /// </summary>
    public static bool Bloquea => MenuAbierto || (_activo && Pulsado) || Time.time < BloqueadoHasta;

    public static void Liberar()
    {
        // This checks the same conditions as Bloquea, so it does nothing while any of them still
        // holds.
        if (MenuAbierto || (_activo && Pulsado) || Time.time < BloqueadoHasta)
        {
            return;
        }
        _activo = false;
        BloqueadoHasta = 0f;
    }

    /// <summary>Quita el bloqueo sin esperar y vacía la cola de ataques.</summary>
    public static void LiberarForzado()
    {
        _activo = false;
        BloqueadoHasta = 0f;
        VaciarCola(Player.m_localPlayer);
    }

    public static void Bloquear(float duracion = 0.35f)
    {
        _activo = true;
        // Max means a shorter call never cuts a running block short. If the block runs until 10.0,
        // Bloquear(0.35) at 9.0 keeps 10.0.
        BloqueadoHasta = Mathf.Max(BloqueadoHasta, Time.time + duracion);
    }

    /// <summary>Olvida los ataques que el jugador tuviera en cola.</summary>
    public static void VaciarCola(Player p)
    {
        if (p == null)
        {
            return;
        }
        // These write Player's private fields through reflection refs; zero discards the queued
        // attacks.
        ColaAtaque(p) = 0f;
        ColaSecundario(p) = 0f;
    }

    private void Update()
    {
        if (MenuAbierto || Bloquea)
        {
            VaciarCola(Player.m_localPlayer);
        }
        if (MenuAbierto)
        {
            // A click made inside a menu stays blocked after the menu closes, until the button is
            // released.
            if (Pulsado)
            {
                _activo = true;
            }
            return;
        }
        if (Pulsado || Time.time < BloqueadoHasta)
        {
            return;
        }
        // This clears only once the buttons are up and the time window has passed.
        _activo = false;
    }
}

// Con un menú abierto o el bloqueo activo no empieza ningún ataque del jugador local.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
public static class BloqueoClicAtaquePatch
{
    /// <summary>
    /// This runs ahead of lower-priority prefixes on StartAttack.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Humanoid __instance, ref bool __result)
    {
        // Other characters are never affected. The skill wheel and mouse capture also block
        // attacks.
        if (__instance != Player.m_localPlayer
            || (!BloqueoClic.Bloquea && !RuedaHabilidades.Abierta && !CapturaRaton.Activa))
        {
            return true;
        }
        BloqueoClic.VaciarCola(Player.m_localPlayer);
        // This skips the original method and reports that the attack did not start.
        __result = false;
        return false;
    }
}
