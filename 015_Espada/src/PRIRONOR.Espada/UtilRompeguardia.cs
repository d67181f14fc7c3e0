/*
 * Rompeguardia only sets UtilidadesEspada.RompeguardiaHasta to 8 s from now, shows a translated
 * ready message and plays effects ahead of the player. Code that checks this timestamp treats the
 * guard break as armed until then.
 */
using PRIRONOR.Core.I18n;
using UnityEngine;
using Habilidad = PRIRONOR.Core.Habilidades.Habilidad;
using Touki = PRIRONOR.Core.Touki.RugidoToki;

namespace PRIRONOR.Espada;

/// <summary>Rompeguardia: arma el siguiente golpe durante 8 s (lo aplica RompeguardiaPatch).</summary>
public class UtilRompeguardia : DefUtilidad
{
    public override void Lanzar(Player p, bool conToki, Projectile flecha)
    {
        Vector3 frente = Frente(p);
        // Casting again overwrites the timestamp, which restarts the 8 s instead of adding to it.
        UtilidadesEspada.RompeguardiaHasta = Time.time + 8f;
        SonidoHabilidad.Reproducir(Pecho(p), "rotura", 2, 0.15f);
        p.Message(MessageHud.MessageType.TopLeft, Tr.Get("util_guard_break_ready"), 0, null, false);
        TajoAnillo.Onda(Pecho(p) + frente * 0.6f, frente, Color, 1.2f);
        PasivasNuevasVfx.Chispas(Pecho(p) + frente * 0.7f, frente, Color);
        TrazosViento.Abanico(Pecho(p), frente, 2f, 5, Color, 1.1f);
    }
}
