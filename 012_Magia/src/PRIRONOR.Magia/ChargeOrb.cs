/*
 * Builds a glowing charge orb and animates it from a single Heat value. Create makes a root object
 * with three particle systems (core, swirl, sparks), two collider-less spheres and a light, and
 * stores them all in private fields. Update reads Heat every frame and drives spin, color,
 * emission rates, swirl speed, sphere pulse and light intensity from it. Update relies on every
 * field being set by Create, so adding the component any other way leaves them null.
 */
using UnityEngine;

namespace PRIRONOR.Magia
{
    public class ChargeOrb : MonoBehaviour
    {
        // 0..1 = calor. Mezcla los colores de base, medio y caliente.
        public float Heat;

        private ParticleSystem _core, _swirl;
        private Light _light;
        private Color _cold, _mid, _hot;
        private Material _outerMat, _innerMat;
        private Transform _outer, _inner;

        private const float NucleoFuera = 0.2f;
        private const float NucleoDentro = 0.12f;

        public static ChargeOrb Create(Color cold, Color mid, Color hot)
        {
            var go = new GameObject("MT_OrbeCarga");
            var orb = go.AddComponent<ChargeOrb>();
            orb._cold = cold; orb._mid = mid; orb._hot = hot;

            // The core is additive with no orbit. The swirl is wider, non-additive and orbits;
            // Update replaces its starting orbit of 2.5 each frame.
            orb._core = orb.Part(go.transform, 0.45f, 0.22f, 0f, 120f, true);
            orb._swirl = orb.Part(go.transform, 0.22f, 0.42f, 2.5f, 110f, false);
            // Sparks start like the core, but their speed, lifetime and world simulation space are
            // overridden next, so they fly outward and stay behind when the orb moves.
            orb._chispas = orb.Part(go.transform, 0.07f, 0.25f, 0f, 60f, true);
            var cm = orb._chispas.main;
            cm.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 2.2f);
            cm.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.6f);
            cm.simulationSpace = ParticleSystemSimulationSpace.World;

            // Los dos núcleos son esferas reales: el de fuera es la bola
            // sólida, el de dentro la llama clara.
            orb._outer = orb.Ball(go.transform, NucleoFuera, out orb._outerMat);
            // The out parameters keep each sphere's material so Update can recolor it every frame.
            orb._inner = orb.Ball(go.transform, NucleoDentro, out orb._innerMat);

            orb._light = PRIRONOR.Core.Vfx.LucesMagicas.Registrar(
                new GameObject("Luz").AddComponent<Light>());
            orb._light.transform.SetParent(go.transform, false);
            orb._light.range = 3f;
            return orb;
        }

        // Chispas del núcleo: vuelan lejos, en mundo.
        private ParticleSystem _chispas;

        // Esfera lisa y sin collider.
        private Transform Ball(Transform parent, float size, out Material mat)
        {
            var prim = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Without a collider the spheres do not block or register physics hits.
            Object.Destroy(prim.GetComponent<Collider>());
            prim.name = "Nucleo";
            prim.transform.SetParent(parent, false);
            prim.transform.localScale = Vector3.one * size;
            var mr = prim.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mat = PRIRONOR.Core.Vfx.MaterialesCompartidos.Particulas(false,
                Texture2D.whiteTexture, 3100);
            mr.sharedMaterial = mat;
            return prim.transform;
        }

        private ParticleSystem Part(Transform parent, float size, float radius,
            float orbital, float rate, bool aditivo)
        {
            var go = new GameObject("Particulas");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared so its modules are set up from a stopped
            // state; Play at the end starts it with the final settings.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 1000;
            var emission = ps.emission; emission.rateOverTime = rate;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            if (orbital > 0f)
            {
                var vel = ps.velocityOverLifetime;
                vel.enabled = true;
                vel.space = ParticleSystemSimulationSpace.Local;
                // Particles circle the local Z axis, the same axis Update spins the whole orb
                // around; linear velocity stays zero.
                vel.orbitalZ = new ParticleSystem.MinMaxCurve(orbital);
                vel.x = vel.y = vel.z = new ParticleSystem.MinMaxCurve(0f);
            }
            var col = ps.colorOverLifetime;
            col.enabled = true;
            // Alpha fades in from 0 to full at 20% of a particle's life, then fades out to 0 by
            // the end.
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f),
                                 new GradientColorKey(Color.white, 1f) },
                         new[] { new GradientAlphaKey(0f, 0f),
                                 new GradientAlphaKey(1f, NucleoFuera),
                                 new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial =
                PRIRONOR.Core.Vfx.MaterialesCompartidos.Particulas(aditivo,
                    PRIRONOR.Core.Vfx.Texturas.Punto(), -1);
            ps.Play();
            return ps;
        }

        private void Update()
        {
            // Spin goes from 120 degrees per second at Heat 0 to 1400 at Heat 1; Heat 0.5 gives
            // 760.
            transform.Rotate(0f, 0f, Mathf.Lerp(120f, 1400f, Heat) * Time.deltaTime,
                Space.Self);
            // The color is a two-stage blend: Heat 0.25 gives the midpoint of cold and mid, and
            // Heat 0.75 gives the midpoint of mid and hot.
            var col = Heat < 0.5f
                ? Color.Lerp(_cold, _mid, Heat * 2f)
                : Color.Lerp(_mid, _hot, (Heat - 0.5f) * 2f);

            var m = _core.main; m.startColor = col;
            var ms = _swirl.main;
            ms.startColor = Color.Lerp(col, Color.white, 0.15f);
            var em = _core.emission;
            // Emission rises with Heat, from 120 to 380 for the core, 110 to 480 for the swirl and
            // 45 to 260 for the sparks.
            em.rateOverTime = Mathf.Lerp(120f, 380f, Heat);
            var es = _swirl.emission;
            es.rateOverTime = Mathf.Lerp(110f, 480f, Heat);
            var ec = _chispas.emission;
            ec.rateOverTime = Mathf.Lerp(45f, 260f, Heat);
            var mc = _chispas.main; mc.startColor = Color.Lerp(col, Color.white, 0.35f);
            var v = _swirl.velocityOverLifetime;
            // A hotter orb makes the swirl orbit faster, from 2.5 up to 12.
            v.orbitalZ = new ParticleSystem.MinMaxCurve(Mathf.Lerp(2.5f, 12f, Heat));
            // El pulso corrige al padre: el orbe puede crecer con ManaPerCharge.
            var reduccion = (1f + 0.08f * Mathf.Sin(Time.time * Mathf.Lerp(6f, 18f, Heat))) /
                Mathf.Max(0.01f, transform.lossyScale.x);
            // The pulse is ±8% at a rate of 6 to 18 radians per second. Dividing by the world
            // scale keeps the spheres at the same world size: at lossyScale 2 and no pulse, the
            // outer sphere's local scale is 0.1. The floor of 0.01 avoids dividing by zero.
            _outer.localScale = Vector3.one * NucleoFuera * reduccion;
            _inner.localScale = Vector3.one * NucleoDentro * reduccion;
            _outerMat.color = new Color(col.r, col.g, col.b, 0.75f);
            // The inner sphere is pushed 70% toward white, so it reads as the bright flame inside
            // the 75%-opaque outer ball.
            _innerMat.color = new Color(Mathf.Lerp(col.r, 1f, 0.7f),
                Mathf.Lerp(col.g, 1f, 0.7f), Mathf.Lerp(col.b, 1f, 0.7f), 0.95f);
            _light.color = col;
            // Intensity grows from 0.8 to 3 with Heat and flickers by ±10% at 30 radians per
            // second.
            _light.intensity = Mathf.Lerp(0.8f, 3f, Heat) *
                (0.9f + 0.1f * Mathf.Sin(Time.time * 30f));
        }
    }
}
