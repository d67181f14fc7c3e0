/*
 * Customizes individual sword techniques by overriding DefTecnica hooks. Ejecutar covers the whole
 * cast, DibujarAnillo covers the area ring visuals, and Volar covers what is launched forward.
 * Overrides that call base first keep the default behavior and add to it, while the others replace
 * it entirely. The eco flag is checked to skip extras such as the parry window and camera shake.
 */
using HarmonyLib;
using PRIRONOR.Core;
using PRIRONOR.Core.Habilidades;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Espada;

// -- Postura: Corte del Río -----------------------------------------------

/// <summary>
/// Con arma en mano, abre una ventana de parada al ejecutar la postura.
/// </summary>
public class TecnicaCorteRio : DefTecnica
{
    public override void Ejecutar(Player p, bool conToki, float escala, bool eco, bool embestir = false)
    {
        base.Ejecutar(p, conToki, escala, eco, embestir);
        // The parry window opens only on a non-echo cast with a weapon held, and it is always
        // marked as not perfect.
        if (eco || p.GetCurrentWeapon() == null) return;
        CombatState.LastParryTime = Time.time;
        CombatState.LastParryPerfect = false;
    }
}

// -- Lucero: áreas envolventes --------------------------------------------

/// <summary>
/// Cúpula de viento sobre el área, acompañada de una ráfaga.
/// </summary>
public class TecnicaRemolino : DefTecnica
{
    protected override void DibujarAnillo(Player p, Vector3 centro, float radio, bool conToki)
    {
        base.DibujarAnillo(p, centro, radio, conToki);
        // The dome is centred at the player's chest height rather than at centro.
        TajoAnillo.Cupula(p.transform.position + Vector3.up * 1.1f, Color, radio);
        SonidoTajos.Rafaga(p, 6, .55f);
    }
}

/// <summary>
/// Danza de la Hoja: espiral de hojas que recorre el área.
/// </summary>
public class TecnicaDanza : DefTecnica
{
    protected override void DibujarAnillo(Player p, Vector3 centro, float radio, bool conToki)
    {
        base.DibujarAnillo(p, centro, radio, conToki);
        // The spiral starts at the player and follows the player's facing, while the sound plays
        // at centro.
        TajoAnillo.Danza(p.transform.position + Vector3.up * 0.6f, p.transform.forward, Color, radio);
        SonidoHabilidad.Reproducir(centro, "aire", 4, 0.4f);
    }
}

/// <summary>
/// Tormenta: reemplaza el anillo base por su propio efecto de tormenta.
/// </summary>
public class TecnicaTormenta : DefTecnica
{
    protected override void DibujarAnillo(Player p, Vector3 centro, float radio, bool conToki)
    {
        // There is no base call here, so the default ring is never drawn for this technique.
        TajoAnillo.Tormenta(centro, Color, radio);
        SonidoHabilidad.Reproducir(centro, "aire", 6, 0.55f);
    }
}

public class TecnicaIai : DefTecnica
{
    /// <summary>
    /// Ignores origen, dir, conToki and embestir, because Iai.Lanzar takes over the whole launch.
    /// </summary>
    protected override void Volar(Player p, Golpe golpe, Vector3 origen, Vector3 dir, float alcance, bool conToki, bool eco, bool embestir)
    {
        Iai.Lanzar(p, this, golpe, alcance, eco);
    }
}

public class TecnicaEstocada : DefTecnica
{
    protected override void Volar(Player p, Golpe golpe, Vector3 origen, Vector3 dir, float alcance, bool conToki, bool eco, bool embestir)
    {
        // Fuera del eco o al embestir, el desplazamiento manda: nada de tajo estático.
        if (eco && !embestir)
        {
            base.Volar(p, golpe, origen, dir, alcance, conToki, eco, embestir);
            TajoAnillo.Estocada(origen, dir, alcance, Color, eco);
            return;
        }
        // The dash's closing slash takes alcance only as a lower bound, raised to at least 16
        // units.
        Embestida.Lanzar(p, this, golpe, conToki, alcance);
    }
}

public class TecnicaSupersonica : DefTecnica
{
    protected override void Volar(Player p, Golpe golpe, Vector3 origen, Vector3 dir, float alcance, bool conToki, bool eco, bool embestir)
    {
        // The passed alcance is ignored. Range comes from CorteSupersonico, with 15% more outside
        // echo, so 20 becomes 23.
        float alcanceMax = CorteSupersonico.Alcance(p, this, conToki) * (eco ? 1f : 1.15f);
        CorteSupersonico.Lanzar(p, golpe, alcanceMax, Color);
    }
}

public class TecnicaCorteHechizo : DefTecnica
{
    protected override void Volar(Player p, Golpe golpe, Vector3 origen, Vector3 dir, float alcance, bool conToki, bool eco, bool embestir)
    {
        base.Volar(p, golpe, origen, dir, alcance, conToki, eco, embestir);
        // Projectile cutting follows the same origin, direction and reach as the slash drawn by
        // base.
        EcoTecnica.CortarProyectiles(p, origen, dir, alcance, Color);
        TajoAnillo.CorteHechizo(origen, dir, alcance, Color, eco);
    }
}

public class TecnicaLuna : DefTecnica
{
    protected override void Volar(Player p, Golpe golpe, Vector3 origen, Vector3 dir, float alcance, bool conToki, bool eco, bool embestir)
    {
        base.Volar(p, golpe, origen, dir, alcance, conToki, eco, embestir);
        if (!eco) GameCamera.instance?.AddShake(p.transform.position, 15, 0.5f);
    }
}

public class TecnicaLuzLarga : DefTecnica
{
    protected override float Retraso => 0.08f;

    protected override void Volar(Player p, Golpe golpe, Vector3 origen, Vector3 dir, float alcance, bool conToki, bool eco, bool embestir)
    {
        base.Volar(p, golpe, origen, dir, alcance, conToki, eco, embestir);
        Vector3 fwd = p.transform.forward;
        // The wave starts from the player's own transform, 1.1 units up and 0.8 ahead, not from
        // origen. The non-echo shake passes 1.2 where TecnicaLuna passes 0.5.
        TajoAnillo.Onda(p.transform.position + Vector3.up * 1.1f + fwd * 0.8f, fwd, Color, 2.2f);
        if (!eco) GameCamera.instance?.AddShake(p.transform.position, 15, 1.2f);
    }
}
