/*
 * Draws a temporary summoning circle and an arrival burst. Circulo spawns an object carrying this
 * component with a radius, lifetime and colour. Start then builds unit-size line renderers under
 * two child pivots. Update scales the circle by the radius, spins the pivots in opposite
 * directions and fades one shared material. The object destroys itself shortly after its lifetime
 * ends and frees the material. Aparicion is separate: it plays a flash and two particle bursts and
 * uses no component.
 */
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>Summoning circle on the ground: sacred geometry that opens, spins and fades (pure code).</summary>
    public class InvocacionVfx : MonoBehaviour
    {
        /// <summary>
        /// Preset violet that callers can pass as the colour.
        /// </summary>
        public static readonly Color Arcano = new Color(0.6f, 0.45f, 1f);

        private float _radio, _vida, _t;
        private Color _color;
        private Material _mat;
        private Transform _giro, _contra;

        /// <summary>Creates the circle: two rings with ticks spinning one way, star and inner ring the other.</summary>
        public static void Circulo(Vector3 pos, float radio, Color color, float segundos = 2.2f)
        {
            // When the setting is off, nothing is created.
            if (!MTMagiaPlugin.EfectosPropios.Value) return;
            var v = new GameObject("MT_CirculoInvocacion");
            // Lifts the circle 0.08 m so the lines sit just above the given point.
            v.transform.position = pos + Vector3.up * 0.08f;
            var c = v.AddComponent<InvocacionVfx>();
            // Start runs after this method returns, so these fields are already set when it builds
            // the geometry.
            c._radio = radio; c._vida = segundos; c._color = color;
        }

        /// <summary>Arrival of the creature: flash, rising sparks and smoke (generic effect for different summonings).</summary>
        public static void Aparicion(Vector3 pos, float alto, Color color)
        {
            FuegoVfx.Destello(pos, 12f, 4f, 0.6f, color);
            // Rising sparks whose speed scales with alto; alto 2 gives speeds from 2.4 to 4.8.
            Particulas.Spawn(pos, new Particulas.Config
            {
                ColorA = new Color(color.r, color.g, color.b, 1f), ColorB = Color.Lerp(color, Color.white, 0.5f),
                LifeMin = 0.6f, LifeMax = 1.2f, SpeedMin = alto * 1.2f, SpeedMax = alto * 2.4f,
                SizeMin = 0.08f, SizeMax = 0.2f, Gravity = -0.2f, Radius = 0.8f, Hemisphere = true,
                Burst = 90, FadeIn = 0.05f, Grow = 0.3f,
            });
            // Larger, slower smoke puffs that grow over their life. They are drawn with Additive
            // off.
            Particulas.Spawn(pos, new Particulas.Config
            {
                ColorA = new Color(0.35f, 0.30f, 0.40f, 0.5f), ColorB = new Color(0.5f, 0.45f, 0.55f, 0.35f),
                LifeMin = 1.2f, LifeMax = 2f, SpeedMin = 0.5f, SpeedMax = 1.6f, SizeMin = 0.8f, SizeMax = 1.6f,
                Radius = 1f, Hemisphere = true, Burst = 18, Additive = false, FadeIn = 0.1f, Grow = 2.2f,
            });
        }

        private void Start()
        {
            // All lines share this one material, so a single colour change in Update recolours the
            // whole circle.
            _mat = Vfx.NewMaterial(Texture2D.whiteTexture, _color);
            _giro = new GameObject("Giro").transform; _giro.SetParent(transform, false);
            _contra = new GameObject("Contra").transform; _contra.SetParent(transform, false);
            // Geometry is in units of the radius. The outer rings at 1 and 0.9 sit on _giro, and
            // the star at 0.85 and the ring at 0.45 sit on _contra.
            Circunferencia(_giro, 1f, 0.06f);
            Circunferencia(_giro, 0.9f, 0.03f);
            Estrella(_contra, 0.85f, 0.035f);
            Circunferencia(_contra, 0.45f, 0.03f);
            // Twelve ticks 30° apart, running from 0.91 to 0.99 of the radius, which turn with the
            // outer rings.
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI / 6f;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Linea(_giro, new[] { dir * 0.91f, dir * 0.99f }, 0.05f, false);
            }
            // Lives 0.1 s past its lifetime, after the fade has already reached zero.
            Destroy(gameObject, _vida + 0.1f);
        }

        private void Circunferencia(Transform padre, float r, float ancho)
        {
            // 64 points drawn as a closed loop approximate the circle.
            var pts = new Vector3[64];
            for (int i = 0; i < 64; i++)
            {
                float a = i / 64f * Mathf.PI * 2f;
                pts[i] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
            }
            Linea(padre, pts, ancho, true);
        }

        /// <summary>Two superimposed triangles: David's star (symmetrical, counter-rotating).</summary>
        private void Estrella(Transform padre, float r, float ancho)
        {
            for (int t = 0; t < 2; t++)
            {
                var pts = new Vector3[3];
                for (int i = 0; i < 3; i++)
                {
                    // Each triangle's vertices are 120° apart starting at 90°. The second triangle
                    // is offset by 60°, which gives a six-pointed star.
                    float a = Mathf.PI / 2f + t * Mathf.PI / 3f + i * Mathf.PI * 2f / 3f;
                    pts[i] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                }
                Linea(padre, pts, ancho, true);
            }
        }

        private void Linea(Transform padre, Vector3[] pts, float ancho, bool cerrada)
        {
            var go = new GameObject("Trazo");
            go.transform.SetParent(padre, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = _mat;
            lr.useWorldSpace = false;
            lr.loop = cerrada;
            lr.positionCount = pts.Length;
            lr.SetPositions(pts);
            // Widths are given as fractions of the radius; ancho 0.06 with radius 3 gives 0.18.
            lr.widthMultiplier = ancho * _radio;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
        }

        private void Update()
        {
            _t += Time.deltaTime;
            float aparecer = Mathf.Clamp01(_t / 0.3f);
            // The fade covers the last 35% of the lifetime; with the default 2.2 s it starts at
            // 1.43 s.
            float desvanecer = Mathf.Clamp01((_vida - _t) / (_vida * 0.35f));
            // Grows over 0.3 s with an ease-out: at 0.15 s, aparecer is 0.5 and the scale is 0.75
            // of the radius.
            transform.localScale = Vector3.one * _radio * (1f - (1f - aparecer) * (1f - aparecer));
            // The outer group turns at 60° per second and the inner group at -90° per second.
            _giro.localRotation = Quaternion.Euler(0f, _t * 60f, 0f);
            _contra.localRotation = Quaternion.Euler(0f, -_t * 90f, 0f);
            // Alpha pulses between 0.8 and 1.0 of the fade value at about 1.27 Hz (8 rad/s).
            var c = _color; c.a = desvanecer * (0.8f + 0.2f * Mathf.Sin(_t * 8f));
            _mat.color = c;
            // Shaders that have a _TintColor property also get a dimmer tint.
            if (_mat.HasProperty("_TintColor")) _mat.SetColor("_TintColor", c * 0.6f);
        }

        private void OnDestroy()
        {
            // The material created in Start belongs to this object and is freed here.
            if (_mat != null) Destroy(_mat);
        }
    }
}
