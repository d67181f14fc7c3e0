using System.Runtime.CompilerServices;
using UnityEngine;

namespace PRIRONOR.Magia;

/// <summary>
/// Estado de la piel de piedra de un personaje: hasta cuándo dura, la vida que
/// aguanta y cuándo vuelve a estar listo el tambaleo.
/// </summary>
public sealed class EstadoPiel
{
    public float Hasta;
    public float TambaleoListo;
    public float Vida; // PV que aguanta la piel
    /// <summary>
    /// Both must hold: time left and HP left. Running out of either one ends the skin.
    /// </summary>
    public bool Activa => Time.time < Hasta && Vida > 0f;
}

/// <summary>
/// Estado por personaje: el jugador local tiene el suyo y cada uno de los demás
/// el propio. Los accesores de abajo son los del jugador local.
/// </summary>
public static class PielPiedra
{
    private static readonly EstadoPiel Jugador = new EstadoPiel();
    /// <summary>
    /// Entries are tied to the Character object and go away when it is collected, with no manual
    /// cleanup. A null character and the local player both use the Jugador state.
    /// </summary>
    private static readonly ConditionalWeakTable<Character, EstadoPiel> Otros =
        new ConditionalWeakTable<Character, EstadoPiel>();

    /// <summary>El estado del personaje; el del jugador local si es él o no hay ninguno.</summary>
    public static EstadoPiel De(Character c)
        => c == null || c == Player.m_localPlayer ? Jugador : Otros.GetOrCreateValue(c);

    // Accesores sobre el jugador local.
    public static float Hasta { get => Jugador.Hasta; set => Jugador.Hasta = value; }
    public static float Vida { get => Jugador.Vida; set => Jugador.Vida = value; }
    public static float TambaleoListo { get => Jugador.TambaleoListo; set => Jugador.TambaleoListo = value; }
    public static bool Activa => Jugador.Activa;

    public static void Dar(Character c, float segundos, float vida)
    {
        EstadoPiel est = De(c);
        est.Hasta = Time.time + segundos;
        est.Vida = vida;
        // Se quita el anterior y se pone de nuevo con nuestra duración.
        SEMan sm = c.GetSEMan();
        // The old effect is removed before adding, so the status effect restarts instead of
        // keeping its previous timer.
        sm.RemoveStatusEffect("MT_PielPiedra".GetStableHashCode(), true);
        StatusEffect se = sm.AddStatusEffect("MT_PielPiedra".GetStableHashCode(), true);
        // The ttl is overwritten so the effect lasts exactly as long as Hasta.
        if (se != null) se.m_ttl = segundos;
        PielPiedraCapa.Mostrar(c, segundos);
    }
}
