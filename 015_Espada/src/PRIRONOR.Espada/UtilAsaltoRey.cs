/*
 * Dash utility. It looks for a target along the flattened look direction, within a range that
 * grows with Espada rank. If one is found, the player turns to face it and dashes to stop short of
 * it; otherwise the dash goes 6 m straight ahead. After the dash, if the player still lives, it
 * sets Iai.PrimerGolpeHasta one second ahead and plays arrival effects.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Espada;

/// <summary>Busca una presa, dirige el cuerpo hacia ella y se lanza. Al llegar, `Iai.PrimerGolpeHasta = now+1s`.</summary>
public class UtilAsaltoRey : DefUtilidad
{
    protected override bool Mueve => true;

    public override void Lanzar(Player p, bool conToki, Projectile flecha)
    {
        Vector3 origen = p.transform.position;
        Vector3 pecho = Pecho(p);
        Vector3 frente = Frente(p);
        // 8 m plus 3 per Espada rank above 2, capped at 20, then ×1.15 with toki. Rank 5 gives 17,
        // or 19.55 with toki. Because the cap comes first, toki can reach 23.
        float rango = Mathf.Min(20f, 8f + 3f * Mathf.Max(0, Estilos.Rank(p, Estilo.Espada) - 2)) * (conToki ? 1.15f : 1f);

        Vector3 dir = Movimiento.Plano(p.GetLookDir(), frente);
        Character objetivo = Movimiento.Objetivo(p, origen, dir, rango, 30f);
        Vector3 paso = dir;
        float distancia = 6f;
        if (objetivo != null)
        {
            paso = Movimiento.Plano(objetivo.transform.position - origen, dir);
            // Stops 1.5 m short of the target's radius, never below zero, so a target already
            // close gives no movement.
            distancia = Mathf.Max(0f, Vector3.Distance(origen, objetivo.transform.position) - objetivo.GetRadius() - 1.5f);
            p.transform.rotation = Quaternion.LookRotation(paso);
        }

        // The trail is at least 1 m long even for a zero dash.
        ArcoVfx.Perforante(pecho, pecho + paso * Mathf.Max(1f, distancia), Color);
        TrazosViento.Abanico(pecho - paso * 0.3f, -paso, 3f, 5, Color, 1.1f);
        TajoAnillo.Onda(pecho, paso, Color, 1.3f);
        SonidoHabilidad.Reproducir(pecho, "aire", 3, 0.22f);
        UtilidadesController.Instance.StartCoroutine(Asalto(p, paso, distancia));
    }

    private static IEnumerator Asalto(Player p, Vector3 dir, float dist)
    {
        // Yielding the dash delays the first-strike window until the movement has finished.
        yield return Movimiento.Dash(p, dir, dist, 0.25f);
        if (p == null || p.IsDead())
            yield break;
        Iai.PrimerGolpeHasta = Time.time + 1f;
        Color c = new Color(1f, 0.72f, 0.22f);
        Vector3 pecho = Pecho(p);
        PasivasNuevasVfx.Chispas(pecho + dir * 0.8f, dir, c);
        TajoAnillo.Onda(pecho + dir * 0.5f, dir, c, 1.6f);
        TrazosViento.Abanico(pecho, dir, 2.5f, 6, c, 1.2f);
    }
}
