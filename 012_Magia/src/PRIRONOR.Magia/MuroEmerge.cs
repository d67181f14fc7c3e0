/*
 * Makes a newly placed wall piece rise out of the ground. Subir optionally plays sound and dust,
 * then Buscar finds the building piece at that spot, sinks it 2.2 m and attaches the component.
 * Update raises the piece back to its stored position over half a second and then removes the
 * component.
 */
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>Un muro recién colocado sale del suelo en medio segundo, temblando un poco.</summary>
    public class MuroEmerge : MonoBehaviour
    {
        private const float Duracion = 0.5f;
        private const float Hundido = 2.2f;

        private Vector3 _final;
        private float _edad;

        public static void Subir(Vector3 pos, bool sonido)
        {
            if (!MTMagiaPlugin.EfectosPropios.Value) return;

            if (sonido)
            {
                Fx.Visual("sfx_rock_destroyed", pos, 1f);
                Particulas.Tierra(pos, 1.6f, 1.3f);
            }
            Buscar(pos, 0);
        }

        // La pieza puede tardar en aparecer: se reintenta hasta diez veces
        private static void Buscar(Vector3 pos, int intento)
        {
            // Syncs transforms so the overlap query sees colliders that were moved or spawned this
            // frame.
            Physics.SyncTransforms();
            foreach (Collider col in Physics.OverlapSphere(pos + Vector3.up * 1f, 0.6f))
            {
                WearNTear pieza = col.GetComponentInParent<WearNTear>();
                if (pieza == null) continue;
                // Only a piece whose origin lies within about 0.22 m of the requested position
                // counts as a match.
                if ((pieza.transform.position - pos).sqrMagnitude > 0.05f) continue;

                // A piece that is already rising is left alone, so a repeated call does not sink
                // it a second time.
                if (pieza.GetComponent<MuroEmerge>() != null) return;

                MuroEmerge emerge = pieza.gameObject.AddComponent<MuroEmerge>();
                emerge._final = pieza.transform.position;
                pieza.transform.position = emerge._final - Vector3.up * Hundido;
                return;
            }

            if (intento < 10)
            {
                SpellRunner.After(0.1f, () => Buscar(pos, intento + 1));
            }
        }

        private void Update()
        {
            _edad += Time.deltaTime;
            float t = Mathf.Clamp01(_edad / Duracion);
            // Ease-out curve. At t = 0.5, suave = 0.75, so the piece is still 0.55 m below its
            // final position.
            float suave = 1f - (1f - t) * (1f - t);
            transform.position = _final - Vector3.up * Hundido * (1f - suave)
                                 + (t < 1f ? Random.insideUnitSphere * 0.04f : Vector3.zero);
            if (t >= 1f)
            {
                transform.position = _final;
                // Removes only this component and leaves the wall piece in place at its exact
                // position.
                Destroy(this);
            }
        }
    }
}
