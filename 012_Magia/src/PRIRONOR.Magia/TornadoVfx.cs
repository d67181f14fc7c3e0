/*
 * Builds a spinning tornado or fire-whirl effect entirely from code-generated particle systems.
 * Crear creates the root object with two nested funnel layers and a ground ring. In fire mode it
 * also adds a flickering light. Every particle renderer shares a cached soft-dot texture through
 * Mat. After creation, Mover sets a target that Update follows smoothly. When the duration ends,
 * Update stops emission and schedules the object for destruction.
 */
using UnityEngine;
using PRIRONOR.Core;
using PRIRONOR.Core.Vfx;

namespace PRIRONOR.Magia
{
    // El tornado: dos embudos anidados (uno ancho y tenue, uno fino y caliente) + una base de polvo
    // o de brasas. Cono girando, simulado en espacio local.
    public class TornadoVfx : MonoBehaviour
    {
        private Vector3 _destino;
        private float _fin;
        private Light _luz;

        public static TornadoVfx Crear(Vector3 pos, float duracion, bool fuego)
        {
            GameObject o = new GameObject(fuego ? "MT_RemolinoFuego" : "MT_Tornado");
            o.transform.position = pos;
            TornadoVfx t = o.AddComponent<TornadoVfx>();
            // The target starts at the spawn point, so the tornado stays put until Mover is
            // called.
            t._destino = pos;
            t._fin = Time.time + duracion;
            Color central = fuego ? new Color(1f, 0.55f, 0.1f, 0.85f) : new Color(0.92f, 0.95f, 1f, 0.45f);
            Color borde = fuego ? new Color(1f, 0.2f, 0.05f, 0.6f) : new Color(0.7f, 0.75f, 0.8f, 0.35f);
            // The outer funnel uses large particles (0.6–1.6), 120 per second, a slower spin of
            // 3.2 and a 1.2 s life. It is additive only in fire mode.
            t.Capa(o.transform, central, borde, 0.6f, 1.6f, 120f, 3.2f, 1.2f, fuego, false);
            // The inner core uses small particles (0.12–0.3), 90 per second, a faster spin of 4.5
            // and a 1.4 s life. It is always additive and stretched along velocity, so it reads as
            // a hot, streaky centre.
            t.Capa(o.transform, central, central, 0.12f, 0.3f, 90f, 4.5f, 1.4f, true, true);
            t.Base(o.transform, fuego ? new Color(1f, 0.45f, 0.1f, 0.8f) : new Color(0.85f, 0.85f, 0.8f, 0.5f), fuego);
            if (fuego)
            {
                // The light is passed through LucesMagicas.Registrar before use and parented to
                // the tornado, so it moves with it 3 units up.
                t._luz = LucesMagicas.Registrar(new GameObject("Luz").AddComponent<Light>());
                t._luz.transform.SetParent(o.transform, false);
                t._luz.transform.localPosition = Vector3.up * 3f;
                t._luz.color = new Color(1f, 0.5f, 0.15f);
                t._luz.range = 12f;
                t._luz.intensity = 2.5f;
            }
            return t;
        }

        private static UnityEngine.Texture2D _tex;
        internal static Material Mat(bool aditivo)
        {
            return MaterialesCompartidos.Particulas(aditivo, Particula(), 3100);
        }
        /// <summary>
        /// The texture is built once and cached in a static field. Every later call, and every
        /// material built by Mat, reuses that one 32x32 texture.
        /// </summary>
        private static Texture2D Particula()
        {
            if (_tex != null) return _tex;
            _tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // d is the distance from the pixel centre, normalised by 16. Alpha is (1 − d)²
                // clamped at 0. The centre pixels give about 0.91, an edge midpoint about 0.001,
                // and the corners 0.
                float d = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 16f;
                float a = Mathf.Clamp01(1f - d); a *= a;
                _tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
            _tex.Apply();
            return _tex;
        }
        private static Gradient Desvanecer(float pico)
        {
            // The colour keys are white, so the start colour is kept and only alpha is shaped.
            Gradient g = new Gradient();
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, pico), new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        // Cono hueco: las partículas salen de un aro amplio ('angle' 35) y suben girando.
        private void Capa(Transform padre, Color a, Color b, float tamMin, float tamMax, float ritmo,
            float giro, float vida, bool aditivo, bool estirar)
        {
            GameObject o = new GameObject("Embudo");
            o.transform.SetParent(padre, false);
            o.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f); // el cono nace hacia delante; se gira a hacia arriba
            ParticleSystem ps = o.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before it is configured, so nothing is emitted
            // with default settings. Play at the end starts it with the final values.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            // Lifetime varies ±20% around vida. For example, 1.2 gives 0.96–1.44 s, which breaks
            // up uniform bands.
            main.startLifetime = new ParticleSystem.MinMaxCurve(vida * 0.8f, vida * 1.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(4f, 6f);
            main.startSize = new ParticleSystem.MinMaxCurve(tamMin, tamMax);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            // Local simulation makes existing particles travel with the object when Mover shifts
            // it, so the funnel does not smear behind.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 600;
            var em = ps.emission;
            em.rateOverTime = ritmo;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 35f; sh.radius = 0.25f;
            var vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.Local;
            // Because the object is rotated −90° on X, local Z points world-up, and the orbital
            // velocity spins particles around the tornado's vertical axis.
            vol.orbitalZ = giro;
            var szo = ps.sizeOverLifetime;
            szo.enabled = true;
            // Particles grow from 0.4× to 1.6× their start size over life, which widens the cone
            // toward the top.
            szo.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.4f), new Keyframe(1f, 1.6f)));
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = Desvanecer(0.15f);
            var r = o.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = Mat(aditivo);
            if (estirar)
            {
                r.renderMode = ParticleSystemRenderMode.Stretch;
                r.velocityScale = 0.12f;
                r.lengthScale = 2f;
            }
            ps.Play(true);
        }

        // Base: aro de material girando en torno al punto de apoyo, que se desparrama y se desvanece.
        private void Base(Transform padre, Color c, bool fuego)
        {
            GameObject o = new GameObject("Base");
            o.transform.SetParent(padre, false);
            o.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            ParticleSystem ps = o.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 0.8f);
            // Fire embers are smaller (0.15–0.35) than dust puffs (0.4–0.9).
            main.startSize = new ParticleSystem.MinMaxCurve(fuego ? 0.15f : 0.4f, fuego ? 0.35f : 0.9f);
            main.startColor = c;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 300;
            var em = ps.emission;
            em.rateOverTime = 60f;
            var sh = ps.shape;
            // The circle lies horizontal after the −90° X rotation and is centred on the tornado's
            // foot.
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = 1.6f;
            var vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.Local;
            vol.orbitalZ = 5f;
            // A negative radial velocity of −1 acts against the outward start speed of 0.3–0.8.
            // Combined with orbitalZ 5, it keeps the ring swirling near its 1.6 radius.
            vol.radial = new ParticleSystem.MinMaxCurve(-1f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = Desvanecer(0.2f);
            o.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat(fuego);
            ps.Play(true);
        }

        public void Mover(Vector3 pos)
        {
            _destino = pos;
        }
        private void Update()
        {
            // Exponential smoothing covers about 4× the remaining gap per second, so sudden Mover
            // jumps become a short glide.
            transform.position = Vector3.Lerp(transform.position, _destino, Time.deltaTime * 4f);
            // Perlin noise keeps the fire light between 2.2 and 2.8 in intensity, with a smooth
            // flicker.
            if (_luz != null) _luz.intensity = 2.2f + 0.6f * Mathf.PerlinNoise(Time.time * 5f, 0f);
            if (Time.time >= _fin)
            {
                // StopEmitting lets particles already alive finish their fade. The 2 s destroy
                // delay covers the longest lifetime used, 1.68 s.
                foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>()) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                if (_luz != null) _luz.enabled = false;
                Object.Destroy(gameObject, 2f);
                // Disabling the component ensures this shutdown block runs only once.
                enabled = false;
            }
        }
    }
}
