using UnityEngine;
using UnityEngine.Rendering;
using PRIRONOR.Core.Vfx;

namespace PRIRONOR.Espada {
    // Recursos compartidos de los efectos de combate: el material del tajo traído del asset
    // bundle, los materiales de partícula y de línea, una sola PropertyBlock, y las utilidades
    // de arco, línea y partículas.
    internal static class TajoRecursos {
        internal static readonly int Progress = Shader.PropertyToID("_Progress");
        internal static readonly int ColorId = Shader.PropertyToID("_Color");
        internal static readonly int Arc = Shader.PropertyToID("_Arc");
        internal static readonly int Width = Shader.PropertyToID("_Width");
        internal static readonly int Trail = Shader.PropertyToID("_Trail");
        internal static readonly int Intensity = Shader.PropertyToID("_Intensity");
        internal static readonly int Radius = Shader.PropertyToID("_Radius");

        // Capas que cuentan como obstáculo para los efectos: suelo, piezas y vehículos.
        internal static readonly int Obstaculos = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

        // El material del tajo: se busca una sola vez en el bundle.
        private static Material _tajo;
        internal static Material Tajo {
            get {
                // The flag makes the bundle lookup happen only once, even when it fails. A missing
                // material then stays null, and Arco returns null.
                if (!_probado) {
                    _probado = true;
                    _tajo = MTBundle.Material("MT_Tajo");
                    // These flags keep the shared material from being saved with a scene or freed
                    // when unused assets are unloaded.
                    if (_tajo != null) _tajo.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
                }
                return _tajo;
            }
        }

        // Plantilla tomada de los efectos del juego: copia los shaders de partícula ya
        // configurados en vez de fiarse del nombre.
        private static Material _particula;
        private static Material _linea;
        private static Material _plantilla;
        private static bool _probado, _plantillaProbada;
        private static MaterialPropertyBlock _bloque;

        // Modo ligero de los efectos: cada línea lo consulta al nacer y marca su nodo, así que
        // un efecto que sigue vivo no cambia de modo.
        internal static bool Fino;

        private static Material Plantilla() {
            if (_plantillaProbada) return _plantilla;
            // Before ZNetScene exists no prefab can be looked up. The search is then left untried,
            // so a later call can retry it.
            if (ZNetScene.instance == null) return null;
            // From here on the search counts as done. If no candidate has a textured particle
            // material, later calls return null without searching again.
            _plantillaProbada = true;
            string[] candidatos = { "fx_fireball_staff_explosion", "vfx_Potion_health_medium", "fx_DvergerMage_Support_hit" };
            foreach (string nombre in candidatos) {
                GameObject prefab = ZNetScene.instance.GetPrefab(nombre);
                if (prefab == null) continue;
                foreach (var renderer in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true)) {
                    // Only a material that already has a texture is accepted, so the copy keeps a
                    // working particle setup.
                    if (renderer.sharedMaterial != null && renderer.sharedMaterial.mainTexture != null)
                        return _plantilla = renderer.sharedMaterial;
                }
            }
            return null;
        }

        private static Material Nuevo(Texture2D tex) {
            Material plantilla = Plantilla();
            Material mat;
            // A copy is made so the game's own prefab material is never changed.
            if (plantilla != null) mat = new Material(plantilla);
            else {
                // If neither shader exists, no material is made, and callers get null.
                Shader sh = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default");
                if (sh == null) return null;
                mat = new Material(sh);
            }
            mat.mainTexture = tex;
            mat.hideFlags = HideFlags.HideAndDontSave | HideFlags.DontUnloadUnusedAsset;
            // Legacy particle shaders double the tint, so 0.5 grey leaves the texture colour
            // unchanged.
            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            return mat;
        }

        internal static Material Particula {
            get {
                if (_particula != null) return _particula;
                // A null result is not cached, so creation is tried again on the next access.
                return _particula = Nuevo(Texturas.Punto());
            }
        }

        internal static Material Linea {
            get {
                if (_linea != null) return _linea;
                return _linea = Nuevo(Texture2D.whiteTexture);
            }
        }

        // Una sola PropertyBlock reusada: los efectos se crean de uno en uno, en el hilo
        // principal, así que el MaterialPropertyBlock se borra y se reusa sin chocar con nada.
        internal static MaterialPropertyBlock Bloque {
            get { return _bloque ?? (_bloque = new MaterialPropertyBlock()); }
        }

        // Un arco primitivo del tajo, o null si no hay material.
        internal static MeshRenderer Arco(Transform padre, string nombre) {
            if (Tajo == null) return null;
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The quad's collider is removed so the effect takes no part in physics or hits.
            Object.Destroy(go.GetComponent<Collider>());
            go.name = nombre;
            go.transform.SetParent(padre, false);
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = Tajo;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return mr;
        }

        // Parámetros del arco por instancia.
        internal static void Pintar(MeshRenderer mr, Color c, float progreso, float arco, float grosor, float estela, float intensidad, float radio = 0.45f) {
            if (mr == null) return;
            MaterialPropertyBlock mpb = Bloque;
            // The block is shared, so it is cleared before each use. SetPropertyBlock copies its
            // values, so reusing the block later does not change this renderer.
            mpb.Clear();
            mpb.SetColor(ColorId, c);
            mpb.SetFloat(Progress, progreso);
            mpb.SetFloat(Arc, arco);
            mpb.SetFloat(Width, grosor);
            mpb.SetFloat(Trail, estela);
            mpb.SetFloat(Intensity, intensidad);
            mpb.SetFloat(Radius, radio);
            mr.SetPropertyBlock(mpb);
        }

        // Línea de viento. Si el modo ligero está activo o el nodo ya está marcado, la línea
        // nace fina y la raíz del nodo queda marcada.
        internal static LineRenderer NuevaLinea(Transform padre, bool mundo, AnimationCurve ancho) {
            GameObject go = new GameObject("MT_LineaViento");
            go.transform.SetParent(padre, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            // The mark goes on the root, so every later line under the same hierarchy is also
            // thin, even after Fino is turned off.
            if (padre != null && (Fino || padre.GetComponentInParent<MarcaFina>() != null)) {
                var nodo = padre.root.gameObject;
                if (nodo.GetComponent<MarcaFina>() == null) nodo.AddComponent<MarcaFina>();
                go.AddComponent<LineaFina>();
            }
            lr.sharedMaterial = Linea;
            lr.useWorldSpace = mundo;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.numCapVertices = 3;
            lr.widthCurve = ancho;
            // Zero points draw nothing until the caller fills the line.
            lr.positionCount = 0;
            return lr;
        }

        // Transparente en el inicio, color aclarado y alfa a en el final.
        internal static void Colorear(LineRenderer lr, Color c, float a) {
            lr.startColor = new Color(c.r, c.g, c.b, 0f);
            // Example: pure blue (0,0,1) ends as (0.35,0.35,1) with alpha a.
            lr.endColor = new Color(
                Mathf.Lerp(c.r, 1f, 0.35f), Mathf.Lerp(c.g, 1f, 0.35f), Mathf.Lerp(c.b, 1f, 0.35f), a);
        }

        // Sistema de partículas sin emisión propia, con las curvas de color y tamaño de la vida
        // de una partícula. Cuelga del nodo del efecto y se alimenta con Emitir.
        internal static ParticleSystem Particulas(Transform padre, Color c, float vida, float tam, int max, float gravedad = 0f) {
            GameObject go = new GameObject("MT_TajoParticulas");
            go.transform.SetParent(padre, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before it is configured, because main.duration
            // cannot be set while it is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 5f;
            // Example: vida 0.5 gives lifetimes between 0.3 and 0.5 s; tam works the same way for
            // size.
            main.startLifetime = new ParticleSystem.MinMaxCurve(vida * 0.6f, vida);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(tam * 0.6f, tam);
            main.startColor = c;
            main.maxParticles = max;
            // World space keeps emitted particles where they were born when the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = gravedad;
            var emission = ps.emission;
            // With a zero rate, only Emitir creates particles.
            emission.rateOverTime = 0f;
            var shape = ps.shape;   // apagado: se emite con Emitir explícito
            shape.enabled = false;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(c, 0.25f),
                new GradientColorKey(c, 1f)
            }, new[] {
                new GradientAlphaKey(0.95f, 0f),
                new GradientAlphaKey(0.6f, 0.5f),
                new GradientAlphaKey(0f, 1f)
            });
            col.color = g;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Each particle shrinks linearly to 30% of its start size by the end of its life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = Particula;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
            return ps;
        }

        internal static void Emitir(ParticleSystem ps, Vector3 pos, Vector3 vel, int n = 1) {
            if (ps == null) return;
            var emit = new ParticleSystem.EmitParams {
                position = pos,
                velocity = vel,
                applyShapeToPosition = false
            };
            ps.Emit(emit, n);
        }
    }
}
