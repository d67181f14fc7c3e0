/*
 * Pools ParticleSystem objects for short spell effects. Spawn takes a system from the free stack
 * or builds a new one, configures it from a Config, plays it and records its expiry time in a
 * shared list. A PoolTicker on a persistent root object scans that list every frame and passes
 * expired or deactivated systems to Guardar. Guardar clears each one and parks it inactive under
 * the root, or destroys it once 200 are stored. Tierra and IceCage build their effects from Spawn
 * calls, and IceCage also adds temporary cube crystals.
 */
using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Core.Vfx;
using UnityEngine;

namespace PRIRONOR.Magia
{
    // REDISEÑO PRIRONOR: las particulas se reutilizan (pool). Antes cada efecto creaba un
    // GameObject + un ParticleSystem nuevo que se destruia a los segundos; con mucha magia
    // lanzandose a la vez eso eran decenas de sistemas creandose y tirandose por
    // segundo = tirones. Ahora hay un pool: se guarda, se limpia (Clear hace que las
    // particulas antiguas desaparezcan al instante) y se reusa.
    public static class Particulas
    {
        /// <summary>
        /// Stack order means the system returned most recently is reused first; Tomar drops entries
        /// that Unity reports as destroyed.
        /// </summary>
        private static readonly Stack<ParticleSystem> _libres = new Stack<ParticleSystem>();
        /// <summary>
        /// Built on first use, one per blend mode, and shared by every pooled renderer through
        /// sharedMaterial.
        /// </summary>
        private static Material _matAditivo, _matNormal;

        private static Material Mat(bool aditivo)
        {
            Material m = aditivo ? _matAditivo : _matNormal;
            if (m != null) return m;
            // Sprites/Default is used when the legacy particle shader can't be found.
            Shader s = aditivo ? Shader.Find("Legacy Shaders/Particles/Additive") : Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (s == null) s = Shader.Find("Sprites/Default");
            m = new Material(s) { mainTexture = Texturas.Punto() };
            if (aditivo) _matAditivo = m; else _matNormal = m;
            return m;
        }

        /// <summary>
        /// A pooled system is reused as it stands. A new one enables the color and size over
        /// lifetime modules only once, because Spawn later rewrites just their curves.
        /// </summary>
        private static ParticleSystem Tomar()
        {
            while (_libres.Count > 0)
            {
                ParticleSystem old = _libres.Pop();
                if (old == null) continue;
                Perf.VfxLibres = _libres.Count;
                Perf.VfxReusados++;
                return old;
            }
            GameObject go = new GameObject("MT_Particulas");
            // The object starts inactive, so nothing renders or emits before Spawn configures it.
            go.SetActive(false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            var col = ps.colorOverLifetime; col.enabled = true;
            var sz = ps.sizeOverLifetime; sz.enabled = true;
            Perf.VfxCreados++;
            return ps;
        }

        private static Transform _raiz;
        /// <summary>
        /// Only this root carries PoolTicker, so expiry checks begin with the first Spawn or
        /// Guardar. DontDestroyOnLoad keeps the ticker and the parked systems alive across scene
        /// loads.
        /// </summary>
        private static void AsegurarRaiz()
        {
            if (_raiz != null) return;
            GameObject go = new GameObject("MT_PoolParticulas");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<PoolTicker>();
            _raiz = go.transform;
        }

        internal static void Guardar(ParticleSystem ps)
        {
            // The active counter drops even when ps is null, clamped at zero, matching the entry
            // that the ticker removes.
            Perf.VfxActivos = Mathf.Max(0, Perf.VfxActivos - 1);
            if (ps == null) return;
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Stopping and clearing here removes leftover particles, so a reused system shows
            // nothing of its previous effect.
            ps.Clear(true);
            // Once 200 systems are stored, extra returns are destroyed and not kept.
            if (_libres.Count >= MaxGuardados) { Object.Destroy(ps.gameObject); return; }
            AsegurarRaiz();
            // Reparenting under the root detaches the system from any follow target, so that
            // target's later destruction no longer takes it along.
            ps.transform.SetParent(_raiz, false);
            ps.gameObject.SetActive(false);
            _libres.Push(ps);
            Perf.VfxLibres = _libres.Count;
        }

        private const int MaxGuardados = 200;
        /// <summary>
        /// Hasta is the Time.time value at which the system goes back to the pool.
        /// </summary>
        private struct Expiracion { public ParticleSystem Ps; public float Hasta; }
        private static readonly List<Expiracion> _activas = new List<Expiracion>(128);

        private class PoolTicker : MonoBehaviour
        {
            private void Update()
            {
                float t = Time.time;
                // The loop runs backwards and removes an entry by moving the last one into slot i,
                // which makes each removal O(1). The moved entry has already been checked, so none
                // is skipped, but list order is not kept.
                for (int i = _activas.Count - 1; i >= 0; i--)
                {
                    Expiracion e = _activas[i];
                    bool expirado = t >= e.Hasta;
                    // Orphans are systems destroyed along with a follow parent, or whose hierarchy
                    // was deactivated elsewhere.
                    bool huerfano = e.Ps == null || !e.Ps.gameObject.activeInHierarchy;
                    if (expirado || huerfano)
                    {
                        if (e.Ps != null) Guardar(e.Ps);
                        else Perf.VfxActivos = Mathf.Max(0, Perf.VfxActivos - 1);
                        int last = _activas.Count - 1;
                        _activas[i] = _activas[last];
                        _activas.RemoveAt(last);
                    }
                }
            }
        }

        // Burst preallocado para no tocar el Array accessor (caro) en cada spawn.
        private static readonly ParticleSystem.Burst[] _sinRafagas = new ParticleSystem.Burst[0];
        /// <summary>
        /// One reusable slot; Spawn overwrites element 0 before each SetBursts call.
        /// </summary>
        private static readonly ParticleSystem.Burst[] _rafaga = new ParticleSystem.Burst[1];

        /// <summary>
        /// The Min/Max pairs become random ranges per particle. Burst fires at time 0 and Rate is
        /// per second. FadeIn is the lifetime fraction at which alpha peaks, and Grow is the final
        /// size multiplier.
        /// </summary>
        public class Config
        {
            public Color ColorA = Color.white, ColorB = Color.white;
            public float LifeMin = 1f, LifeMax = 2f, SpeedMin, SpeedMax = 1f, SizeMin = 0.2f, SizeMax = 0.5f, Gravity;
            public float Radius = 1f;
            public bool Hemisphere = false;
            public int Burst = 0, Max = 1000;
            public float Rate;
            public bool Additive = true;
            public float Duration = 0.1f, FadeIn = 0.1f, Grow = 1f;
        }

        /// <summary>
        /// Returns null when custom effects are switched off, so callers must accept a null result.
        /// </summary>
        public static ParticleSystem Spawn(Vector3 pos, Config c, Transform follow = null)
        {
            if (!MTMagiaPlugin.EfectosPropios.Value) return null;
            AsegurarRaiz();
            ParticleSystem ps = Tomar();
            GameObject go = ps.gameObject;
            // With a follow target the emitter rides at the target's origin, but the world
            // simulation space leaves particles already emitted behind.
            if (follow != null)
            {
                go.transform.SetParent(follow, false);
                go.transform.localPosition = Vector3.zero; go.transform.localRotation = Quaternion.identity;
            }
            else
            {
                go.transform.SetParent(null, false);
                go.transform.SetPositionAndRotation(pos, Quaternion.identity);
            }
            go.transform.localScale = Vector3.one;

            var main = ps.main;
            // Duration is floored at 0.05 s here, but the expiry time below uses the raw
            // c.Duration.
            main.duration = Mathf.Max(0.05f, c.Duration);
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(c.LifeMin, c.LifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(c.SpeedMin, c.SpeedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(c.SizeMin, c.SizeMax);
            main.startColor = new ParticleSystem.MinMaxGradient(c.ColorA, c.ColorB);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.gravityModifier = c.Gravity;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = c.Max;

            var emis = ps.emission;
            emis.rateOverTime = c.Rate;
            if (c.Burst > 0)
            {
                // The burst count is capped to fit a short: 56 stays 56, and 40000 becomes 32767.
                _rafaga[0] = new ParticleSystem.Burst(0f, (short)Mathf.Min(c.Burst, short.MaxValue));
                emis.SetBursts(_rafaga);
            }
            else
            {
                emis.SetBursts(_sinRafagas);
            }

            var shape = ps.shape;
            shape.shapeType = c.Hemisphere ? ParticleSystemShapeType.Hemisphere : ParticleSystemShapeType.Sphere;
            shape.radius = Mathf.Max(0.01f, c.Radius);
            // The -90° X rotation turns the hemisphere's dome upward.
            shape.rotation = c.Hemisphere ? new Vector3(-90f, 0f, 0f) : Vector3.zero;

            var col = ps.colorOverLifetime;
            Gradient g = new Gradient();
            // Alpha goes from 0 at birth to 1 at FadeIn, clamped to 0.01–0.9, then back to 0 at
            // death. With FadeIn 0.02, full opacity comes at 2% of a particle's life.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, Mathf.Clamp(c.FadeIn, 0.01f, 0.9f)), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var sz = ps.sizeOverLifetime;
            // Size is scaled linearly from 1 to Grow: 2 doubles each particle by death, and 0.8
            // shrinks it to 80%.
            sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, c.Grow));

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = Mat(c.Additive);

            // The extra LifeMax plus 0.5 s lets particles emitted at the end of Duration live out
            // before the system is reclaimed; Tierra's debris gives 0.1 + 1.1 + 0.5 = 1.7 s.
            _activas.Add(new Expiracion { Ps = ps, Hasta = Time.time + c.Duration + c.LifeMax + 0.5f });
            // The object is activated before Clear and Play so that playback takes effect.
            go.SetActive(true);
            ps.Clear(true);
            ps.Play();
            Perf.VfxActivos++;
            Perf.VfxLibres = _libres.Count;
            return ps;
        }

        // ---- efectos propios ----

        public static void Tierra(Vector3 pos, float radius = 1f, float fuerza = 1f)
        {
            // escombros hacia arriba + nube que se extiende a ras de suelo
            Spawn(pos, new Config { ColorA = new Color(0.40f, 0.32f, 0.23f, 1f), ColorB = new Color(0.55f, 0.52f, 0.47f, 1f),
                LifeMin = 0.6f, LifeMax = 1.1f, SpeedMin = 2f * Mathf.Sqrt(fuerza), SpeedMax = 4.5f * Mathf.Sqrt(fuerza),
                SizeMin = 0.05f, SizeMax = 0.14f, Gravity = 1.4f, Radius = radius, Hemisphere = true,
                Burst = Mathf.RoundToInt(14 * fuerza), Additive = false, FadeIn = 0.02f, Grow = 0.8f });
            // Dust cloud: slight negative gravity lifts it, and its size scales with radius. In
            // the debris above, speed scales with √fuerza and the count with fuerza, so fuerza 4
            // gives speeds 4–9 and a burst of 56.
            Spawn(pos, new Config { ColorA = new Color(0.55f, 0.46f, 0.34f, 0.55f), ColorB = new Color(0.44f, 0.37f, 0.29f, 0.40f),
                LifeMin = 0.8f, LifeMax = 1.4f, SpeedMin = 0.4f, SpeedMax = 1.2f * Mathf.Sqrt(fuerza),
                SizeMin = 0.25f * radius, SizeMax = 0.5f * radius, Gravity = -0.03f, Radius = radius, Hemisphere = true,
                Burst = Mathf.RoundToInt(8 * fuerza), Additive = false, Grow = 2f });
        }

        // Jaula de hielo: nueve cristales azules alrededor del objetivo atrapado.
        public static void IceCage(Character target, float seconds)
        {
            // The setting is checked here as well, since the crystals are not made through Spawn.
            if (target == null || !MTMagiaPlugin.EfectosPropios.Value) return;
            Collider col = target.GetComponentInChildren<Collider>();
            Vector3 size = col != null ? col.bounds.size : new Vector3(1f, 2f, 1f);
            // The radius is 0.55 of the wider horizontal extent, clamped to 0.5–3. The 1×2×1
            // fallback gives radius 0.55 and height 2.
            float radio = Mathf.Clamp(Mathf.Max(size.x, size.z) * 0.55f, 0.5f, 3f);
            float alto = Mathf.Clamp(size.y, 1f, 5f);
            GameObject root = new GameObject("MT_JaulaHielo");
            Transform tr = root.transform;
            tr.position = target.transform.position;
            // Each cage gets its own material, destroyed on the same timer as the root.
            Material mat = new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default"))
            { mainTexture = Texture2D.whiteTexture, color = new Color(0.65f, 0.88f, 1f, 0.55f) };
            int n = 9;
            for (int i = 0; i < n; i++)
            {
                // Nine crystals sit 40° apart, each jittered by up to ±0.2 rad.
                float a = (i / (float)n) * Mathf.PI * 2f + Random.Range(-0.2f, 0.2f);
                GameObject crystal = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The collider is removed so the crystals don't physically block anything.
                Object.Destroy(crystal.GetComponent<Collider>());
                crystal.name = "Cristal";
                crystal.transform.SetParent(tr, false);
                float h = alto * Random.Range(0.6f, 1.1f);
                crystal.transform.localScale = new Vector3(radio * 0.35f, h, radio * 0.35f);
                // The cube's center sits at 0.45h, so its base lies 0.05h below the target's feet.
                crystal.transform.localPosition = new Vector3(Mathf.Cos(a) * radio, h * 0.45f, Mathf.Sin(a) * radio);
                crystal.transform.localRotation = Quaternion.Euler(Random.Range(-15f, 15f), a * Mathf.Rad2Deg + 45f, Random.Range(-20f, 20f));
                crystal.GetComponent<MeshRenderer>().sharedMaterial = mat;
            }
            // chispas brillantes subiendo entre los cristales
            Spawn(target.GetCenterPoint(), new Config { ColorA = new Color(0.7f, 0.9f, 1f, 0.9f), ColorB = Color.white,
                LifeMin = 0.5f, LifeMax = 1f, SpeedMin = 0.1f, SpeedMax = 0.4f, SizeMin = 0.08f, SizeMax = 0.2f,
                Radius = radio, Rate = 40f, Duration = seconds });
            // The sparks use Duration = seconds, so the ticker reclaims them 1.5 s after the
            // crystals go, once their last particles fade.
            Object.Destroy(root, seconds);
            Object.Destroy(mat, seconds);
        }
    }
}
