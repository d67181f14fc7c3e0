using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace PRIRONOR.Core.Vfx
{
    // Los efectos que vienen ya compilados de Unity, en un paquete guardado en la carpeta
    // del plugin. Sin el paquete, esos efectos no se muestran; todo lo demás sigue igual.
    public static class MTBundle
    {
        private static AssetBundle _bundle;

        public static void Load(string pluginDir)
        {
            string path = Path.Combine(pluginDir, "Bundles", "mt_vfx");
            // Without the file, _bundle stays null, so every later material lookup returns null
            // and the rest of the game is unaffected.
            if (!File.Exists(path))
            {
                MTCorePlugin.Log.LogWarning($"No está el paquete de efectos: {path}");
                return;
            }
            // Se carga desde memoria; si falla, desde archivo.
            try { _bundle = AssetBundle.LoadFromMemory(File.ReadAllBytes(path)); }
            catch (System.Exception e)
            {
                MTCorePlugin.Log.LogWarning($"Error al cargar mt_vfx desde memoria, intentando LoadFromFile: {e.Message}");
                _bundle = AssetBundle.LoadFromFile(path);
            }
            if (_bundle == null) { MTCorePlugin.Log.LogWarning("No se pudo cargar mt_vfx"); return; }
            // Asset names come as full paths; only the bare name without extension is logged,
            // which is the form Base expects.
            var nombres = _bundle.GetAllAssetNames().Where(n => n.EndsWith(".mat")).Select(Path.GetFileNameWithoutExtension);
            MTCorePlugin.Log.LogInfo($"Paquete de efectos mt_vfx cargado. Materiales: {string.Join(", ", nombres.ToArray())}");
        }

        private static readonly HashSet<string> _avisados = new HashSet<string>();
        private static readonly Dictionary<string, Material> _base = new Dictionary<string, Material>();

        private static Material Base(string name)
        {
            // Null results are cached too, so a missing material is asked of the bundle only once.
            if (_base.TryGetValue(name, out var m)) return m;
            m = _bundle != null ? _bundle.LoadAsset<Material>(name) : null;
            _base[name] = m;
            return m;
        }

        // La primera vez que un shader nace, Unity lo compila en el momento y el tirón salía
        // pegado al efecto que disparaba justo entonces. Aquí se montan todos los materiales
        // del paquete sobre la cámara unos frames (son casi invisibles)
        // y se tiran: los pipelines se quedan calientes y el efecto sale sin tirón.
        public static System.Collections.IEnumerator Calentar()
        {
            if (_bundle == null) yield break;
            Camera cam = Camera.main;
            if (cam == null) yield break;
            var objetos = new System.Collections.Generic.List<GameObject>();
            foreach (var n in _bundle.GetAllAssetNames())
            {
                if (!n.EndsWith(".mat")) continue;
                Material m = Base(Path.GetFileNameWithoutExtension(n));
                // This is the same check Material() applies, so an unsupported shader is never put
                // on screen here either.
                if (m == null || m.shader == null || !m.shader.isSupported) continue;
                GameObject g = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The collider is removed so the temporary quad never collides with anything.
                Object.Destroy(g.GetComponent<Collider>());
                g.name = "MT_Calentar";
                g.transform.SetParent(cam.transform, false);
                // The quad sits just past the near clip plane and is scaled to 0.001, so it is
                // drawn without being clipped or noticed.
                g.transform.localPosition = new Vector3(0f, 0f, cam.nearClipPlane + 0.05f);
                g.transform.localScale = Vector3.one * 0.001f;
                g.GetComponent<MeshRenderer>().sharedMaterial = m;
                objetos.Add(g);
            }
            // It is kept for three rendered frames before being destroyed.
            for (int i = 0; i < 3; i++) yield return null;
            foreach (GameObject g in objetos) if (g != null) Object.Destroy(g);
            MTCorePlugin.Log.LogInfo($"Shaders de efectos precalentados: {objetos.Count}");
        }

        // Copia para un efecto concreto (cada instancia maneja sus parámetros sin pisar a las demás).
        public static Material Material(string name)
        {
            Material saved = Base(name);
            if (saved == null)
            {
                // Un aviso por material, no uno por frame.
                if (_avisados.Add(name)) MTCorePlugin.Log.LogWarning(_bundle == null
                    ? $"No se puede usar el material {name}: el paquete mt_vfx no está cargado"
                    : $"No se encontró el material {name} en mt_vfx");
                return null;
            }
            // Un shader que no funciona en este equipo no se usa; se avisa una vez con su nombre.
            if (saved.shader == null || !saved.shader.isSupported)
            {
                if (_avisados.Add(name)) MTCorePlugin.Log.LogWarning($"El shader del material {name} ({(saved.shader != null ? saved.shader.name : "ninguno")}) no funciona en este equipo");
                return null;
            }
            // Failures and successes share one set. Because Base caches its result, each name logs
            // exactly once, whichever way it went.
            if (_avisados.Add(name)) MTCorePlugin.Log.LogInfo($"Efecto {name} listo (shader {saved.shader.name})");
            // Every call returns a new copy, and the caller owns it.
            return new Material(saved);
        }
    }

    // El aura: copias de cada malla con piel del personaje, todas con el material del aura.
    public class ToukiAura : MonoBehaviour
    {
        public Character Para;

        private Material _aura;
        private readonly Dictionary<SkinnedMeshRenderer, SkinnedMeshRenderer> _copies = new Dictionary<SkinnedMeshRenderer, SkinnedMeshRenderer>();
        private readonly List<SkinnedMeshRenderer> _muertos = new List<SkinnedMeshRenderer>();
        private readonly List<SkinnedMeshRenderer> _piezas = new List<SkinnedMeshRenderer>();
        private float _check;
        private const string CopyName = "MT_AuraCopia";

        private void Update()
        {
            float keep = ToukiVisual.Leer(Para, out var p, out bool act, out int nivel, out float duracion);

            float level = CoreConfig.AuraVisible.Value ? keep : 0f;
            // When inactive and the passive aura is off, nothing is shown.
            if (!act && !CoreConfig.AuraPasiva.Value) level = 0f;          // OFF: todo parado
            // The copies are destroyed, not hidden. They are built again once the level rises
            // above zero.
            if (level <= 0f) { Clear(); return; }
            if (_aura == null)
            {
                _aura = MTBundle.Material("MT_ToukiAura");
                // While the material is missing, this is retried every frame; Material() warns
                // only the first time.
                if (_aura == null) return;
                // Thickness and fill are read only when the material is created. Later config
                // changes do not reach it.
                _aura.SetFloat("_Thickness", CoreConfig.AuraGrosor.Value);
                _aura.SetFloat("_EdgePower", 2.2f);
                _aura.SetFloat("_Fill", CoreConfig.AuraRelleno.Value);
            }
            // For example, nivel 2, active, duracion 1 gives (1.2 + 0.3) × 1 × 1 = 1.5. Inactive,
            // it gives 1.5 × 0.4 = 0.6.
            _aura.SetFloat("_Intensity", (1.2f + 0.15f * nivel) * (act ? 1f : 0.4f) * duracion);

            // Las copias se comprueban dos veces por segundo, no cada frame; si una copia
            // o su original desaparece, se quita y se crea de nuevo.
            _check -= Time.deltaTime;
            if (_check > 0f) return;
            _check = 0.5f;

            _muertos.Clear();
            foreach (var par in _copies)
                if (par.Key == null || par.Value == null) _muertos.Add(par.Key);
            foreach (var k in _muertos)
            {
                if (_copies[k] != null) Object.Destroy(_copies[k].gameObject);
                _copies.Remove(k);
            }
            p.GetComponentsInChildren<SkinnedMeshRenderer>(_piezas);
            foreach (var r in _piezas)
            {
                // Our own copies live under the same parents and would be found again; they are
                // skipped, along with meshless renderers and ones already copied.
                if (r.name == CopyName || r.sharedMesh == null || _copies.ContainsKey(r)) continue;
                var go = new GameObject(CopyName) { layer = r.gameObject.layer };
                // The copy takes the same parent and local transform, so it lies exactly over the
                // original.
                go.transform.SetParent(r.transform.parent, false);
                go.transform.localPosition = r.transform.localPosition;
                go.transform.localRotation = r.transform.localRotation;
                go.transform.localScale = r.transform.localScale;
                var c = go.AddComponent<SkinnedMeshRenderer>();
                c.sharedMesh = r.sharedMesh;
                // Sharing the bones makes the copy deform with the animation.
                c.bones = r.bones;
                c.rootBone = r.rootBone;
                c.updateWhenOffscreen = false;
                // El aura sobresale hacia fuera: sin ampliar los bounds, el recorte se la tragaba.
                var b = r.localBounds;
                // Expand grows the total size by 0.3 on each axis, which is 0.15 per side.
                b.Expand(0.3f);
                c.localBounds = b;
                c.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                c.receiveShadows = false;
                // Las mismas ranuras del original, todas con el aura.
                c.sharedMaterials = Enumerable.Repeat(_aura, r.sharedMesh.subMeshCount).ToArray();
                _copies[r] = c;
            }
            foreach (var par in _copies)
                par.Value.enabled = par.Key.enabled && par.Key.gameObject.activeInHierarchy;
        }

        private void Clear()
        {
            if (_copies.Count == 0) return;
            foreach (var c in _copies.Values)
                if (c != null) Object.Destroy(c.gameObject);
            _copies.Clear();
        }
    }

    // Luz en las manos: una esfera por mano, con el material y el pulso del aura.
    public class ToukiPunos : MonoBehaviour
    {
        public Character Para;

        private Material _mat;
        private GameObject _l, _r;
        private Character _for;

        private void Update()
        {
            float keep = ToukiVisual.Leer(Para, out var p, out bool act, out int nivel, out float duracion);

            float level = CoreConfig.AuraPunos.Value ? keep : 0f;
            // When the character changes, the old orbs are destroyed and rebuilt on the new hands.
            if (p != _for) { Clear(); _for = p; }
            // When the level is zero, the orbs are hidden but kept.
            if (level <= 0f) { Show(false); return; }
            // This is its own copy of the material, separate from the aura's, so the two
            // intensities do not overwrite each other.
            if (_mat == null) _mat = MTBundle.Material("MT_ToukiAura");
            if (_mat == null) return;
            if (_l == null || _r == null)
            {
                // Sin VisEquipment o sin alguna de las manos, no hay dónde poner la esfera; se reintenta en el siguiente cuadro.
                var ve = p.GetComponent<VisEquipment>();
                if (ve == null || ve.m_leftHand == null || ve.m_rightHand == null) return;
                // Clear first, so a leftover orb does not survive when only one hand was missing.
                Clear();
                _l = Orb(ve.m_leftHand);
                _r = Orb(ve.m_rightHand);
            }
            // Same formula as the aura's intensity.
            _mat.SetFloat("_Intensity", (1.2f + 0.15f * nivel) * (act ? 1f : 0.4f) * duracion);
            Show(true);
        }

        private GameObject Orb(Transform hand)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(g.GetComponent<Collider>());
            g.name = "MT_ToukiPuno";
            g.transform.SetParent(hand, false);
            float s = CoreConfig.AuraManosTamano.Value;
            // For example, s = 0.1 gives a scale of 0.1, 0.1, 0.13.
            g.transform.localScale = new Vector3(s, s, s * 1.3f);         // algo estirado a lo largo de la muñeca
            var rend = g.GetComponent<MeshRenderer>();
            rend.sharedMaterial = _mat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            return g;
        }

        private void Show(bool on)
        {
            if (_l != null && _l.activeSelf != on) _l.SetActive(on);
            if (_r != null && _r.activeSelf != on) _r.SetActive(on);
        }

        private void Clear()
        {
            if (_l != null) Object.Destroy(_l);
            if (_r != null) Object.Destroy(_r);
            _l = _r = null;
        }
    }
}
