/*
 * Replaces a projectile's look with a pulsing translucent blue sphere and a short particle trail,
 * and splashes when the sphere is destroyed. EnProyectil hides the projectile's own meshes and
 * particles and attaches a child with a BolaAgua. Construir builds the sphere under that child,
 * and Update reshapes it every frame. Destroying the projectile destroys the child too, which
 * triggers OnDestroy.
 */
using UnityEngine;

namespace PRIRONOR.Magia
{
    // Visual del proyectil de agua: en vuelo va envuelta en una bola fluida azul que palpita;
    // al desaparecer salpica en el punto de impacto.
    public class BolaAgua : MonoBehaviour
    {
        static readonly Color Agua = new Color(0.35f, 0.65f, 1f, 0.80f);
        /// <summary>
        /// One sphere mesh, taken from a temporary primitive, is shared by every instance. The
        /// material in _mat belongs to each instance and is freed in OnDestroy.
        /// </summary>
        static Mesh _esfera;
        Material _mat;
        Transform _cuerpo;
        float _t;

        public static void EnProyectil(GameObject proyectil)
        {
            if (proyectil == null) return;
            foreach (var mr in proyectil.GetComponentsInChildren<MeshRenderer>(true)) mr.enabled = false;
            foreach (var ps in proyectil.GetComponentsInChildren<ParticleSystem>(true)) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var hijo = new GameObject("MT_BolaAgua");
            hijo.transform.SetParent(proyectil.transform, false);
            var esc = proyectil.transform.lossyScale;
            // Uses the inverse of the projectile's world scale, clamped at 0.01 to avoid dividing
            // by zero, so the sphere keeps a fixed world size. A projectile scaled 2 gives a child
            // scale of 0.5.
            hijo.transform.localScale = new Vector3(1f / Mathf.Max(esc.x, 0.01f), 1f / Mathf.Max(esc.y, 0.01f), 1f / Mathf.Max(esc.z, 0.01f));
            var bola = hijo.AddComponent<BolaAgua>();
            bola.Construir(hijo.transform);
            // estela cristalina fina alrededor del agua (pequeña y breve, sin llamaradas)
            Particulas.Spawn(proyectil.transform.position, new Particulas.Config
            {
                ColorA = Agua, ColorB = new Color(0.8f, 0.92f, 1f, 0.7f),
                LifeMin = 0.3f, LifeMax = 0.6f, SpeedMin = 0f, SpeedMax = 0.6f,
                SizeMin = 0.04f, SizeMax = 0.09f, Gravity = 1f, Radius = 0.15f,
                Rate = 60f, Duration = 3f, Additive = false,
            }, proyectil.transform);
        }

        void Construir(Transform padre)
        {
            if (_esfera == null)
            {
                var prim = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                _esfera = prim.GetComponent<MeshFilter>().sharedMesh;
                // The primitive is destroyed once its mesh has been taken; the mesh itself stays
                // in use.
                Object.Destroy(prim);
            }
            var go = new GameObject("Cuerpo");
            go.transform.SetParent(padre, false);
            go.AddComponent<MeshFilter>().sharedMesh = _esfera;
            var mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Falls back to Sprites/Default when the legacy particle shader is not found. Queue
            // 3100 places the sphere among transparent geometry.
            _mat = new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default"))
            { mainTexture = Texture2D.whiteTexture, color = Agua, renderQueue = 3100 };
            mr.sharedMaterial = _mat;
            _cuerpo = go.transform;
            _cuerpo.localScale = Vector3.one * 0.45f;
        }

        // estiramiento/pulsación suave tipo gota
        void Update()
        {
            _t += Time.deltaTime;
            float pulso = Mathf.Sin(_t * 18f) * 0.06f, osc = Mathf.Sin(_t * 23f + 1f) * 0.06f;
            // The axes swing out of step at 18 and 23 rad/s: x stays within 0.45±0.06, y within
            // 0.45±0.12 and z within 0.5±0.06.
            _cuerpo.localScale = new Vector3(0.45f + pulso, 0.45f - pulso + osc, 0.5f - osc);
        }

        void OnDestroy()
        {
            // Frees the instance's own material. The splash below needs _cuerpo, so an instance
            // that never ran Construir does not splash, and none is made outside play mode.
            if (_mat != null) Destroy(_mat);
            // Al tocar: salpicadura en el punto de impacto.
            if (_cuerpo != null && Application.isPlaying)
                AguaVfx.Salpicadura(transform.position, 1.5f, 40);
        }
    }
}
