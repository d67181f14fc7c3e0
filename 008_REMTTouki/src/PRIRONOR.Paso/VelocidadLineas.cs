/*
 * Draws short-lived streaks around the local player while running with the tōki mantle and in a
 * burst right after each Dash. A fixed pool of 28 LineRenderers is built lazily on the first
 * active frame. Update estimates horizontal speed from position changes, spawns streaks into free
 * slots and ages every slot; Animar grows, slides and fades each streak over 0.28 s. An Edad of −1
 * marks a free slot, and Lanzar, Animar and Apagar all rely on it.
 */
using UnityEngine;
using PRIRONOR.Core.Touki;

namespace PRIRONOR.Paso
{
    /// <summary>
    /// El corrientazo de aire: líneas de velocidad en el avatar. Se enciende al
    /// correr con el manto del tōki y en las ráfagas del Paso.
    /// </summary>
    public class VelocidadLineas : MonoBehaviour
    {
        private const int Max = 28;
        private const float Vida = 0.28f;

        // Cian durante el Paso y blanco al correr.
        private static readonly Color Blanco = new Color(1f, 0.97f, 0.92f, 1f);
        private static readonly Color Cian = new Color(0.25f, 0.75f, 1f, 1f);

        private class Trazo
        {
            public LineRenderer Lr;
            public Vector3 Inicio, Dir;
            public float Largo, Ancho;
            public Color Color;
            public float Edad = -1f;   // -1 = inactivo
        }

        private readonly Trazo[] _trazos = new Trazo[Max];
        private Material _mat;
        private float _proximo;
        private float _ultimoPaso = -1f;
        private float _rafagaHasta;
        private Vector3 _lastPos, _vel;
        private bool _hasLast;

        private void Crear()
        {
            // One material is shared by all streaks.
            _mat = new Material(Shader.Find("Sprites/Default"));
            // Tapers from 0.022 to 0.002 along each line; Lanzar scales it by a random 0.6–1.2.
            var ancho = new AnimationCurve(new Keyframe(0f, 0.022f), new Keyframe(1f, 0.002f));
            for (int i = 0; i < Max; i++)
            {
                var go = new GameObject("MT_LineaVelocidad");
                // Parented only for lifetime; positions are world-space, so the streaks stay where
                // they were spawned while the player moves on.
                go.transform.SetParent(transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = _mat;
                lr.useWorldSpace = true;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.numCapVertices = 1;
                lr.widthCurve = ancho;
                lr.positionCount = 2;
                lr.enabled = false;
                _trazos[i] = new Trazo { Lr = lr };
            }
        }

        private void Update()
        {
            var p = Player.m_localPlayer;
            // Resetting _hasLast makes the first frame back use zero velocity instead of a jump
            // across the whole gap.
            if (p == null || p.IsDead() || !MTPasoPlugin.LineasVelocidad.Value) { Apagar(); _hasLast = false; return; }
            if (_mat == null) Crear();
            float dt = Time.deltaTime;

            var pos = p.transform.position;
            // Velocidad a partir de la posición, suavizada; los picos demasiado grandes se descartan.
            var raw = _hasLast && dt > 0f ? (pos - _lastPos) / dt : Vector3.zero;
            _lastPos = pos;
            _hasLast = true;
            raw.y = 0f;
            // 2500 is 50², so frame speeds above 50 m/s are dropped; at 60 fps the blend factor is
            // about 0.17.
            if (raw.sqrMagnitude < 2500f) _vel = Vector3.Lerp(_vel, raw, Mathf.Clamp01(dt * 10f));

            // Fires once per Dash: the time must differ from the last one seen and be under 0.1 s
            // old, so a stale Dash time is ignored.
            if (PasoController.LastDashTime != _ultimoPaso && Time.time - PasoController.LastDashTime < 0.1f)
            {
                _ultimoPaso = PasoController.LastDashTime;
                _rafagaHasta = Time.time + 0.35f;
                for (int i = 0; i < 12; i++) Lanzar(p, p.transform.forward, 1.6f, 2.6f);
            }

            // Corriendo con el manto del tōki activo, en el suelo.
            float speed = _vel.magnitude;
            // Needs more than 4 m/s of smoothed ground speed, not just the run input.
            bool corriendo = Manto.Active && p.IsRunning() && speed > 4f && p.IsOnGround();
            bool rafaga = Time.time < _rafagaHasta;
            if (corriendo || rafaga)
            {
                _proximo -= dt;
                if (_proximo <= 0f)
                {
                    // At most one streak per frame, so the 0.015 s burst interval is capped by the
                    // frame rate.
                    _proximo = rafaga ? 0.015f : UnityEngine.Random.Range(0.04f, 0.07f);
                    // Below 0.5 m/s the velocity direction is unreliable, so the facing direction
                    // is used.
                    var dir = speed > 0.5f ? _vel / speed : p.transform.forward;
                    Lanzar(p, dir, rafaga ? 1.2f : 0.6f, rafaga ? 2f : 1.2f);
                }
            }

            for (int i = 0; i < Max; i++) Animar(_trazos[i], dt);
        }

        private void Lanzar(Player p, Vector3 adelante, float largoMin, float largoMax)
        {
            Trazo tr = null;
            // First free slot wins; with all 28 alive, nothing is spawned.
            for (int i = 0; i < Max; i++) if (_trazos[i].Edad < 0f) { tr = _trazos[i]; break; }
            if (tr == null) return;   // los que quedaban seguían vivos: no se pisa ninguno

            // Una línea recta pegada al cuerpo se ve plana y congelada: se desplaza en los tres ejes.
            var derecha = Vector3.Cross(Vector3.up, adelante).normalized;
            float ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float radio = UnityEngine.Random.Range(0.35f, 0.7f);
            // Starts 0.25–1.75 m above the feet, on a flattened ring 0.35–0.7 m around the body,
            // and up to 0.4 m ahead.
            tr.Inicio = p.transform.position + Vector3.up * UnityEngine.Random.Range(0.25f, 1.75f)
                + derecha * Mathf.Cos(ang) * radio + Vector3.up * Mathf.Sin(ang) * radio * 0.25f
                + adelante * UnityEngine.Random.Range(-0.2f, 0.4f);
            // Points opposite the motion so the streak trails behind.
            tr.Dir = -adelante;
            tr.Largo = UnityEngine.Random.Range(largoMin, largoMax);
            tr.Ancho = UnityEngine.Random.Range(0.6f, 1.2f);
            // Colour is fixed at spawn: cyan inside the burst window, white otherwise.
            tr.Color = Time.time < _rafagaHasta ? Cian : Blanco;
            tr.Edad = 0f;
            tr.Lr.widthMultiplier = tr.Ancho;
            tr.Lr.enabled = true;
        }

        /// <summary>
        /// With t = age/0.28, the length reaches full at t = 1/3. The tail slides 0.6 × Largo over
        /// the life. Alpha holds at 0.8 until t = 0.5, then falls linearly; at t = 0.75 it is 0.4.
        /// </summary>
        private static void Animar(Trazo tr, float dt)
        {
            if (tr.Edad < 0f) return;
            tr.Edad += dt;
            float t = tr.Edad / Vida;
            if (t >= 1f) { tr.Edad = -1f; tr.Lr.enabled = false; return; }

            // Crece al salir, se desliza y se va borrando por detrás.
            float largoActual = tr.Largo * Mathf.Min(1f, t * 3f);
            var colaActual = tr.Inicio + tr.Dir * (tr.Largo * 0.6f * t);
            tr.Lr.SetPosition(0, colaActual);
            tr.Lr.SetPosition(1, colaActual + tr.Dir * largoActual);

            float a = Mathf.Clamp01((1f - t) / 0.5f) * 0.8f;
            var c = tr.Color; c.a = a;
            var c2 = c; c2.a = 0f;   // el extremo trasero se desvanece
            tr.Lr.startColor = c;
            tr.Lr.endColor = c2;
        }

        private void Apagar()
        {
            // Before Crear the pool holds nulls, so there is nothing to hide.
            if (_mat == null) return;
            for (int i = 0; i < Max; i++)
                if (_trazos[i].Edad >= 0f) { _trazos[i].Edad = -1f; _trazos[i].Lr.enabled = false; }
        }
    }
}
