/*
 * Spawns fire visual effects. Most methods fill a Particulas.Config with a fire palette and pass
 * it to Particulas.Spawn, scaling speeds and sizes from their radius, force or height arguments.
 * Onda and Destello instead create a GameObject with a self-animating component, the OndaFuego
 * ring or the Apagar fading light, and each of these destroys itself shortly after its duration.
 * Columna layers Llamas over its own particles, and of these methods only Onda checks the
 * EfectosPropios setting.
 */
using PRIRONOR.Core;
using PRIRONOR.Core.Vfx;
using UnityEngine;

namespace PRIRONOR.Magia;

/// Efectos del elemento Fuego: llamaradas, brasas, calor.
public static class FuegoVfx
{
    private static readonly Color Amarillo = new Color(1f, 0.85f, 0.35f);
    private static readonly Color Naranja = new Color(1f, 0.45f, 0.08f);
    private static readonly Color Rojo = new Color(0.85f, 0.12f, 0.03f);

    /// <summary>
    /// Continuous emission: porSegundo particles per second for segundos seconds, with particle
    /// size scaled by tam.
    /// </summary>
    public static void Llamas(Vector3 pos, float radio, float segundos, float porSegundo, float tam = 1f)
    {
        Particulas.Spawn(pos, new Particulas.Config
        {
            ColorA = new Color(Amarillo.r, Amarillo.g, Amarillo.b, 0.9f),
            ColorB = new Color(Naranja.r, Naranja.g, Naranja.b, 0.85f),
            LifeMin = 0.5f, LifeMax = 1f,
            SpeedMin = 0.5f, SpeedMax = 1.6f,
            SizeMin = 0.35f * tam, SizeMax = 0.8f * tam,
            Gravity = -0.35f, Radius = radio, Hemisphere = true,
            Rate = porSegundo, Duration = segundos,
            FadeIn = 0.1f, Grow = 0.25f, Max = 3000
        });
    }

    /// <summary>
    /// A single burst of cantidad embers; fuerza scales the 3–9 speed range, so fuerza 2 gives
    /// 6–18.
    /// </summary>
    public static void Brasas(Vector3 pos, float radio, int cantidad, float fuerza = 1f)
    {
        Particulas.Spawn(pos, new Particulas.Config
        {
            ColorA = new Color(1f, 0.9f, 0.5f, 1f),
            ColorB = new Color(1f, 0.4f, 0.05f, 1f),
            LifeMin = 0.6f, LifeMax = 1.4f,
            SpeedMin = 3f * fuerza, SpeedMax = 9f * fuerza,
            SizeMin = 0.04f, SizeMax = 0.12f,
            Gravity = 0.8f, Radius = radio, Hemisphere = true,
            Burst = cantidad,
            FadeIn = 0.02f, Grow = 0.4f, Max = 3000
        });
    }

    /// <summary>
    /// Burst plus an optional steady rate; with the default porSegundo of 0 only the burst is
    /// emitted. Puff size follows the radius: radio 2 gives 1.6–3.2.
    /// </summary>
    public static void Humo(Vector3 pos, float radio, int cantidad, float segundos = 0.1f, float porSegundo = 0f)
    {
        Particulas.Spawn(pos, new Particulas.Config
        {
            ColorA = new Color(0.18f, 0.15f, 0.13f, 0.55f),
            ColorB = new Color(0.32f, 0.28f, 0.25f, 0.4f),
            LifeMin = 2f, LifeMax = 3.5f,
            SpeedMin = 0.8f, SpeedMax = 2.2f,
            SizeMin = 0.8f * radio, SizeMax = 1.6f * radio,
            Gravity = -0.08f, Radius = radio, Hemisphere = true,
            Burst = cantidad, Rate = porSegundo, Duration = segundos,
            Additive = false,
            FadeIn = 0.15f, Grow = 2.5f, Max = 1500
        });
    }

    /// <summary>
    /// Every value scales with radio: radio 4 gives speeds 6–12, sizes 1.4–2.8 and a spawn radius
    /// of 0.8.
    /// </summary>
    public static void Estallido(Vector3 pos, float radio, int cantidad)
    {
        Particulas.Spawn(pos, new Particulas.Config
        {
            ColorA = new Color(1f, 0.95f, 0.7f, 1f),
            ColorB = new Color(1f, 0.5f, 0.1f, 0.9f),
            LifeMin = 0.35f, LifeMax = 0.7f,
            SpeedMin = radio * 1.5f, SpeedMax = radio * 3f,
            SizeMin = radio * 0.35f, SizeMax = radio * 0.7f,
            Gravity = -0.2f, Radius = radio * 0.2f,
            Burst = cantidad,
            FadeIn = 0.02f, Grow = 1.8f, Max = 3000
        });
    }

    public static void Columna(Vector3 pos, float radio, float alto, float segundos)
    {
        const float vida = 0.9f;
        // Top speed is chosen so a particle covers about alto in its 0.9 s reference life: alto 9
        // gives speeds 7–10 and lifetimes of 0.7–1 s.
        float vel = alto / vida;
        Particulas.Spawn(pos, new Particulas.Config
        {
            ColorA = new Color(1f, 0.9f, 0.55f, 1f),
            ColorB = new Color(1f, 0.35f, 0.05f, 0.9f),
            LifeMin = 0.7f, LifeMax = 1f,
            SpeedMin = vel * 0.7f, SpeedMax = vel,
            SizeMin = radio * 0.6f, SizeMax = radio * 1.1f,
            Gravity = 0f, Radius = radio * 0.5f, Hemisphere = true,
            Rate = 260f, Duration = segundos,
            FadeIn = 0.05f, Grow = 0.3f, Max = 3000
        });
        // Adds flames at the base, 1.3 times wider and larger, at 120 per second for the same
        // duration.
        Llamas(pos, radio * 1.3f, segundos, 120f, 1.3f);
    }

    public static void Onda(Vector3 pos, float radio, float segundos = 0.45f, Color? inicio = null, Color? fin = null)
    {
        if (!MTMagiaPlugin.EfectosPropios.Value)
            return;
        var go = new GameObject("MT_OndaFuego");
        go.transform.position = pos + Vector3.up * 0.15f;
        var o = go.AddComponent<OndaFuego>();
        o.Radio = radio;
        o.Duracion = segundos;
        if (inicio.HasValue) o.ColorInicio = inicio.Value;
        if (fin.HasValue) o.ColorFin = fin.Value;
    }

    /// Carga de Sol Negro: vórtice tenebroso + latido rojizo.
    public static void SolNegroCarga(Vector3 pos, float segundos)
    {
        Particulas.Spawn(pos, new Particulas.Config
        {
            ColorA = new Color(0.05f, 0f, 0.08f, 0.95f),
            ColorB = new Color(0.25f, 0.05f, 0.1f, 0.85f),
            LifeMin = 0.5f, LifeMax = 0.8f,
            SpeedMin = -12f, SpeedMax = -7f,
            SizeMin = 0.4f, SizeMax = 0.9f,
            Radius = 7f,
            Rate = 220f, Duration = segundos,
            Additive = false,
            FadeIn = 0.2f, Grow = 0.2f, Max = 2000
        });
        Particulas.Spawn(pos, new Particulas.Config
        {
            ColorA = new Color(0f, 0f, 0f, 1f),
            ColorB = new Color(0.15f, 0.02f, 0.05f, 1f),
            LifeMin = 0.3f, LifeMax = 0.5f,
            SpeedMin = 0f, SpeedMax = 0.2f,
            SizeMin = 2.5f, SizeMax = 3.5f,
            Radius = 0.3f,
            Rate = 60f, Duration = segundos,
            Additive = false,
            FadeIn = 0.3f, Grow = 1.2f, Max = 200
        });
        Particulas.Spawn(pos, new Particulas.Config
        {
            ColorA = new Color(1f, 0.4f, 0.05f, 0.9f),
            ColorB = new Color(0.8f, 0.1f, 0.02f, 0.8f),
            LifeMin = 0.3f, LifeMax = 0.6f,
            SpeedMin = 0.2f, SpeedMax = 0.6f,
            SizeMin = 0.3f, SizeMax = 0.6f,
            Radius = 2.2f,
            Rate = 150f, Duration = segundos,
            FadeIn = 0.1f, Grow = 0.5f, Max = 1000
        });
    }

    public static void Destello(Vector3 pos, float alcance, float intensidad, float segundos, Color? color = null)
    {
        var go = new GameObject("MT_DestelloFuego");
        go.transform.position = pos + Vector3.up * 1f;
        var l = LucesMagicas.Registrar(go.AddComponent<Light>());
        l.color = color ?? new Color(1f, 0.55f, 0.2f);
        l.range = alcance;
        l.intensity = intensidad;
        // Apagar takes the light's intensity as its base, fades it out and then destroys this
        // object.
        go.AddComponent<Apagar>().Segundos = segundos;
    }

    /// Anillo que se expande.
    public class OndaFuego : MonoBehaviour
    {
        public float Radio = 4f;
        public float Duracion = 0.45f;
        public Color ColorInicio = Amarillo;
        public Color ColorFin = Rojo;
        private LineRenderer? _lr, _lr2;
        private float _t;
        private Material _mat = null!;

        private void Start()
        {
            // Each ring builds its own material, because its colour changes every frame; OnDestroy
            // releases it.
            _mat = Vfx.NewMaterial(Texture2D.whiteTexture, Naranja);
            _lr = Anillo(0.35f);
            _lr2 = Anillo(0.12f);
            // Destroyed 0.1 s after Duracion, by which time the ring has reached full radius and
            // zero alpha.
            Destroy(gameObject, Duracion + 0.1f);
        }

        private LineRenderer Anillo(float ancho)
        {
            const int N = 64;
            var child = new GameObject("Anillo");
            child.transform.SetParent(transform, false);
            var lr = child.AddComponent<LineRenderer>();
            lr.sharedMaterial = _mat;
            lr.useWorldSpace = false;
            lr.loop = true;
            lr.positionCount = N;
            lr.widthMultiplier = ancho;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return lr;
        }

        private void Update()
        {
            const int N = 64;
            _t += Time.deltaTime;
            float p = Mathf.Clamp01(_t / Duracion);
            // Ease-out growth r = Radio·(1 − (1 − p)²): fast at first, then slowing; at p = 0.5
            // the ring is already at 0.75·Radio.
            float r = Radio * (1f - (1f - p) * (1f - p));
            for (int i = 0; i < N; i++)
            {
                float a = i / (float)N * Mathf.PI * 2f;
                Vector3 pt = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                _lr!.SetPosition(i, pt * r);
                // The inner ring follows at 93% of the radius, giving a doubled edge.
                _lr2!.SetPosition(i, pt * r * 0.93f);
            }
            Color c = Color.Lerp(ColorInicio, ColorFin, p);
            // Alpha falls linearly from 1 to 0 over the duration, while the hue moves from
            // ColorInicio to ColorFin.
            c.a = 1f - p;
            _mat.color = c;
            // Legacy particle shaders tint with _TintColor, so it is set too, at half strength,
            // when the material has it.
            if (_mat.HasProperty("_TintColor"))
                _mat.SetColor("_TintColor", c * 0.5f);
            // Only the outer ring's width changes, from 0.5 to 0.1, and it is widened for radii
            // above 6: Radio 12 doubles it.
            _lr!.widthMultiplier = Mathf.Lerp(0.5f, 0.1f, p) * Mathf.Max(1f, Radio / 6f);
        }

        private void OnDestroy()
        {
            if (_mat != null)
                Destroy(_mat);
        }
    }

    /// <summary>
    /// Fades a Light to zero over Segundos with a slight flicker, then destroys its GameObject.
    /// </summary>
    public class Apagar : MonoBehaviour
    {
        public float Segundos = 0.5f;
        private Light? _l;
        private float _i0;
        private float _t;

        private void Start()
        {
            _l = GetComponent<Light>();
            // The starting intensity is read in Start, so a value set right after AddComponent, as
            // Destello does, becomes the base.
            _i0 = _l.intensity;
            Destroy(gameObject, Segundos + 0.05f);
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // Linear fade to zero over Segundos, multiplied by a flicker between 0.7 and 1.0 of
            // that value, from a sine at 40 radians per second.
            _l!.intensity = _i0 * Mathf.Clamp01(1f - _t / Segundos) * (0.85f + 0.15f * Mathf.Sin(Time.time * 40f));
        }
    }
}
