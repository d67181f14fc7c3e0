/*
 * Draws a fading trail of ghost copies of the player. SpawnTrail looks up a transparent shader
 * once and keeps the result in static fields. It then places five ghosts along the path from start
 * to end. Each ghost holds baked copies of the player's visible skinned meshes, each with its own
 * material. Each ghost's Update fades its materials over 0.35 seconds and then destroys its
 * meshes, its materials and itself.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace PRIRONOR.Paso
{
    /// <summary>
    /// Silueta residual: copias horneadas de las mallas del jugador (nunca toca las suyas).
    /// Material resuelto en ejecución con Shader.Find entre varios candidatos;
    /// si no hay ninguno, no se dibujan (asset pendiente "A-P1").
    /// </summary>
    public class Afterimage : MonoBehaviour
    {
        private const float FadeSeconds = 0.35f;
        private const int Copies = 5;
        private static readonly string[] ShaderCandidates =
        {
            "Legacy Shaders/Particles/Alpha Blended", "Sprites/Default",
            "Particles/Standard Unlit", "Unlit/Transparent"
        };

        private static Shader _shader;
        /// <summary>
        /// A search that fails is not retried, so later calls return false without calling
        /// Shader.Find again.
        /// </summary>
        private static bool _searched;

        private Material[] _materials;
        private float _age;
        private Color _color;

        public static void SpawnTrail(Player p, Vector3 start, Vector3 end, Color color)
        {
            if (!FindShader()) return;
            SkinnedMeshRenderer[] renderers = p.GetComponentsInChildren<SkinnedMeshRenderer>();
            // The offset keeps each ghost placed relative to the player's root, so start and end
            // may be any points; when start is the player's position, the offset is zero.
            Vector3 offset = p.transform.position - start;
            for (int i = 0; i < Copies; i++)
            {
                // Ghosts sit at fractions 0, 0.2, 0.4, 0.6 and 0.8 of the path, so none reaches
                // end. Their alpha is multiplied by 1, 0.8, 0.6, 0.4 and 0.2.
                Vector3 pos = Vector3.Lerp(start, end, i / (float)Copies) + offset;
                Spawn(renderers, p.transform, pos, color * new Color(1, 1, 1, 1f - i / (float)Copies));
            }
        }

        private static bool FindShader()
        {
            if (_searched) return _shader != null;
            _searched = true;
            foreach (string name in ShaderCandidates)
            {
                _shader = Shader.Find(name);
                if (_shader != null) break;
            }
            if (_shader == null)
                BepInEx.Logging.Logger.CreateLogSource("MT Paso").LogWarning("No hay shader transparente para las siluetas (asset A-P1 pendiente).");
            return _shader != null;
        }

        private static void Spawn(SkinnedMeshRenderer[] renderers, Transform root, Vector3 rootPos, Color color)
        {
            GameObject ghost = new GameObject("MT_Afterimage");
            ghost.transform.SetPositionAndRotation(rootPos, root.rotation);
            Afterimage img = ghost.AddComponent<Afterimage>();
            img._color = color;
            List<Material> mats = new List<Material>();
            foreach (SkinnedMeshRenderer smr in renderers)
            {
                // Hidden or meshless renderers are skipped, so a ghost may have fewer parts than
                // the player, or none.
                if (!smr.enabled || !smr.gameObject.activeInHierarchy || smr.sharedMesh == null) continue;
                Mesh mesh = new Mesh();
                // Baking freezes the current animated pose into a new mesh that this ghost owns.
                smr.BakeMesh(mesh);
                GameObject part = new GameObject("part");
                part.transform.SetParent(ghost.transform, false);
                // Parts are stored in the root's local space, so placing the ghost at rootPos with
                // the root's rotation rebuilds the player's layout.
                part.transform.localPosition = root.InverseTransformPoint(smr.transform.position);
                part.transform.localRotation = Quaternion.Inverse(root.rotation) * smr.transform.rotation;
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                Material m = new Material(_shader) { color = color };
                part.AddComponent<MeshRenderer>().sharedMaterial = m;
                mats.Add(m);
            }
            img._materials = mats.ToArray();
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // For example, at an age of 0.175 seconds alpha is 0.5, and from 0.35 seconds on it is
            // 0.
            float alpha = Mathf.Clamp01(1f - _age / FadeSeconds);
            foreach (Material m in _materials)
                // El alfa del color de configuración ES la transparencia de cada copia.
                m.color = new Color(_color.r, _color.g, _color.b, _color.a * alpha);
            if (_age >= FadeSeconds)
            {
                // Meshes and materials made with new are separate assets, so each one is destroyed
                // along with the object.
                foreach (MeshFilter mf in GetComponentsInChildren<MeshFilter>()) Destroy(mf.sharedMesh);
                foreach (Material m in _materials) Destroy(m);
                Destroy(gameObject);
            }
        }
    }
}
