/*
 * Draws short-lived air strokes from the player's feet using a fixed pool of LineRenderers while
 * levitation is active. Attach parents one component under the player, replacing any earlier one
 * found by name. Each Update estimates velocity from the change in position, launches a stroke
 * from alternating feet at random intervals, and advances every live stroke. A stroke's whole path
 * is computed at launch. Animar then reveals a sliding window of it, sinks it by a growing drop
 * and fades its color, returning it to the pool when its age reaches Vida. The component destroys
 * itself once the player is gone or dead, or levitation ends.
 */
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>
    /// Remolinos de aire a los pies al levitar. Cada trazo sale del pie, alineado contra la
    /// velocidad, cae con gravedad y se funde al final.
    /// </summary>
    public class LevitarRemolinos : MonoBehaviour
    {
        /// <summary>
        /// Pool size: at most 18 strokes live at once, and a launch is dropped when all are busy.
        /// </summary>
        private const int Max = 18;
        private const int Puntos = 40;
        /// <summary>
        /// Viaje is the age at which the head reaches the path's end, Cola is how far the tail's
        /// age lags the head, and Vida is the lifetime.
        /// </summary>
        private const float Viaje = 0.42f, Cola = 0.5f, Vida = 0.85f;
        // Aire casi blanco.
        private static readonly Color Aire = new Color(0.9f, 0.97f, 1f, 1f);

        private Player _player;
        private Transform _leftFoot, _rightFoot;
        private Material _mat;
        private readonly Trazo[] _trazos = new Trazo[Max];
        private float _proximo;
        private bool _izquierda;
        private Vector3 _lastPos, _vel;
        private bool _hasLast;
        private float _speedMult = 1f;

        private class Trazo
        {
            public LineRenderer Lr;
            public readonly Vector3[] Camino = new Vector3[Puntos];
            /// <summary>
            /// A negative age marks a stroke as free.
            /// </summary>
            public float Edad = -1f;
            public Color Color;
        }

        public static void Attach(Player p)
        {
            if (p == null || !MTMagiaPlugin.EfectosPropios.Value) return;
            // Detaching first leaves a single instance after repeated Attach calls; it is found by
            // this object name.
            Detach(p);
            var go = new GameObject("MT_LevitarRemolinos");
            go.transform.SetParent(p.transform, false);
            go.AddComponent<LevitarRemolinos>().Init(p);
        }

        public static void Detach(Player p)
        {
            if (p == null) return;
            var t = p.transform.Find("MT_LevitarRemolinos");
            if (t != null) Object.Destroy(t.gameObject);
        }

        private void Init(Player p)
        {
            _player = p;
            var anim = p.GetComponentInChildren<Animator>();
            // Foot bones exist only on a humanoid; otherwise Pie falls back to fixed offsets.
            if (anim != null && anim.isHuman)
            {
                _leftFoot = anim.GetBoneTransform(HumanBodyBones.LeftFoot);
                _rightFoot = anim.GetBoneTransform(HumanBodyBones.RightFoot);
            }
            // One material is shared by every stroke and destroyed in OnDestroy.
            _mat = Vfx.NewMaterial(Texture2D.whiteTexture, Color.white);
            // Width is thin at both ends and widest at 55% of the line.
            var curva = new AnimationCurve(new Keyframe(0f, 0.004f), new Keyframe(0.55f, 0.035f), new Keyframe(1f, 0.012f));
            for (int i = 0; i < Max; i++)
            {
                var go = new GameObject("Trazo");
                go.transform.SetParent(transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = _mat;
                lr.useWorldSpace = true;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.numCapVertices = 2;
                lr.widthCurve = curva;
                // Zero positions hide an idle stroke.
                lr.positionCount = 0;
                _trazos[i] = new Trazo { Lr = lr };
            }
        }

        private void Update()
        {
            if (_player == null || !Levitacion.Active || _player.IsDead()) { Object.Destroy(gameObject); return; }
            float dt = Time.deltaTime;
            bool corre = ZInput.GetButton("Run");
            // Eases toward 2 while Run is held, at 4 per second, so going from 1 to 2 takes 0.25
            // s; it speeds both emission and aging.
            _speedMult = Mathf.MoveTowards(_speedMult, corre ? 2f : 1f, dt * 4f);
            Vector3 pos = _player.transform.position;
            // The first frame, or a zero dt, gives zero velocity instead of a jump or a division
            // by zero.
            Vector3 v = _hasLast && dt > 0f ? (pos - _lastPos) / dt : Vector3.zero;
            _lastPos = pos;
            _hasLast = true;
            _vel = Vector3.Lerp(_vel, v, Mathf.Clamp01(dt * 10f));
            float speed = _vel.magnitude;
            // Below 0.6 m/s strokes go straight down. Otherwise they point opposite to motion with
            // a downward tilt that shrinks with speed: at 2 m/s, 1.2/2.1 ≈ 0.57 is clamped to
            // 0.45; at 10 m/s the tilt is about 0.12.
            Vector3 dir = speed < 0.6f ? Vector3.down : (-_vel / speed + Vector3.down * Mathf.Clamp(1.2f / (speed + 0.1f), 0.05f, 0.45f)).normalized;
            _proximo -= dt * _speedMult;
            if (_proximo <= 0f)
            {
                // Intervals of 0.07–0.12 s give roughly 8 to 14 strokes per second, about twice
                // that while running.
                _proximo = Random.Range(0.07f, 0.12f);
                _izquierda = !_izquierda;
                Lanzar(_izquierda, dir, speed);
            }
            for (int i = 0; i < Max; i++) Animar(_trazos[i], dt);
        }

        private Vector3 Pie(bool izquierda)
        {
            var t = izquierda ? _leftFoot : _rightFoot;
            // Without bones, each foot is 0.2 m to the side and 0.1 m up from the player's origin.
            return t != null ? t.position : _player.transform.position + _player.transform.right * (izquierda ? -0.2f : 0.2f) + Vector3.up * 0.1f;
        }

        private void Lanzar(bool izquierda, Vector3 dir, float speed)
        {
            Trazo tr = null;
            // Takes the first free stroke in the pool.
            for (int i = 0; i < Max; i++) if (tr == null && _trazos[i].Edad < 0f) tr = _trazos[i];
            if (tr == null) return;
            // When dir is nearly vertical, crossing it with up would degenerate, so the player's
            // forward is used instead.
            Vector3 perp = Vector3.Cross(dir, Mathf.Abs(dir.y) > 0.9f ? _player.transform.forward : Vector3.up).normalized;
            if (izquierda) perp = -perp;
            // The left foot mirrors the side vector, and each stroke twists it randomly by up to
            // ±35° around dir.
            perp = Quaternion.AngleAxis(Random.Range(-35f, 35f), dir) * perp;
            Vector3 ini = Pie(izquierda);
            // Length grows 4% per m/s up to 12 m/s, so the factor tops out at 1.48.
            float d = Random.Range(0.55f, 0.9f) * (1f + Mathf.Min(speed, 12f) * 0.04f);
            float ampl = Random.Range(0.1f, 0.18f);
            float side = Random.value < 0.5f ? 1f : -1f;
            if (Random.value < 0.45f)
            {
                // Lazo: avance a lo largo de dir con una onda que crece hacia el final.
                float bandFactor = Random.Range(2f, 3.2f);
                float altFactor = ampl * Vida;
                for (int k = 0; k < Puntos; k++)
                {
                    float p = k / (Puntos - 1f);
                    float a = p * Mathf.PI * 2f * bandFactor;
                    // Amplitude grows from half to full along the loop, which winds 2 to 3.2
                    // times.
                    float amp = altFactor * (0.5f + 0.5f * p);
                    tr.Camino[k] = ini + dir * (d * 1.1f * p + Mathf.Sin(a) * amp) + perp * ((1f - Mathf.Cos(a)) * amp * side);
                }
            }
            else
            {
                // Ida casi recta y cola que remata en espiral.
                const int idaPuntos = 20;
                var fin = ini;
                for (int k = 0; k < idaPuntos; k++)
                {
                    float p = k / (idaPuntos - 1f);
                    fin = ini + dir * (d * p) + perp * (Mathf.Sin(p * Mathf.PI) * 0.06f * side);
                    tr.Camino[k] = fin;
                }
                var centroCola = fin + perp * (ampl * side);
                for (int k = idaPuntos; k < Puntos; k++)
                {
                    // p runs from 1/20 to 1, so the tail sweeps 1.7π radians while shrinking to
                    // 60% of its radius.
                    float p = (k - idaPuntos + 1) / (float)(Puntos - idaPuntos);
                    float ang = p * Mathf.PI * 1.7f;
                    float amp = ampl * (1f - 0.4f * p);
                    tr.Camino[k] = centroCola - perp * (Mathf.Cos(ang) * amp * side) + dir * (Mathf.Sin(ang) * amp);
                }
            }
            tr.Color = Aire;
            tr.Edad = 0f;
        }

        private void Animar(Trazo tr, float dt)
        {
            if (tr.Edad < 0f) return;
            tr.Edad += dt * _speedMult;
            if (tr.Edad >= Vida) { tr.Edad = -1f; tr.Lr.positionCount = 0; return; }
            // Head and tail are indices into Camino. At age 0.21 the head is ceil(19.5) = 20 and
            // the tail stays at 0 until age 0.5. At age 0.7 the head is clamped to 39 and the tail
            // is floor(18.57) = 18, giving 22 points.
            int head = Mathf.Clamp(Mathf.CeilToInt(tr.Edad / Viaje * (Puntos - 1)), 0, Puntos - 1);
            int tail = Mathf.Clamp(Mathf.FloorToInt((tr.Edad - Cola) / Viaje * (Puntos - 1)), 0, head);
            int n = head - tail + 1;
            // A window of fewer than two points cannot draw a line, so the stroke is hidden.
            if (n < 2) { tr.Lr.positionCount = 0; return; }
            // Quadratic sink: at the end of life, 0.35 × 0.85² ≈ 0.25 m.
            float drop = 0.35f * tr.Edad * tr.Edad;
            tr.Lr.positionCount = n;
            for (int j = 0; j < n; j++)
            {
                var pt = tr.Camino[tail + j];
                pt.y -= drop;
                tr.Lr.SetPosition(j, pt);
            }
            // Full strength until the age reaches Viaje, then linear to zero at Vida; at age 0.635
            // the fade is 0.5.
            float fade = Mathf.Clamp01((Vida - tr.Edad) / (Vida - Viaje));
            float glow = 0.8f * fade;
            // RGB is scaled by the same glow as alpha, so the stroke darkens as it fades.
            Color col = new Color(tr.Color.r * glow, tr.Color.g * glow, tr.Color.b * glow, glow);
            tr.Lr.startColor = col;
            tr.Lr.endColor = col;
        }

        private void OnDestroy()
        {
            // The material was created by this component, so it is released here.
            if (_mat != null) Object.Destroy(_mat);
        }
    }
}
