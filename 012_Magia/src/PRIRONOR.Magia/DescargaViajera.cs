/*
 * Draws a short-lived jagged bolt whose bright segment travels from one point to another, with a
 * copy of a game effect riding at its front. Crear builds the object and a unit frame (`_lado`,
 * `_arriba`) perpendicular to the travel axis. It attaches the effect with its colliders removed
 * and its lights registered, creates three halo/core line pairs that share one material, and
 * schedules destruction after the duration. Each LateUpdate turns elapsed time into progress,
 * places every branch's head and tail along the path, rerolls the jitter on a timer and fades the
 * widths near the end. OnDestroy releases the material.
 */
using PRIRONOR.Core;
using PRIRONOR.Core.Vfx;
using UnityEngine;

namespace PRIRONOR.Magia
{
    // Descarga viajera: un rayo visible que viaja desde la mano hasta el objetivo, con la chispa del
    // juego recorriendo el trayecto.
    internal sealed class DescargaViajera : MonoBehaviour
    {
        /// <summary>
        /// Branch count; each branch owns one halo renderer and one core renderer at the same
        /// index.
        /// </summary>
        const int Ramas = 3;
        /// <summary>
        /// Points per polyline; the sine push is zero at the first and last point, so each
        /// segment's ends stay on the straight path.
        /// </summary>
        const int Puntos = 9;
        readonly LineRenderer[] _halos = new LineRenderer[Ramas];
        readonly LineRenderer[] _nucleos = new LineRenderer[Ramas];
        readonly Vector3[] _puntos = new Vector3[Puntos];
        /// <summary>
        /// Jitter per branch and point, kept across frames and rerolled only on the `_cambio`
        /// timer, so the flicker has a fixed rate instead of changing every frame.
        /// </summary>
        readonly Vector2[,] _ruido = new Vector2[Ramas, Puntos];

        Material _material;
        Transform _chispaVanilla;
        Vector3 _desde, _hasta, _lado, _arriba;
        /// <summary>
        /// `_cambio` starts at 0, so the first LateUpdate always fills `_ruido` before it is read.
        /// </summary>
        float _nacimiento, _duracion, _largo, _distancia, _cambio;

        internal static void Crear(Vector3 desde, Vector3 hasta, Color color, float duracion)
        {
            // Points closer than 0.1 units create nothing, which also keeps `_distancia` nonzero
            // for the divisions in LateUpdate.
            if ((hasta - desde).sqrMagnitude < 0.01f) return;
            var go = new GameObject("MT_DescargaViajera");
            var rayo = go.AddComponent<DescargaViajera>();
            rayo._desde = desde;
            rayo._hasta = hasta;
            // The 0.08 floor keeps the progress division in LateUpdate away from zero.
            rayo._duracion = Mathf.Max(0.08f, duracion);
            rayo._nacimiento = Time.time;
            rayo._distancia = Vector3.Distance(desde, hasta);
            // Segment length is 12% of the distance within 0.5–4: 20 units gives 2.4, 2 units
            // gives 0.5, 50 units gives 4.
            rayo._largo = Mathf.Clamp(rayo._distancia * 0.12f, 0.5f, 4f);
            var eje = (hasta - desde).normalized;
            rayo._lado = Vector3.Cross(eje, Vector3.up);
            // A near-vertical axis makes the cross with up degenerate, so right is used instead;
            // `_arriba` then completes a perpendicular unit frame.
            if (rayo._lado.sqrMagnitude < 0.01f) rayo._lado = Vector3.Cross(eje, Vector3.right);
            rayo._lado.Normalize();
            rayo._arriba = Vector3.Cross(rayo._lado, eje);

            // La chispa del juego recorre el rayo de la mano al enemigo; sin colisiones y con sus luces registradas.
            var chispa = Fx.LocalCopy(Fx.Prefab("fx_chainlightning_hit"), desde, Quaternion.identity, go.transform);
            if (chispa != null)
            {
                rayo._chispaVanilla = chispa.transform;
                foreach (var c in chispa.GetComponentsInChildren<Collider>(true)) Destroy(c);
                foreach (var l in chispa.GetComponentsInChildren<Light>(true)) LucesMagicas.Registrar(l);
            }

            // The material must exist before Linea runs, because each renderer takes it as its
            // shared material.
            rayo._material = Vfx.NewMaterial(Vfx.Tex("heal_streak"), Color.white);
            for (var r = 0; r < Ramas; r++)
            {
                rayo._halos[r] = rayo.Linea("Halo", color, 0.1f);
                rayo._nucleos[r] = rayo.Linea("Nucleo", Color.Lerp(color, Color.white, 0.8f), 0.028f);
            }
            // Positions the lines once right away, so the bolt is placed before its first rendered
            // frame.
            rayo.LateUpdate();
            // Destroying the root also removes the child renderers and the effect copy, and it
            // triggers OnDestroy.
            Destroy(go, rayo._duracion);
        }

        LineRenderer Linea(string nombre, Color color, float ancho)
        {
            var go = new GameObject(nombre);
            go.transform.SetParent(transform, false);
            var l = go.AddComponent<LineRenderer>();
            l.sharedMaterial = _material;
            l.useWorldSpace = true;
            l.positionCount = Puntos;
            l.startColor = l.endColor = color;
            l.startWidth = ancho;
            // Each line tapers to 35% of its starting width toward the target end.
            l.endWidth = ancho * 0.35f;
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
            return l;
        }

        void LateUpdate()
        {
            var p = Mathf.Clamp01((Time.time - _nacimiento) / _duracion);
            // Travel finishes at 82% of the duration; with 0.5 s the head reaches the target at
            // 0.41 s, and the remaining time is spent fading.
            var tirón = Mathf.Clamp01(p / 0.82f);
            if (_chispaVanilla != null) _chispaVanilla.position = Vector3.Lerp(_desde, _hasta, tirón);
            if (Time.time >= _cambio)
            {
                _cambio = Time.time + 0.035f;
                for (var i = 0; i < Ramas; i++)
                    for (var j = 0; j < Puntos; j++)
                        _ruido[i, j] = Random.insideUnitCircle;
            }
            for (var rama = 0; rama < Ramas; rama++)
            {
                // Each extra branch trails the previous one by 1.5% of the path.
                var cabeza = Mathf.Clamp01(tirón - rama * 0.015f);
                // Tail is the head minus the length as a fraction of the distance (2.4 / 20 =
                // 0.12), floored at 0 so early frames start at the origin.
                var cola = Mathf.Max(0f, cabeza - _largo / _distancia);
                for (var i = 0; i < Puntos; i++)
                {
                    var n = i / (float)(Puntos - 1);
                    // Sine envelope peaks mid-segment; the peak amplitude is 0.15, 0.24 and 0.33
                    // for branches 0, 1 and 2.
                    var empuje = Mathf.Sin(n * Mathf.PI) * (0.15f + rama * 0.09f);
                    var ruido = _ruido[rama, i];
                    // Each point sits between the tail and the head, offset in the perpendicular
                    // plane by jitter of at most unit length scaled by the envelope.
                    _puntos[i] = Vector3.Lerp(_desde, _hasta, Mathf.Lerp(cola, cabeza, n)) + (_lado * ruido.x + _arriba * ruido.y) * empuje;
                }
                _halos[rama].SetPositions(_puntos);
                _nucleos[rama].SetPositions(_puntos);
                // Width stays at 1 until p = 0.82, then falls linearly to 0 (p = 0.91 gives 0.5);
                // the trailing branches use 70% of that.
                var ancho = (1f - Mathf.InverseLerp(0.82f, 1f, p)) * (rama == 0 ? 1f : 0.7f);
                _halos[rama].widthMultiplier = ancho;
                _nucleos[rama].widthMultiplier = ancho;
            }
        }

        void OnDestroy() { if (_material != null) Destroy(_material); }
    }
}
