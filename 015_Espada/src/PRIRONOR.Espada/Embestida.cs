/*
 * Dashes the player in a straight line and then fires a flying slash from the end point. Lanzar
 * runs Avanzar as a coroutine on the player. Avanzar shortens the path against scenery and
 * interpolates the position over 0.18 s, hitting each hostile character in reach once. It then
 * snaps to the end, releases its Desplazamiento turn and launches the slash. An upward dash also
 * starts SinDanoCaida alongside, which runs for up to 5 s.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Core;
using PRIRONOR.Core.Habilidades;
using UnityEngine;

namespace PRIRONOR.Espada;

// -- Embestida ------------------------------------------------------------

/// <summary>
/// Asalto breve: avanza, cruza a los enemigos del trayecto y lanza el tajo.
/// </summary>
public static class Embestida
{
    /// <summary>
    /// Reads the private m_body rigidbody so the dash can move it directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, Rigidbody> Cuerpo =
        AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

    /// <summary>
    /// The base is 6 units plus 1.5 per style rank above the technique's Rango, times 1.25 with
    /// Toki. Rank 4 against Rango 2 gives 9, or 11.25 with Toki.
    /// </summary>
    public static float Distancia(Player p, DefTecnica d, bool conToki)
    {
        return (6f + 1.5f * Mathf.Max(0, Estilos.Rank(p, d.Estilo) - d.Rango))
               * (conToki ? 1.25f : 1f);
    }

    public static void Lanzar(Player p, DefTecnica d, Golpe golpe, bool conToki, float alcanceTajo)
    {
        p.StartCoroutine(Avanzar(p, d, golpe, conToki, alcanceTajo));
    }

    private static IEnumerator SinDanoCaida(Player p)
    {
        float t = 0;
        while (t < 5f)
        {
            if (p == null || p.IsDead()) yield break;
            // Overwrites the stored peak air height with the current height every frame, so the
            // recorded peak never sits above where the player is now.
            Campos.AlturaMaxAire(p) = p.transform.position.y;
            // The 0.2 s grace stops the loop from ending at once while the player may still be
            // touching ground right after the dash.
            if (t > 0.2f && p.IsOnGround()) yield break;
            yield return null;
            t += Time.deltaTime;
        }
    }

    private static IEnumerator Avanzar(Player p, DefTecnica d, Golpe golpe, bool conToki, float alcanceTajo)
    {
        var body = Cuerpo(p);
        var col = p.GetComponent<CapsuleCollider>();
        Vector3 fwd = p.GetLookDir();
        // Inclinación limitada: ni en picado contra el suelo ni en vertical al cielo.
        Vector3 dir = new Vector3(fwd.x, Mathf.Clamp(fwd.y, -0.6f, 0.9f), fwd.z).normalized;
        Vector3 inicio = p.transform.position;
        float dist = Distancia(p, d, conToki);

        // El recorrido NO atraviesa escenario: solo se detiene ante suelo o
        // muros, nunca ante enemigos (a esos los traspasa y hiere). El tope
        // deja holgura para la cápsula.
        if (col != null)
        {
            // The capsule is thinned to 0.9 of the radius and lifted 0.3 above the feet, so the
            // ground underfoot does not stop the sweep. A hit cuts the distance to 0.3 short of
            // the obstacle, never below zero.
            float radio = col.radius * 0.9f;
            Vector3 a = inicio + Vector3.up * (radio + 0.3f);
            Vector3 b = inicio + Vector3.up * (col.height - radio);
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            if (Physics.CapsuleCast(a, b, radio, dir, out RaycastHit hit, dist, mask, QueryTriggerInteraction.Ignore))
                dist = Mathf.Max(0f, hit.distance - 0.30f);
        }

        // Cuerpo de viento que rueda por el trayecto.
        if (MTEspadaPlugin.EfectosTajo.Value)
        {
            Vector3 pecho = inicio + Vector3.up * 1.1f;
            TrazosViento.Abanico(pecho - dir * 0.3f, -dir, 3.5f, 6, Color.Lerp(d.Color, Color.white, 0.4f), 1.2f);
            TrazosViento.Rizos(pecho - dir * 0.8f, -dir, 4, Color.Lerp(d.Color, Color.white, 0.5f), 1.2f);
        }

        var tocados = new HashSet<Character>();
        // If Sigue reports that this turn is no longer current, the coroutine quits at once. It
        // then skips the final snap, Terminar and the slash.
        int turno = Desplazamiento.Empezar("embestida", null);
        for (float t = 0; t < 0.18f; t += Time.deltaTime)
        {
            if (p == null || p.IsDead() || !Desplazamiento.Sigue(turno)) yield break;
            // The position is interpolated from inicio rather than accumulated. The loop can end
            // before reaching the full distance, and the snap after it completes the move.
            Vector3 punto = inicio + dir * (dist * Mathf.Clamp01(t / 0.18f));
            if (body != null) { body.position = punto; body.linearVelocity = dir * 4f; }
            p.transform.position = punto;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (tocados.Contains(c) || !Maestria.Hostile(p, c)) continue;
                Vector3 delta = c.GetCenterPoint() - (punto + Vector3.up * 1f);
                // Reach is 1.8 plus the target's radius, measured from a point one unit above the
                // path. Targets more than 0.5 units behind along dir are skipped, because the dot
                // product is not normalized. tocados ensures each target is hit at most once per
                // dash.
                if (delta.sqrMagnitude > (1.8f + c.GetRadius()) * (1.8f + c.GetRadius())) continue;
                if (Vector3.Dot(delta, dir) < -0.5f) continue;
                tocados.Add(c);
                golpe.Aplicar(c, c.GetCenterPoint(), dir);
            }

            if (MTEspadaPlugin.EfectosTajo.Value && UnityEngine.Random.value < 0.5f)
                TrazosViento.Rizos(punto + Vector3.up * 1.1f - dir * 0.6f, -dir, 2, Color.Lerp(d.Color, Color.white, 0.5f), 0.8f);
            yield return null;
        }
        if (p == null || p.IsDead()) yield break;

        Vector3 llegada = inicio + dir * dist;
        if (body != null) { body.position = llegada; body.linearVelocity = dir * 2f; }
        p.transform.position = llegada;
        if (dir.y > 0.1f) p.StartCoroutine(SinDanoCaida(p)); // sin daño por caída tras subir
        Desplazamiento.Terminar(turno);

        // Deja el tajo tras el desplazamiento.
        Vector3 origen = llegada + Vector3.up * 1.1f + dir * 0.6f;
        // The closing slash reaches at least 16 units, whatever alcanceTajo is.
        float alcance = Mathf.Max(alcanceTajo, 16f);
        TajoVolador.Lanzar(golpe, d, origen, dir, alcance, conToki);
        TajoAnillo.Estocada(origen, dir, alcance, d.Color, false);
        if (MTEspadaPlugin.EfectosTajo.Value)
        {
            TrazosViento.Abanico(origen, dir, alcance * 0.5f, 5, Color.Lerp(d.Color, Color.white, 0.5f), 0.6f);
            TajoAnillo.Onda(origen, dir, d.Color, 1.2f);
        }
    }
}
