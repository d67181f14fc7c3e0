/*
 * Builds the short visual effects for the passive techniques. Every public method first checks the
 * EfectosTajo setting and returns with nothing spawned when it is off. Each one then combines
 * ring, wave and wind-streak effects from other classes with a burst of particles made by Motas.
 * Motas creates a one-shot particle object that destroys itself, and all bursts reuse one shared
 * material.
 */
using UnityEngine;

namespace PRIRONOR.Espada
{
    // Motas, destellos y ondas para las pasivas nuevas.
    public static class PasivasNuevasVfx
    {
        /// <summary>
        /// Created on the first Motas call and then reused by every burst; it is never destroyed
        /// here.
        /// </summary>
        private static Material _mat;

        public static void PasoViento(Vector3 pos, Vector3 fwd, Color c)
        {
            if (!MTEspadaPlugin.EfectosTajo.Value) return;
            TajoAnillo.Onda(pos, fwd, c, 1.8f);
            TrazosViento.Giro(pos, 1.4f, 6, 1f, c, 1.1f);
            TrazosViento.Abanico(pos - fwd * 0.5f, -fwd, 2.5f, 5, c, 0.9f);
            Motas(pos, c, 18, 0.12f, 3f);
        }

        public static void Corte(Vector3 pos, Vector3 fwd, Color c)
        {
            if (!MTEspadaPlugin.EfectosTajo.Value) return;
            TrazosViento.Rizos(pos, fwd, 3, c, 1.2f);
            Gotas(pos, c);
        }

        public static void Gotas(Vector3 pos, Color c)
        {
            if (!MTEspadaPlugin.EfectosTajo.Value) return;
            Motas(pos, c, 14, 0.09f, 3.5f, 0.7f, caen: true);
        }

        public static void Chispas(Vector3 pos, Vector3 dir, Color c)
        {
            if (!MTEspadaPlugin.EfectosTajo.Value) return;
            // The sparks are shifted 40 % toward white so they stand out against the ring drawn in
            // the plain colour.
            Motas(pos, Color.Lerp(c, Color.white, 0.4f), 30, 0.07f, 7f, 0.4f, caen: true);
            TajoAnillo.Onda(pos, dir, c, 1.6f);
            // A brief flash of point light that Destroy removes after 0.25 s.
            var luz = new GameObject("MT_LuzGuardia") { transform = { position = pos } };
            var l = luz.AddComponent<Light>();
            l.color = c; l.range = 6f; l.intensity = 2.5f;
            Object.Destroy(luz, 0.25f);
        }

        public static void Corriente(Vector3 pos, Vector3 dir, Color c)
        {
            if (!MTEspadaPlugin.EfectosTajo.Value) return;
            // Radius 1.2 is inside OlaCircular's accepted range of 0 to 30. The ring is lowered
            // 0.3 m so it sits below the centre of the effect.
            OlaCircular.Barrido(pos - Vector3.up * 0.3f, 1.2f);
            TrazosViento.Giro(pos, 0.9f, 6, 1f, c, 1.2f);
            TrazosViento.Rizos(pos, dir, 3, c, 1.4f);
            Motas(pos, Color.Lerp(c, Color.white, 0.3f), 20, 0.08f, 3.5f, 0.6f, caen: true);
        }

        public static void RupturaMana(Vector3 pos, Vector3 dir, Color c)
        {
            if (!MTEspadaPlugin.EfectosTajo.Value) return;
            TajoAnillo.HechizoCortado(pos, dir, 1.3f);
            TajoAnillo.Onda(pos, dir, c, 1.4f);
            Motas(pos, Color.Lerp(c, Color.white, 0.3f), 26, 0.1f, 5f, 0.5f);
        }

        public static void Llamas(Vector3 pies, Color c)
        {
            if (!MTEspadaPlugin.EfectosTajo.Value) return;
            // Because caen stays false, a negative gravedad becomes the gravity modifier and the
            // motes float upward.
            Motas(pies + Vector3.up * 0.3f, c, 24, 0.25f, 2.4f, 0.9f, gravedad: -0.6f);
        }

        private static void Motas(Vector3 pos, Color c, int n, float tam, float vel,
            float vida = 0.5f, bool caen = false, float gravedad = 0f)
        {
            var go = new GameObject("MT_Motas");
            go.transform.position = pos;
            var ps = go.AddComponent<ParticleSystem>();
            // A newly added ParticleSystem may already be playing, and Unity rejects changes to
            // duration while it plays. Stopping it first lets the main settings be applied before
            // Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.duration = 0.1f;
            // Lifetime, speed and size each vary from 60 % to 100 % of the given value. For
            // example, tam 0.12 gives sizes from 0.072 to 0.12.
            main.startLifetime = new ParticleSystem.MinMaxCurve(vida * 0.6f, vida);
            main.startSpeed = new ParticleSystem.MinMaxCurve(vel * 0.4f, vel);
            main.startSize = new ParticleSystem.MinMaxCurve(tam * 0.6f, tam);
            main.startColor = c;
            // Passing caen overrides gravedad with a fixed 1.2, so falling motes ignore any
            // gravedad value given.
            main.gravityModifier = caen ? 1.2f : gravedad;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = n;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            // Nothing is emitted over time, so exactly one burst of n particles appears at the
            // start, and maxParticles caps the system at that same n.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)n) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.15f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // The colour keys are white, so startColor is kept unchanged while alpha fades from 1
            // to 0 over each particle's life.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var rend = go.GetComponent<ParticleSystemRenderer>();
            if (_mat == null)
                _mat = new Material(Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default"))
                { mainTexture = Texture2D.whiteTexture };
            rend.sharedMaterial = _mat;
            rend.renderMode = ParticleSystemRenderMode.Stretch;
            rend.velocityScale = 0.04f;
            rend.lengthScale = 1.5f;
            ps.Play();
            // The object outlives the longest particle by 0.3 s. For Gotas, vida 0.7 gives 1.0 s.
            Object.Destroy(go, vida + 0.3f);
        }
    }
}
