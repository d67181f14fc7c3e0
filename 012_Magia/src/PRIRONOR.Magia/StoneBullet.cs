using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core.Touki;
using UnityEngine;

namespace PRIRONOR.Magia
{
    // El Golpe de piedra: un cono de roca que se lanza como proyectil. Lo que se guarda
    // es su calor, un grado del que salen el color y el giro del visual.
    public static class StoneBullet
    {
        public const string PrefabName = "MT_BalaPiedra";
        /// <summary>
        /// Stored in the projectile's ZDO and read both by the visual every frame and by the hit
        /// patch.
        /// </summary>
        internal static readonly int HeatKey = "MT_StoneHeat".GetStableHashCode();

        private static Mesh _mesh;
        private static Material[] _materials;

        // Al estar disponibles los prefabs del juego.
        public static void Register()
        {
            // Removed before any early return, so registration is tried only once. A missing model
            // or source prefab leaves no prefab and is not retried.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            string path = System.IO.Path.Combine(MTMagiaPlugin.ModelDir, "bala_piedra_cono.obj");
            _mesh = ObjModel.Load(path, out List<string> names);
            if (_mesh == null) { MTMagiaPlugin.Log.LogError("Falta el modelo: " + path); return; }

            GameObject source = PrefabManager.Instance.GetPrefab("troll_throw_projectile");
            if (source == null) return;
            Material shared = source.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
            _materials = ObjModel.Materials(names, shared, System.IO.Path.ChangeExtension(path, ".mtl"));
            // Needed so the _EmissionColor set by StoneBulletVisual actually glows.
            foreach (Material m in _materials) m.EnableKeyword("_EMISSION");

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, source);
            // Los renderers heredados del proyectil del trol se apagan.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            // La entidad que viaja apenas mide (esfera de impacto); el visual de abajo hace de cono.
            Projectile projectile = prefab.GetComponent<Projectile>();
            // Without gravity the cone flies straight.
            projectile.m_gravity = 0;
            // The projectile does not rotate the visual; StoneBulletVisual spins it on local Z by
            // heat.
            projectile.m_rotateVisual = 0;
            projectile.m_rotateVisualY = 0;
            projectile.m_rotateVisualZ = 0;
            projectile.m_rayRadius = 0.15f;
            projectile.m_aoe = 0;
            projectile.m_ttl = 8;
            // Nothing spawns on hit; the impact effects come from StoneBulletHitPatch.
            projectile.m_spawnOnHit = null;
            // Visual propio: cada clon lleva el suyo.
            projectile.m_visual = AddVisual(prefab.transform).gameObject;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }

        // Cono delante de la mirada. Vale para el visual de la bala y para su muestra de carga.
        public static StoneBulletVisual AddVisual(Transform parent = null)
        {
            // Returns null until Register has loaded the mesh, so callers must handle null.
            if (_mesh == null) return null;
            GameObject visual = new GameObject("MT_ConoPiedra");
            visual.transform.SetParent(parent, false);
            visual.AddComponent<MeshFilter>().sharedMesh = _mesh;
            visual.AddComponent<MeshRenderer>().sharedMaterials = _materials;
            return visual.AddComponent<StoneBulletVisual>();
        }

        // Desde la altura de carga, desplazado a un lado y por delante de la mirada. Las
        // paredes acortan ambos desplazamientos, y nunca queda pegado al suelo.
        public static Vector3 Origin(Player p)
        {
            Vector3 origen = p.transform.position + Vector3.up * MTMagiaPlugin.CargaVistaAltura.Value;
            Vector3 fwd = Vector3.ProjectOnPlane(GameCamera.instance != null
                ? GameCamera.instance.transform.forward : p.transform.forward, Vector3.up);
            // A camera looking straight up or down projects to almost zero, so the player's
            // forward is used instead.
            Vector3 dir = fwd.sqrMagnitude > 0.001f ? fwd.normalized : p.transform.forward;
            // Right-hand side of dir, which is the direction of the side offset.
            Vector3 der = Vector3.Cross(Vector3.up, dir);

            float lado = MTMagiaPlugin.CargaVistaLado.Value;
            int homogeneo = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            // The cast reaches 0.2 past the offset, and a hit keeps 0.3 clear of the wall. With an
            // offset of 0.5 and a wall at 0.4, the offset becomes 0.1; a wall nearer than 0.3
            // gives 0.
            if (Physics.Raycast(origen, der, out RaycastHit ah, lado + 0.2f, homogeneo, QueryTriggerInteraction.Ignore))
                lado = Mathf.Max(0f, ah.distance - 0.3f);
            origen += der * lado;

            // Hacia delante, algo inclinado con la cámara pero acotado, y sin atravesar
            // lo que haya delante.
            float alal = MTMagiaPlugin.CargaVistaDistancia.Value;
            // Camera pitch is clamped to [-0.2, 0.6] and halved, so the tilt is at most 0.3 up or
            // 0.1 down before normalizing.
            float atope = GameCamera.instance != null
                ? Mathf.Clamp(GameCamera.instance.transform.forward.y, -0.2f, 0.6f) * 0.5f : 0f;
            Vector3 arriba = (dir + Vector3.up * atope).normalized;
            if (Physics.Raycast(origen, arriba, out RaycastHit rc, alal + 0.2f, homogeneo, QueryTriggerInteraction.Ignore))
                origen += arriba * Mathf.Max(0f, rc.distance - 0.3f);
            else
                origen += arriba * alal;

            // The cast starts 2 above and reaches 4 down, so it finds ground up to 2 above or
            // below. The point stays at least 1.2 over that ground.
            if (Physics.Raycast(origen + Vector3.up * 2f, Vector3.down, out RaycastHit sangre, 4f, homogeneo, QueryTriggerInteraction.Ignore))
                origen.y = Mathf.Max(origen.y, sangre.point.y + 1.2f);
            return origen;
        }
    }

    public class StoneBulletVisual : MonoBehaviour
    {
        public float Heat;
        private Renderer _renderer;
        private MaterialPropertyBlock _properties;
        private ZNetView _view;
        private readonly LineRenderer[] _espirales = new LineRenderer[3];  // espiral del giro
        private Material _matEspiral;

        private void Awake()
        {
            _renderer = GetComponent<Renderer>();
            _properties = new MaterialPropertyBlock();
            // With no ZNetView in the parents, Heat keeps whatever value is assigned to the public
            // field.
            _view = GetComponentInParent<ZNetView>();
            // Espirales heredadas de un clon: no llevan el material propio, se destruyen.
            foreach (Transform c in transform)
                if (c.name.StartsWith("MT_EspiralPiedra_")) Destroy(c.gameObject);
            // When disabled, _matEspiral stays null and Update skips the spirals.
            if (!MTMagiaPlugin.EfectosPropios.Value) return;   // efectos propios (config)
            // Material propio (blanco y transparente), teñido después según el calor.
            _matEspiral = Vfx.NewMaterial(Texture2D.whiteTexture, new Color(1f, 1f, 1f, 0f));
            for (int e = 0; e < _espirales.Length; e++)
            {
                // Cada espiral en un hijo propio: un LineRenderer no puede compartir objeto
                // con el MeshRenderer del cono.
                GameObject wrap = new GameObject("MT_EspiralPiedra_" + e);
                wrap.transform.SetParent(transform, false);
                LineRenderer lr = wrap.AddComponent<LineRenderer>();
                lr.sharedMaterial = _matEspiral;
                lr.useWorldSpace = false;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.enabled = false;      // fuera de carga no se dibuja
                lr.widthMultiplier = 0f;
                int puntos = 24;
                lr.positionCount = puntos;
                for (int i = 0; i < puntos; i++)
                {
                    float u = i / (float)(puntos - 1);
                    // The three spirals are offset by a third of a turn each. Each winds 0.6 of a
                    // turn from base to tip.
                    float angulo = e * Mathf.PI * 2f / _espirales.Length + u * Mathf.PI * 1.2f;
                    // De ancha en la base (0.42) a cerrada en la punta (0.18).
                    float radio = Mathf.Lerp(0.42f, 0.18f, u);
                    lr.SetPosition(i, new Vector3(Mathf.Cos(angulo) * radio, Mathf.Sin(angulo) * radio, Mathf.Lerp(-0.7f, 0.25f, u)));
                }
                lr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.01f), new Keyframe(.5f, 0.05f), new Keyframe(1f, 0.005f));
                _espirales[e] = lr;
            }
        }

        private void OnDestroy()
        {
            // El material es de instancia: sin esto cada cambio de escena lo deja huérfano.
            if (_matEspiral != null) Destroy(_matEspiral);
        }

        private void Update()
        {
            // El calor tiñe el cono de rojo y acelera el giro.
            if (_view != null && _view.IsValid()) Heat = _view.GetZDO().GetFloat(StoneBullet.HeatKey, 0f);
            // Only a parented visual spins. Speed ranges from 100 deg/s when cold to 1800 deg/s,
            // or five turns per second, at Heat 1.
            if (transform.parent != null)
                transform.Rotate(0f, 0f, Mathf.Lerp(100f, 1800f, Heat) * Time.deltaTime, Space.Self);
            _properties.SetColor("_Color", Color.Lerp(new Color(.36f, .33f, .29f), new Color(1f, .07f, .015f), Heat));
            _properties.SetColor("_EmissionColor", new Color(1f, .035f, .005f) * Heat * 3f);
            _renderer.SetPropertyBlock(_properties);
            // La espiral solo durante la carga; color e intensidad suben con el calor. Se
            // amortigua la entrada para que aparezca suave.
            if (_matEspiral != null)
            {
                Color hilo = Color.Lerp(new Color(.85f, .78f, .65f), new Color(1f, .35f, .08f), Heat);
                // t goes from 0 at Heat 0.02 to 1 at 0.4 and is eased out. Heat 0.21 gives t 0.5
                // and suave 0.75.
                float t = Mathf.InverseLerp(0.02f, 0.4f, Heat);
                float suave = 1f - (1f - t) * (1f - t);
                float grosor = Mathf.Lerp(0.55f, 0.95f, Heat);
                // Alpha flickers by up to 15% at 20 rad/s.
                hilo.a = grosor * suave * (0.85f + 0.15f * Mathf.Sin(Time.time * 20f));
                _matEspiral.color = hilo;
                // Los shaders con _TintColor lo usan en vez de .color: se iguala el matiz,
                // a la mitad de fuerza.
                if (_matEspiral.HasProperty("_TintColor")) _matEspiral.SetColor("_TintColor", hilo * 0.5f);
                float rala = Mathf.Lerp(0.6f, 1.4f, Heat) * suave;
                float gira = Mathf.Lerp(0.85f, 1.2f, Heat);
                foreach (LineRenderer lr in _espirales)
                {
                    if (lr == null) continue;
                    // Below 0.01 the spirals are hidden, so a cold cone draws none.
                    lr.enabled = suave > 0.01f;
                    lr.widthMultiplier = rala;       // se afina al desvanecerse
                    // Se abre con el calor.
                    lr.transform.localScale = new Vector3(gira, gira, 1f);
                }
            }
        }
    }

    /// <summary>
    /// Runs after every Projectile.OnHit. The name prefix also matches clones of the prefab.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Projectile), "OnHit")]
    public static class StoneBulletHitPatch
    {
        private static void Postfix(Projectile __instance, Vector3 hitPoint)
        {
            if (__instance == null
                || !__instance.name.StartsWith(StoneBullet.PrefabName)) return;
            ZDO zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
            // El cono se rompe en tierra; si iba caliente, además estalla en fuego.
            float heat = zdo != null ? zdo.GetFloat(StoneBullet.HeatKey, 0f) : 0f;
            // At Heat 1 the two sizes are 1.0 and 1.5.
            Particulas.Tierra(hitPoint, 0.6f + 0.4f * heat, 0.9f + 0.6f * heat);
            if (heat > 0.8f) Fx.Visual("vfx_FireballHit", hitPoint, 0.35f);
        }
    }
}
