/*
 * Helpers for movement techniques: flattening directions, snapping points to the ground, choosing
 * a target ahead of the player, placing the player instantly, measuring free space and running a
 * frame-by-frame dash as a coroutine. Dash first shortens its distance with Libre. It then takes a
 * turn from Desplazamiento so that a newer displacement can cancel it. Mover and Dash both
 * overwrite the stored air height, so a later landing is measured from the new position.
 */
using System.Collections;
using HarmonyLib;
using PRIRONOR.Core;
using PRIRONOR.Core.Habilidades;
using UnityEngine;

namespace PRIRONOR.Espada
{
    /// <summary>Helpers reentrantes para técnicas de desplazamiento.</summary>
    public static class Movimiento
    {
        internal static readonly int Paredes = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

        public static Vector3 Plano(Vector3 v, Vector3 siNo)
        {
            v.y = 0f;
            // Nearly vertical vectors, with a horizontal length under 0.1, return the fallback
            // instead of normalizing a tiny vector.
            return v.sqrMagnitude > 0.01f ? v.normalized : siNo;
        }

        public static Vector3 Suelo(Vector3 punto)
        {
            RaycastHit hit;
            // Casts down for 8 m from 3 m above the point, so ground up to 5 m below is found;
            // otherwise the point comes back unchanged.
            return Physics.Raycast(punto + Vector3.up * 3f, Vector3.down, out hit, 8f, TajoRecursos.Obstaculos)
                ? hit.point
                : punto;
        }

        /// <summary>Prefiere el objetivo marcado si está a la vista; si no, el hostil más alineado con la mira.</summary>
        public static Character Objetivo(Player p, Vector3 desde, Vector3 mira, float alcance, float grados)
        {
            Character marcado = ObjetivoMira.Actual;
            // The marked target wins only if it is hostile, within alcance in full 3D distance,
            // and not blocked from a point 1.5 m above the caster.
            if (marcado != null && Maestria.Hostile(p, marcado))
            {
                Vector3 d = marcado.transform.position - desde;
                if (d.sqrMagnitude <= alcance * alcance && !Physics.Linecast(desde + Vector3.up * 1.5f, marcado.GetCenterPoint(), TajoRecursos.Obstaculos))
                    return marcado;
            }

            // For grados 30 the cutoff is about 0.866; the alignment test assumes mira is a unit
            // vector.
            float coseno = Mathf.Cos(grados * Mathf.Deg2Rad);
            float mejor = -1f;
            Character elegido = null;
            Vector3 origen = desde + Vector3.up * 1.5f;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Maestria.Hostile(p, c)) continue;
                Vector3 d = c.transform.position - desde;
                Vector3 plano = new Vector3(d.x, 0f, d.z);
                // Range uses horizontal distance only. Targets closer than 0.5 m, or more than 4 m
                // above or below, are skipped.
                if (plano.sqrMagnitude > alcance * alcance || plano.sqrMagnitude < 0.25f || Mathf.Abs(d.y) > 4f) continue;
                float alineado = Vector3.Dot(plano.normalized, mira);
                // The cheap alignment checks run before the Linecast, so only a candidate that
                // would beat the current best pays for the ray.
                if (alineado < coseno || alineado <= mejor) continue;
                if (Physics.Linecast(origen, c.GetCenterPoint(), TajoRecursos.Obstaculos)) continue;
                mejor = alineado;
                elegido = c;
            }
            return elegido;
        }

        /// <summary>Coloca al jugador en el destino y reinicia la altura de caída.</summary>
        public static void Mover(Player p, Vector3 destino, Vector3 mira)
        {
            Rigidbody body = Campos.Cuerpo(p);
            p.transform.position = destino;
            if (body != null)
            {
                body.position = destino;
                // Velocity is zeroed so the physics body carries no earlier momentum away from the
                // destination.
                body.linearVelocity = Vector3.zero;
            }
            if (mira.sqrMagnitude > 0.01f) p.transform.rotation = Quaternion.LookRotation(mira);
            Campos.AlturaMaxAire(p) = destino.y;
        }

        /// <summary>Distancia libre antes de chocar con un obstáculo.</summary>
        public static float Libre(Player p, Vector3 dir, float dist)
        {
            CapsuleCollider capsula = p.GetComponent<CapsuleCollider>();
            if (capsula == null) return dist;
            // The capsule uses 90 % of the radius and starts 0.3 m above the feet, so floor
            // contact does not register as a wall.
            float radio = capsula.radius * 0.9f;
            Vector3 pies = p.transform.position + Vector3.up * (radio + 0.3f);
            Vector3 cabeza = p.transform.position + Vector3.up * (capsula.height - radio);
            RaycastHit hit;
            // A hit keeps 0.3 m of clearance, so a wall at 2 m gives 1.7; the result never drops
            // below 0.
            return Physics.CapsuleCast(pies, cabeza, radio, dir, out hit, dist, Paredes, QueryTriggerInteraction.Ignore)
                ? Mathf.Max(0f, hit.distance - 0.3f)
                : dist;
        }

        /// <summary>Desplazamiento cancelable y comprobado en cada frame.</summary>
        public static IEnumerator Dash(Player p, Vector3 dir, float dist, float segundos)
        {
            dist = Libre(p, dir, dist);
            Vector3 inicio = p.transform.position;
            Rigidbody cuerpo = Campos.Cuerpo(p);
            int turno = Desplazamiento.Empezar("dash");
            for (float t = 0f; t < segundos; t += Time.deltaTime)
            {
                // Stops early if the player is gone, dead or staggered, or if another displacement
                // has taken the turn.
                if (p == null || p.IsDead() || p.IsStaggering() || !Desplazamiento.Sigue(turno)) yield break;
                // Linear interpolation: halfway through the duration the player is at half the
                // distance.
                Vector3 punto = inicio + dir * (dist * Mathf.Clamp01(t / segundos));
                if (cuerpo != null)
                {
                    cuerpo.position = punto;
                    cuerpo.linearVelocity = dir * 4f;
                }
                p.transform.position = punto;
                Campos.AlturaMaxAire(p) = punto.y;
                yield return null;
            }
            if (p != null && !p.IsDead()) Campos.AlturaMaxAire(p) = p.transform.position.y;
            Desplazamiento.Terminar(turno);
        }
    }
}
