using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Core;

namespace PRIRONOR.Magia
{
    /// <summary>
    /// Espíritu Guía: una luz que acompaña al jugador durante el hechizo. Usa el modelo propio
    /// (espiritu_guia.obj) con estela y chispas, o el wisp vanilla atenuado; en ambos casos
    /// lleva una luz puntual cálida y el efecto del "Demister" que aparta la bruma.
    /// </summary>
    public class GuideLight : MonoBehaviour
    {
        private Player _owner;
        private float _until;
        private Transform _model;
        private Transform[] _motes;
        private static Mesh _mesh;
        private static List<string> _names;
        private static Material[] _mats;

        /// <summary>
        /// Copia al hijo el objeto con el "Demister" del wisp fuente, con sus renderers y luces
        /// apagados y sin los demás scripts: queda solo el efecto que aparta la bruma.
        /// </summary>
        private static void ApartarBruma(Transform parent)
        {
            GameObject source = Fx.Prefab("demister_ball");
            if (source == null)
                return;

            foreach (MonoBehaviour src in source.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Matching is by class name, and only the first Demister found is copied, because
                // of the return below.
                if (src.GetType().Name != "Demister")
                    continue;

                // The flag stays true only while Instantiate runs, so the copy's ZNetView skips
                // its init. The finally block restores the previous value even if Instantiate
                // throws, so later network spawns are not left disabled.
                bool was = ZNetView.m_forceDisableInit;
                ZNetView.m_forceDisableInit = true;
                GameObject ball;
                try { ball = Instantiate(src.gameObject, parent); }
                finally { ZNetView.m_forceDisableInit = was; }
                ball.transform.localPosition = Vector3.zero;

                foreach (Renderer rend in ball.GetComponentsInChildren<Renderer>(true))
                    rend.enabled = false;

                foreach (Light lt in ball.GetComponentsInChildren<Light>(true))
                    lt.enabled = false;

                foreach (MonoBehaviour mb in ball.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb.GetType().Name != "Demister")
                        Destroy(mb);
                }

                MTMagiaPlugin.Log.LogInfo("Espíritu Guía: aparta la bruma (" + ball.name + ")");
                return;
            }

            MTMagiaPlugin.Log.LogWarning("Espíritu Guía: no se encontró el Demister del wisp");
        }

        public static void Spawn(Player p, float seconds)
        {
            // Only one guide light exists at a time. Every GuideLight in the scene is removed,
            // whatever its owner.
            foreach (GuideLight old in FindObjectsByType<GuideLight>(FindObjectsSortMode.None))
                Destroy(old.gameObject);

            GameObject go = new GameObject("MT_EspirituGuia");
            go.transform.position = Target(p, 0f);
            GuideLight g = go.AddComponent<GuideLight>();

            // Cuerpo de luz de mesh (espiritu_guia.obj), salvo que se pida el wisp del juego y exista.
            g._model = MTMagiaPlugin.EspirituWispJuego.Value && Fx.Prefab("demister_ball") != null
                ? null
                : Wisp(go.transform, 1f);
            // For example, EspirituTamano 2 gives a scale of 1.5.
            go.transform.localScale = Vector3.one * MTMagiaPlugin.EspirituTamano.Value * 0.75f;

            // sin modelo propio: wisp vanilla
            GameObject ball = g._model == null ? Fx.Prefab("demister_ball") : null;
            if (ball != null)
            {
                GameObject l = Fx.LocalCopy(ball, Vector3.zero, Quaternion.identity, go.transform);
                l.transform.localPosition = Vector3.zero;
                foreach (ParticleSystemForceField ff in l.GetComponentsInChildren<ParticleSystemForceField>(true))
                    Destroy(ff);

                // su brillo se atenúa a la mitad
                Dim(l, 0.5f);

                // luz propia aparte
                foreach (Light lt in l.GetComponentsInChildren<Light>(true))
                    lt.enabled = false;
            }

            ApartarBruma(go.transform);

            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 28f;
            light.intensity = 0.85f;
            light.color = new Color(1f, 0.92f, 0.78f);
            light.shadows = LightShadows.None;

            if (g._model != null)
            {
                // This is the same factor as the transform scale. TrailRenderer widths are in
                // world units and ignore transform scale, so they are multiplied by hand. For
                // example, size 2 gives scale 1.5 and a main trail width of 0.42.
                float scale = MTMagiaPlugin.EspirituTamano.Value * 0.75f;
                float op = Mathf.Clamp01(MTMagiaPlugin.EspirituOpacidad.Value);

                // estela de luz azul detrás del Espíritu
                Trail(go, 0.28f * scale, 0.6f, new Color(0.5f, 0.8f, 1f, 0.8f * op));

                // un par de chispas que giran en órbita
                g._motes = new Transform[2];
                for (int m = 0; m < 2; m++)
                {
                    Transform mt = new GameObject("MT_Chispa").transform;
                    mt.SetParent(go.transform, false);
                    Wisp(mt, 0.25f);
                    Trail(mt.gameObject, 0.07f * scale, 0.35f, new Color(0.7f, 0.9f, 1f, 0.9f * op));
                    g._motes[m] = mt;
                }
            }
            g._owner = p;
            g._until = Time.time + seconds;

            // The status effect gets the same duration as _until, so the icon and the light end
            // together. If se is null, only _until limits the light.
            StatusEffect se = p.GetSEMan().AddStatusEffect("MT_EspirituGuiaSE".GetStableHashCode(), true);
            if (se != null)
                se.m_ttl = seconds;
        }

        /// <summary>Wisp de luz: cada parte de espiritu_guia.obj (núcleo, halo y nubes) con un
        /// material aditivo vanilla en escala de grises, de brillo ajustable.</summary>
        private static Transform Wisp(Transform parent, float scale)
        {
            // The mesh and materials are built once and shared by every spawn, so opacity is read
            // only on that first build. If loading fails, null is returned and the load is tried
            // again on the next call.
            if (_mesh == null)
            {
                _mesh = ObjModel.Load(System.IO.Path.Combine(MTMagiaPlugin.ModelDir, "espiritu_guia.obj"), out _names);
                if (_mesh == null)
                    return null;

                // There is one material per named part, in the mesh's order: "Nucleo", "Halo", and
                // the rest.
                _mats = new Material[_names.Count];
                for (int i = 0; i < _names.Count; i++)
                {
                    float op = Mathf.Clamp01(MTMagiaPlugin.EspirituOpacidad.Value);
                    _mats[i] = Vfx.NewMaterial(Texture2D.whiteTexture,
                        _names[i] == "Nucleo" ? new Color(0.85f, 0.95f, 1f, 1f * op) :
                        _names[i] == "Halo" ? new Color(0.3f, 0.6f, 1f, 0.3f * op) :
                                               new Color(0.5f, 0.8f, 1f, 0.75f * op));
                }
            }

            GameObject o = new GameObject("MT_Wisp");
            o.transform.SetParent(parent, false);
            o.transform.localScale = Vector3.one * scale;
            o.AddComponent<MeshFilter>().sharedMesh = _mesh;
            MeshRenderer r = o.AddComponent<MeshRenderer>();
            r.sharedMaterials = _mats;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return o.transform;
        }

        /// <summary>Estela de luz que se estrecha y se desvanece hacia el final.</summary>
        private static void Trail(GameObject go, float width, float time, Color c)
        {
            TrailRenderer tr = go.AddComponent<TrailRenderer>();
            tr.time = time;
            tr.widthCurve = new AnimationCurve(new Keyframe(0f, width), new Keyframe(1f, 0f));
            tr.minVertexDistance = 0.05f;
            tr.material = Vfx.NewMaterial(Vfx.Tex("heal_streak"), c);
            tr.startColor = c;
            tr.endColor = new Color(c.r, c.g, c.b, 0f);
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Atenúa un efecto vanilla (la bola de luz azul para el Espíritu Guía).
        /// </summary>
        private static void Dim(GameObject ball, float k)
        {
            foreach (ParticleSystem ps in ball.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                Color c = main.startColor.color;
                main.startColor = new Color(c.r, c.g, c.b, c.a * k);
            }

            foreach (Renderer r in ball.GetComponentsInChildren<Renderer>(true))
            {
                // Renderer.materials hands back per-renderer instances, so the dimming never
                // alters the prefab's shared materials.
                foreach (Material mat in r.materials)
                {
                    if (mat.HasProperty("_EmissionColor"))
                        mat.SetColor("_EmissionColor", mat.GetColor("_EmissionColor") * k);

                    if (mat.HasProperty("_TintColor"))
                    {
                        Color tc = mat.GetColor("_TintColor");
                        mat.SetColor("_TintColor", new Color(tc.r, tc.g, tc.b, tc.a * k));
                    }
                }
            }
        }

        /// <summary>
        /// The wander offset uses world axes, not the player's. At t = 0 it adds only 0.2 on world
        /// Z.
        /// </summary>
        private static Vector3 Target(Player p, float t)
        {
            // a la derecha del jugador, por encima de la cabeza, con un vagabundeo suave
            return p.transform.position + Vector3.up * 2.6f + p.transform.right * 0.85f
                 + p.transform.forward * 0.15f
                 + new Vector3(Mathf.Sin(t * 1.3f) * 0.2f, Mathf.Sin(t * 2f) * 0.12f, Mathf.Cos(t * 1.1f) * 0.2f);
        }

        void Update()
        {
            if (_owner == null || _owner.IsDead() || Time.time > _until)
            {
                Destroy(gameObject);
                return;
            }

            // Lerp clamps its factor to 1. At 60 fps it closes about 7% of the gap each frame, and
            // with a frame longer than 0.25 s it snaps to the target.
            transform.position = Vector3.Lerp(transform.position, Target(_owner, Time.time), Time.deltaTime * 4f);

            // On the vanilla-wisp path, _motes stays null, so this return must come before the
            // mote loop.
            if (_model == null)
                return;

            float t = Time.time;

            // el cuerpo de luz se balancea, gira sobre sí mismo y respira
            _model.localRotation = Quaternion.Euler(Mathf.Sin(t * 0.7f) * 25f, t * 140f, Mathf.Cos(t * 0.5f) * 20f);
            // The scale breathes between 0.92 and 1.08.
            _model.localScale = Vector3.one * (1f + Mathf.Sin(t * 3f) * 0.08f);

            for (int i = 0; i < _motes.Length; i++)
            {
                // Adding i·π puts the two motes on opposite sides of a 0.45 orbit. At 3.2 rad/s,
                // each lap takes about 1.96 s.
                float ang = t * 3.2f + i * Mathf.PI;
                _motes[i].localPosition = new Vector3(
                    Mathf.Cos(ang) * 0.45f,
                    Mathf.Sin(ang * 0.7f + i) * 0.2f,
                    Mathf.Sin(ang) * 0.45f);
                _motes[i].localRotation = Quaternion.Euler(0f, -t * 300f, 0f);
            }
        }
    }
}
