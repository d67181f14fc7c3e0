using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using UnityEngine;
using PRIRONOR.Core.Touki;
using PRIRONOR.Core.I18n;

namespace PRIRONOR.Core.Vfx
{
    /// <summary>
    /// Aura del tōki sobre el CUERPO: una llama por cada hueso principal del personaje.
    /// </summary>
    public class ToukiCuerpo : MonoBehaviour
    {
        public Character Para;
        private static readonly string[] Huesos =
        {
            "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head", "LeftArm", "LeftForeArm",
            "RightArm", "RightForeArm", "LeftUpLeg", "LeftLeg", "LeftFoot", "RightUpLeg", "RightLeg", "RightFoot"
        };

        private readonly List<ParticleSystem> _ps = new List<ParticleSystem>();
        private Character _for;
        private float _rate = -1f;

        private void Update()
        {
            float factor = ToukiVisual.Leer(Para, out var c, out bool activo, out int n, out float aparicion);
            bool ajustes = CoreConfig.LlamasParticulas.Value;
            float visible = ajustes ? factor : 0f;

            // A different character (for example a new local Player after respawn) gets fresh
            // emitters on its own bones. The old ones are destroyed.
            if (c != _for)
            {
                Clear();
                _for = c;
            }
            // With nothing visible the emitters are kept at rate 0, so live particles finish their
            // lifetime instead of vanishing.
            if (visible <= 0f) { Rate(0); return; }
            // Build only runs while the list is empty. If no body model is found, it is retried
            // every frame. Worked rate for the line below: level 2, active, aparicion 1 gives 6 +
            // 3 = 9 per second; inactive gives 3.15.
            if (_ps.Count == 0) Build(c);
            // el nivel la aviva; sin tōki activo arde a un tercio y la aparición la levanta del suelo
            Rate((6 + 1.5f * n) * (activo ? 1f : 0.35f) * aparicion);
        }

        /// <summary>
        /// Un emisor por cada HUESO del cuerpo que tenga uno de los nombres conocidos. Si no
        /// aparece ninguno, se reparten hasta unos 16 emisores entre los huesos del cuerpo,
        /// sin dedos ni pulgares.
        /// </summary>
        private void Build(Character p)
        {
            var cuerpo = p.GetComponent<VisEquipment>()?.m_bodyModel;
            if (cuerpo == null || cuerpo.bones == null) return;

            foreach (var hueso in cuerpo.bones)
            {
                if (hueso == null) continue;
                string n = hueso.name;
                // The ":" and "_" suffixes accept prefixed rig names such as "x:LeftArm". ":Spine"
                // does not match "x:Spine1", which is listed on its own.
                bool es = Huesos.Any(h => n == h || n.EndsWith(":" + h) || n.EndsWith("_" + h));
                if (!es) continue;
                // El tronco arde más ancho que los miembros.
                bool raiz = n.Contains("Spine") || n.Contains("Hips");
                _ps.Add(ToukiManos.Flame(hueso, raiz ? 0.16f : 0.09f, 0.14f, 0.30f));
            }

            if (_ps.Count == 0)
            {
                var todos = cuerpo.bones.Where(x => x != null
                    && !x.name.ToLower().Contains("finger") && !x.name.ToLower().Contains("thumb")).ToList();
                // With 50 usable bones the step is 3, giving 17 emitters (0, 3, … 48). With fewer
                // than 32 the step is 1 and every bone gets one.
                int paso = Mathf.Max(1, todos.Count / 16);
                for (int i = 0; i < todos.Count; i += paso) _ps.Add(ToukiManos.Flame(todos[i], 0.12f, 0.14f, 0.30f));
                MTCorePlugin.Log.LogWarning("Aura de tōki: huesos con otros nombres; uso " + _ps.Count + " de " + cuerpo.bones.Length);
            }
            else MTCorePlugin.Log.LogInfo("Aura de tōki: " + _ps.Count + " emisores en el cuerpo");
        }

        private void Rate(float r)
        {
            // Emission is only touched on a real change. Clear resets _rate to -1 so the next call
            // always writes.
            if (Mathf.Abs(r - _rate) < 0.05f) return;
            _rate = r;
            foreach (var ps in _ps)
            {
                if (ps == null) continue;
                var em = ps.emission;
                em.rateOverTime = r;
            }
        }
        private void Clear()
        {
            foreach (var ps in _ps) if (ps != null) UnityEngine.Object.Destroy(ps.gameObject);
            _ps.Clear();
            _rate = -1f;
        }
    }

    /// <summary>
    /// Las manos como hogueras: una llama por mano que sale de la palma y se abre en penacho,
    /// con ámbar en la base y naranja intenso en la punta.
    /// El emisor sigue el hueso de la mano.
    /// </summary>
    public class ToukiManos : MonoBehaviour
    {
        public Character Para;
        private ParticleSystem _left, _right;
        private Character _for;
        private float _rate = -1f;

        private void Update()
        {
            float factor = ToukiVisual.Leer(Para, out var c, out bool activo, out int n, out float aparicion);
            bool ajustes = CoreConfig.LlamasParticulas.Value;
            float visible = ajustes ? factor : 0f;

            // This Destroy is the method below, not UnityEngine.Object.Destroy.
            if (c != _for) { Destroy(); _for = c; }

            if (visible <= 0f) { Emit(0f); return; }

            if (_left == null || _right == null)
            {
                var vis = c.GetComponent<VisEquipment>();
                // If a hand is missing, no flame is made this frame and creation is tried again
                // next frame.
                if (vis == null || vis.m_leftHand == null || vis.m_rightHand == null) return;
                _left = Create(vis.m_leftHand);
                _right = Create(vis.m_rightHand);
            }

            // Level 2, active, aparicion 1 gives 12 + 6 = 18 particles per second per hand.
            Emit((12 + 3f * n) * (activo ? 1f : 0.35f) * aparicion);
        }

        private void Emit(float rate)
        {
            if (Mathf.Abs(rate - _rate) < 0.05f) return;
            _rate = rate;
            if (_left != null) { var m = _left.emission; m.rateOverTime = rate; }
            if (_right != null) { var m = _right.emission; m.rateOverTime = rate; }
        }

        private void Destroy()
        {
            if (_left != null) UnityEngine.Object.Destroy(_left.gameObject);
            if (_right != null) UnityEngine.Object.Destroy(_right.gameObject);
            _left = _right = null; _rate = -1f;
        }

        // Llama de tōki: penacho, no bola. Nace en el hueso, sube y se abre; ámbar en la base, naranja en la punta.
        // Esta llama la comparten las manos y el cuerpo: aquí vive la única copia del material.
        private static Material _matLlama;

        private static ParticleSystem Create(Transform hand) => Flame(hand, 0.07f, 0.08f, 0.18f);

        /// <summary>
        /// Llama ámbar de tōki enganchada a un hueso. Nace en el hueso, sube y se abre en penacho; el radio la
        /// reparte alrededor del hueso.
        /// </summary>
        public static ParticleSystem Flame(Transform bone, float radius, float sizeMin, float sizeMax)
        {
            var go = new GameObject("MT_ToukiMano");
            go.transform.SetParent(bone, false);
            var ps = go.AddComponent<ParticleSystem>();
            // AddComponent starts the system playing. It is stopped first because main.duration
            // can only be set on a stopped system.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = 1f; main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.35f);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.55f, 0.1f, 0.9f), new Color(1f, 0.85f, 0.3f, 0.8f));
            main.gravityModifier = -0.35f;          // arriba: es una llama
            // In world space the particles stay where they were born while the bone moves, so fast
            // swings leave a trail.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 18 per second and at most 0.6 s of life, about 11 particles are alive, well under
            // the cap.
            main.maxParticles = 64;
            var em = ps.emission; em.rateOverTime = 0f;
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = radius;
            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.8f, 0.3f), 0f), new GradientColorKey(new Color(1f, 0.35f, 0.05f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.15f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var siz = ps.sizeOverLifetime; siz.enabled = true;
            siz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));
            var rend = go.GetComponent<ParticleSystemRenderer>();
            // One material is shared by every flame. HideAndDontSave keeps it out of scene saves
            // and unused-asset unloading.
            if (_matLlama == null)
                _matLlama = new Material(
                    Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default"))
                { mainTexture = Texturas.Punto(), hideFlags = HideFlags.HideAndDontSave };
            rend.sharedMaterial = _matLlama;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
            return ps;
        }
    }

    /// <summary>
    /// Onda radial: tres aros de luz perpendiculares que crecen desde un punto hasta el radio
    /// dado y se desvanecen al final.
    /// </summary>
    public sealed class OndaRadial : MonoBehaviour
    {
        private float _radio, _duracion, _edad;
        private Color _color;
        private readonly LineRenderer[] _aros = new LineRenderer[3];
        private const int Segmentos = 64;

        /// <summary>
        /// Lanza una onda en <paramref name="centro"/>. Se ignoran radios fuera de (0, 30] y
        /// duraciones fuera de (0, 5].
        /// </summary>
        public static void Emitir(Vector3 centro, Color color, float radio, float duracion)
        {
            // The negated comparisons also reject NaN, which fails every ordinary comparison.
            if (!(radio > 0f) || radio > 30f || !(duracion > 0f) || duracion > 5f) return;
            var go = new GameObject("MT_OndaRadial");
            go.transform.position = centro;
            var onda = go.AddComponent<OndaRadial>();
            onda._radio = radio;
            onda._duracion = duracion;
            onda._color = color;
            // The three rings lie in the XZ, XY and YZ planes, each a unit circle scaled later by
            // Pintar.
            for (int e = 0; e < onda._aros.Length; e++)
            {
                var aro = new GameObject("Aro");
                aro.transform.SetParent(go.transform, false);
                var l = aro.AddComponent<LineRenderer>();
                l.sharedMaterial = MaterialesCompartidos.Particulas(false, Texture2D.whiteTexture, -1);
                l.useWorldSpace = false;
                l.loop = true;
                l.positionCount = Segmentos;
                l.widthMultiplier = 0.14f;
                l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                l.receiveShadows = false;
                for (int i = 0; i < Segmentos; i++)
                {
                    float ang = i * Mathf.PI * 2f / Segmentos;
                    var p = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                    if (e == 1) p = new Vector3(p.x, p.z, 0f);      // en pie, de frente
                    if (e == 2) p = new Vector3(0f, p.x, p.z);      // en pie, de lado
                    l.SetPosition(i, p);
                }
                onda._aros[e] = l;
            }
            onda.Pintar();
            // The extra 0.15 s lets the last fully faded frame render before the object goes.
            UnityEngine.Object.Destroy(go, duracion + 0.15f);
        }

        private void Pintar()
        {
            // _duracion is always above 0 here, because Emitir rejects anything else.
            float t = Mathf.Clamp01(_edad / _duracion);
            // The floor of 0.05 keeps the first frame from having zero scale.
            float f = Mathf.Max(0.05f, _radio * t);
            // el aro se desvanece en el último 20 % de su vida
            Color c = _color;
            // At t = 0.9 the alpha is halved; at t = 1 it is 0.
            c.a *= 1f - Mathf.Clamp01((t - 0.8f) / 0.2f);
            for (int e = 0; e < _aros.Length; e++)
            {
                var l = _aros[e];
                l.transform.localScale = Vector3.one * f;
                // A ring grown to radius 10 is 0.12 + 0.25 = 0.37 wide.
                l.widthMultiplier = 0.12f + 0.025f * f;      // el aro se engrosa al avanzar
                l.startColor = l.endColor = c;
            }
        }

        private void Update()
        {
            _edad += Time.deltaTime;
            Pintar();
        }
    }

    /// <summary>
    /// Control de luces mágicas: registra las luces y, si hay más que el máximo configurado,
    /// deja encendidas solo las más cercanas a la cámara.
    /// </summary>
    public static class LucesMagicas
    {
        private static readonly List<Light> _luces = new List<Light>();
        private static readonly List<Light> _apagadas = new List<Light>();

        public static int Activas { get; private set; }
        public static int Total => _luces.Count;

        public static Light Registrar(Light l) { if (l != null) _luces.Add(l); return l; }

        // Comparación cacheada: lee la cámara de un campo estático para no crear un delegado
        // nuevo en cada ordenación.
        private static readonly Comparison<Light> _porDistancia = (a, b) =>
        {
            // The comparator reads _cam, so Revisar must set it before calling Sort.
            var d = a.transform.position - _cam;
            return d.sqrMagnitude.CompareTo((b.transform.position - _cam).sqrMagnitude);
        };
        private static Vector3 _cam;

        internal static void Revisar()
        {
            _luces.RemoveAll(l => l == null);
            _apagadas.RemoveAll(l => l == null);
            int max = CoreConfig.LucesMagicasMax?.Value ?? 0;
            // A max of 0 or less means no limit, and every light this class turned off is switched
            // back on.
            if (max <= 0 || _luces.Count <= max)
            {
                foreach (var l in _apagadas) l.enabled = true;
                _apagadas.Clear();
                Activas = _luces.Count;
                return;
            }
            var cam = Camera.main;
            _cam = cam != null ? cam.transform.position : Vector3.zero;
            _luces.Sort(_porDistancia);
            for (int i = 0; i < _luces.Count; i++)
            {
                var l = _luces[i];
                bool debe = i < max;
                // Only lights this class turned off are turned back on. A light disabled elsewhere
                // stays off.
                if (debe && !l.enabled && _apagadas.Remove(l)) l.enabled = true;
                else if (!debe && l.enabled) { l.enabled = false; _apagadas.Add(l); }
            }
            Activas = max;
        }
    }

    /// <summary>
    /// Medidor de rendimiento que se muestra con `mt_perf`: fotogramas, recolecciones, memoria,
    /// efectos y luces. Además revisa las luces mágicas cada 0,2 s.
    /// </summary>
    public class RendimientoController : MonoBehaviour
    {
        private float _luzT, _medT;
        private float _frames, _ms, _peor;
        private int _gc0;
        private long _mem0;
        private string _texto = "";
        private GUIStyle _estilo;

        private void Update()
        {
            // The light check runs every 0.2 s whether or not the meter is shown.
            if (Time.unscaledTime >= _luzT) { _luzT = Time.unscaledTime + 0.2f; LucesMagicas.Revisar(); }

            if (!Perf.Mostrar) return;
            float dt = Time.unscaledDeltaTime * 1000f;
            _frames++; _ms += dt; if (dt > _peor) _peor = dt;
            if (Time.unscaledTime < _medT) return;
            // The floor keeps the division safe on a window with almost no elapsed time.
            float s = Mathf.Max(0.01f, _ms / 1000f);
            int gc = GC.CollectionCount(0);
            long mem = GC.GetTotalMemory(false);
            // Memory is shown in MiB (÷ 1048576), and its growth in KiB per second of the window.
            _texto = I18n.Tr.Get("core_perf_overlay",
                _frames / s, _ms / Mathf.Max(1f, _frames), _peor, gc - _gc0,
                mem / 1048576f, Mathf.Max(0f, (mem - _mem0) / 1024f / s),
                Perf.VfxActivos, Perf.VfxLibres, Perf.VfxReusados, Perf.VfxCreados,
                LucesMagicas.Activas, LucesMagicas.Total);
            _gc0 = gc; _mem0 = mem;
            _frames = 0; _ms = 0; _peor = 0;
            _medT = Time.unscaledTime + 1f;
        }

        private void OnGUI()
        {
            // With layout off, only the Repaint event is drawn and no Layout pass is made for this
            // component.
            useGUILayout = false; // Unity ya no escanea el GUI de ESTE componente
            if (!Perf.Mostrar || Event.current.type != EventType.Repaint) return;
            // el estilo se crea UNA vez
            if (_estilo == null) _estilo = new GUIStyle(GUI.skin.box)
            {
                alignment = TextAnchor.UpperLeft, fontSize = 14, richText = false
            };
            GUI.Box(new Rect(10, 10, 330, 140), _texto, _estilo);
        }
    }

    /// <summary>`mt_perf` para mostrar u ocultar el medidor de rendimiento de MT.</summary>
    public class PerfCommand : ConsoleCommand
    {
        public override string Name => "mt_perf";
        public override string Help => "Toggle the performance meter (FPS, GC, effects, lights)";
        public override void Run(string[] args) => Perf.Mostrar = !Perf.Mostrar;
    }

    /// <summary>Texturas estándar del mod.</summary>
    public static class Texturas
    {
        private static Texture2D _punto;
        /// <summary>Círculo blanco con borde suave (para sprites de luz y anillos, sin assets).</summary>
        public static Texture2D Punto()
        {
            if (_punto != null) return _punto;
            _punto = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "MT_Punto", hideFlags = HideFlags.HideAndDontSave };
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // The centre 15.5 lies between the middle pixels, and d is measured in radii.
                    // Squaring the alpha softens the edge: at d = 0.5 the alpha is 0.25.
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 16f;
                    float a = Mathf.Clamp01(1f - d);
                    _punto.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
                }
            _punto.Apply();
            return _punto;
        }
    }
}
