using PRIRONOR.Core.Vfx;
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>
    /// Carámbano de hielo: prisma hexagonal que gira sobre su eje. Con
    /// <see cref="Heat"/> (0..1) se alarga, gira más rápido, se aclara y suelta
    /// más escarcha.
    ///
    /// Dos usos: como proyectil (<see cref="EnProyectil"/>) y como carga que
    /// acompaña a la mano mientras se carga el rayo (<see cref="CrearCarga"/>).
    /// </summary>
    public class LanzaHielo : MonoBehaviour
    {
        /// <summary>Intensidad del carámbano, de 0 a 1.</summary>
        public float Heat;

        private Transform _cuerpo;
        private Material _mat;
        private ParticleSystem _escarcha;
        /// <summary>
        /// Built once on first use and shared by every instance, so it is never destroyed here;
        /// only the per-instance material is.
        /// </summary>
        private static Mesh _malla;

        /// <summary>Carámbano suelto, con escarcha, para acompañar la carga del
        /// rayo; quien lo crea se encarga de colocarlo.</summary>
        public static LanzaHielo CrearCarga()
        {
            var go = new GameObject("MT_LanzaHieloCarga");
            var lh = go.AddComponent<LanzaHielo>();
            lh.Construir(go.transform, escarcha: true);
            return lh;
        }

        /// <summary>Proyectil: oculta las mallas del proyectil y pone en su lugar
        /// un carámbano a intensidad máxima.</summary>
        public static void EnProyectil(GameObject proyectil)
        {
            if (proyectil == null) return;

            // Runs before the icicle is added, so the icicle's own renderer stays on. Inactive
            // children are included so hidden meshes stay off if reactivated.
            foreach (var m in proyectil.GetComponentsInChildren<MeshRenderer>(true))
                m.enabled = false;

            var go = new GameObject("MT_LanzaHielo");
            go.transform.SetParent(proyectil.transform, false);
            // Compensa la escala del proyectil para que el carámbano conserve su
            // tamaño.
            var s = proyectil.transform.lossyScale;
            // Example: a projectile at lossy scale 0.5 gives local scale 2, so the world scale is
            // 1. The 0.01 floor avoids dividing by zero and caps the factor at 100. This is
            // computed once, so later scale changes are not compensated.
            go.transform.localScale = new Vector3(
                1f / Mathf.Max(s.x, 0.01f),
                1f / Mathf.Max(s.y, 0.01f),
                1f / Mathf.Max(s.z, 0.01f));
            var lh = go.AddComponent<LanzaHielo>();
            lh.Construir(go.transform, escarcha: false);
            // No frost on the projectile, and full length, speed and colour from the start.
            lh.Heat = 1f;
        }

        private void Construir(Transform padre, bool escarcha)
        {
            // Cuerpo del carámbano: malla propia y material de partículas con
            // textura blanca.
            var cuerpo = new GameObject("Cuerpo");
            cuerpo.transform.SetParent(padre, false);
            cuerpo.AddComponent<MeshFilter>().sharedMesh = _malla ?? (_malla = Carambano());
            var mr = cuerpo.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Each instance gets its own material because Update changes its colour; OnDestroy
            // frees it.
            _mat = new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                                ?? Shader.Find("Sprites/Default"))
            {
                mainTexture = Texture2D.whiteTexture,
                // Por encima de la cola transparente por defecto.
                renderQueue = 3100,
            };
            mr.sharedMaterial = _mat;
            _cuerpo = cuerpo.transform;

            if (escarcha) _escarcha = Escarcha(padre);
        }

        private void OnDestroy()
        {
            if (_mat != null) Destroy(_mat);
        }

        private void Update()
        {
            // Covers a component added without Construir.
            if (_cuerpo == null) return;
            // Con Heat el carámbano se alarga.
            var z = Mathf.Lerp(0.35f, 1f, Heat);
            _cuerpo.localScale = new Vector3(1f, 1f, z);
            // Gira sobre su propio eje y, con Heat, más rápido.
            _cuerpo.Rotate(0f, 0f, Mathf.Lerp(40f, 220f, Heat) * Time.deltaTime,
                Space.Self);

            // Del cian al blanco azulado según Heat.
            _mat.color = Color.Lerp(new Color(0.45f, 0.75f, 1f, 0.75f),
                                    new Color(0.92f, 0.97f, 1f, 0.92f), Heat);

            if (_escarcha != null)
            {
                var em = _escarcha.emission;
                // Más escarcha cuanto mayor es Heat.
                em.rateOverTime = Mathf.Lerp(15f, 70f, Heat);
            }
        }

        /// <summary>Carámbano: 8 vértices y 12 caras triangulares.</summary>
        private static Mesh Carambano()
        {
            const int lados = 6;                        // prisma hexagonal: arista viva
            var v = new Vector3[2 + lados];
            // The icicle is 1.6 long from tip to back at Heat 1 and 0.56 long at Heat 0.
            v[0] = new Vector3(0f, 0f, 1.05f);          // punta
            v[1] = new Vector3(0f, 0f, -0.55f);         // corte de atrás
            for (int i = 0; i < lados; i++)
            {
                var a = i * Mathf.PI * 2f / lados;
                // 9 cm de radio: largo y fino.
                v[2 + i] = new Vector3(Mathf.Cos(a) * 0.09f, Mathf.Sin(a) * 0.09f, 0f);
            }

            // 6 sides with 2 triangles each gives 36 indices, which is 12 triangles.
            var t = new int[lados * 6];
            for (int i = 0; i < lados; i++)
            {
                int a = 2 + i, b = 2 + (i + 1) % lados;
                // Caras de la punta y caras del corte de atrás.
                t[i * 6 + 0] = 0; t[i * 6 + 1] = b; t[i * 6 + 2] = a;  // frente
                // The winding here is opposite to the front, so both cones face outward.
                t[i * 6 + 3] = 1; t[i * 6 + 4] = a; t[i * 6 + 5] = b;  // dorso
            }

            var m = new Mesh { name = "MT_Carambano", vertices = v, triangles = t };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Escarcha: copos cian que duran un instante y desaparecen,
        /// casi sin movimiento.</summary>
        private static ParticleSystem Escarcha(Transform padre)
        {
            var go = new GameObject("Escarcha");
            go.transform.SetParent(padre, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The new system starts playing, so it is stopped and cleared before being configured.
            // Play at the end restarts it with these settings.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.85f, 0.95f, 1f, 0.9f), new Color(0.6f, 0.85f, 1f, 0.6f));
            // Flakes stay where they were emitted while the icicle moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Room for more than the peak, which is 70 per second times 0.8 s, about 56 flakes
            // alive.
            main.maxParticles = 200;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A little shorter than the body at full length, which is 1.6.
            shape.scale = new Vector3(0.25f, 0.25f, 1.4f);  // a lo largo del carámbano

            go.GetComponent<ParticleSystemRenderer>().sharedMaterial =
                MaterialesCompartidos.Particulas(true, Texturas.Punto());
            ps.Play();
            return ps;
        }
    }
}
