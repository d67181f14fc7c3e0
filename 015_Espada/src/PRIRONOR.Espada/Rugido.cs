/*
 * Two utilities that act on hostile characters around the caster's position. Roar plays its
 * gesture and effects, then in a single pass over all characters staggers each hostile in range
 * away from the caster and calls Provocar on it. Smoke plays its effects and starts a coroutine on
 * UtilidadesController.Instance. Every half second, that coroutine applies SE_Desorientado and
 * calls Distraer on hostiles inside a ring fixed where the smoke was cast. With toki, both radii
 * grow by 15%.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Espada;

/// <summary>Rugido: empuja a los hostiles cercanos y los provoca.</summary>
public class UtilRugido : DefUtilidad
{
    public override void Lanzar(Player p, bool conToki, Projectile flecha)
    {
        Vector3 origen = p.transform.position;
        Vector3 frente = Frente(p);
        PRIRONOR.Core.Touki.RugidoToki.Gesto(p);
        PRIRONOR.Core.Touki.RugidoToki.EstallarColor(origen, 1.2f, Color);
        // 6 m, or 6.9 m with toki. The effects below scale from it: at 6 m the ring is 2.7 m and
        // the fan 3.6 m.
        float radio = 6f * (conToki ? 1.15f : 1f);
        PRIRONOR.Core.Vfx.OndaRadial.Emitir(Pecho(p), Color, radio, 0.45f);
        TajoAnillo.Onda(origen + Vector3.up * 0.2f, Vector3.up, Color, radio * 0.45f);
        TrazosViento.Giro(Pecho(p), 1.6f, 6, 1f, Color, 1.1f);
        TrazosViento.Abanico(Pecho(p), frente, radio * 0.6f, 7, Color, 1.2f);
        foreach (Character objetivo in Character.GetAllCharacters())
        {
            if (!Maestria.Hostile(p, objetivo))
                continue;
            Vector3 delta = objetivo.transform.position - origen;
            // Squared lengths are compared to skip a square root. A target exactly at the radius
            // still counts.
            if (delta.sqrMagnitude > radio * radio)
                continue;
            // A target within 0.1 m of the caster has no usable direction, so it is pushed along
            // the caster's facing instead.
            objetivo.Stagger(delta.sqrMagnitude > 0.01f ? delta.normalized : frente);
            UtilidadesController.Provocar(objetivo, p);
        }
    }
}

/// <summary>Humo de batalla: un anillo temporal donde las criaturas no te encuentran.</summary>
public class UtilHumo : DefUtilidad
{
    public override void Lanzar(Player p, bool conToki, Projectile flecha)
    {
        Vector3 origen = p.transform.position;
        // 4 m, or 4.6 m with toki. The same radius and the 4 s drive both the visual and the
        // coroutine.
        float radio = 4f * (conToki ? 1.15f : 1f);
        ArcoVfx.HumoColor(origen, radio, 4f, Color);
        SonidoHabilidad.Reproducir(Pecho(p), "aire", 2, 0.15f);
        TrazosViento.Giro(Pecho(p), radio * 0.7f, 6, 1f, Color, 3f);
        // The coroutine gets the cast position, so the smoke stays where it was cast even if the
        // player moves away.
        UtilidadesController.Instance.StartCoroutine(Humo(p, origen, radio, 4f));
    }

    /// <summary>Cada 0,5 s desorienta a los hostiles dentro del radio y les quita al jugador como objetivo.</summary>
    private static IEnumerator Humo(Player p, Vector3 centro, float radio, float segundos)
    {
        // t runs 0, 0.5, … 3.5, giving eight pulses, the first one at once.
        for (float t = 0f; t < segundos; t += 0.5f)
        {
            // Stops the pulses as soon as the caster object no longer exists.
            if (p == null)
                yield break;
            foreach (Character objetivo in Character.GetAllCharacters())
            {
                if (!Maestria.Hostile(p, objetivo))
                    continue;
                if ((objetivo.transform.position - centro).sqrMagnitude > radio * radio)
                    continue;
                // Applied again on every pulse for as long as the target stays inside the ring.
                objetivo.GetSEMan()?.AddStatusEffect(SE_Desorientado.Hash, true, 0, 0f, -1);
                UtilidadesController.Distraer(objetivo, p);
            }
            yield return new WaitForSeconds(0.5f);
        }
    }
}
