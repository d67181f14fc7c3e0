/*
 * Makes fading, see-through copies of a character's skinned meshes along a path. SpawnTrail checks
 * a cached shader and a global cap, then calls Spawn once per copy. Spawn bakes each visible
 * renderer under a holder with an Afterimage, which fades its materials in Update and destroys
 * everything at the end. The static live counter links both halves: Spawn raises it and Update
 * lowers it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Paso
{
    // Silueta que deja el personaje al pasar. No está modelada a mano: es una copia del mesh
    // actual con Mesh.BakeMesh (prendas y pose incluidas), semitransparente y que se desvanece.
    // Siempre son 3 imágenes escalonadas y cada una dura lo mismo de principio a fin.
    public class Afterimage : MonoBehaviour
    {
        private const float FadeSeconds = 0.35f;
        private const int Copies = 3;
        /// <summary>
        /// Cap on live holders across all trails. With 3 copies per trail a trail is refused whole,
        /// e.g. 7 live + 3 = 10 &gt; 9.
        /// </summary>
        private const int MaxVivas = 9;
        private static readonly string[] ShaderCandidates =
        {
            "Legacy Shaders/Particles/Alpha Blended",
            "Sprites/Default",
            "Particles/Standard Unlit",
            "Unlit/Transparent"
        };

        private static int _vivas;
        private static Shader _shader;
        private static bool _searched;

        private Material[] _materials;
        private float _age;
        private Color _color;

        public static void SpawnTrail(Character p, Vector3 start, Vector3 end, Color color)
        {
            if (!FindShader() || _vivas + Copies > MaxVivas) return;

            SkinnedMeshRenderer[] renderers = p.GetComponentsInChildren<SkinnedMeshRenderer>();
            // Each copy is shifted by the gap between the root's current position and start.
            Vector3 offset = p.transform.position - start;

            // Copias repartidas entre el inicio y el final del tramo, con la opacidad escalonada.
            for (int i = 0; i < Copies; i++)
            {
                Vector3 pose = Vector3.Lerp(start, end, i / (float)Copies) + offset;
                // Alpha steps through 1, 2/3 and 1/3 for i = 0, 1, 2, times the given color's
                // alpha. Copies sit at 0, 1/3 and 2/3 of the way, none at end.
                Spawn(renderers, p.transform, pose, color * new Color(1f, 1f, 1f, 1f - (i / (float)Copies)));
            }
        }

        private static bool FindShader()
        {
            // The search runs only once. A failed lookup is cached too, so later calls return
            // false at once and the warning is logged once.
            if (_searched) return _shader != null;

            _searched = true;
            foreach (string candidate in ShaderCandidates)
            {
                _shader = Shader.Find(candidate);
                if (_shader != null) break;
            }

            if (_shader == null)
                BepInEx.Logging.Logger.CreateLogSource("PRIRONOR Paso").LogWarning(
                    "No hay shader transparente para las siluetas (asset A-P1 pendiente).");

            return _shader != null;
        }

        private static void Spawn(SkinnedMeshRenderer[] renderers, Transform root, Vector3 rootPos, Color color)
        {
            GameObject holder = new GameObject("MT_Afterimage");
            holder.transform.SetPositionAndRotation(rootPos, root.rotation);

            Afterimage afterimage = holder.AddComponent<Afterimage>();
            _vivas++;
            afterimage._color = color;

            var materials = new List<Material>();
            foreach (SkinnedMeshRenderer sm in renderers)
            {
                // Hidden, inactive or meshless renderers are skipped; a holder left with no parts
                // still counts as live until it fades.
                if (!sm.enabled || !sm.gameObject.activeInHierarchy || sm.sharedMesh == null) continue;

                Mesh mesh = new Mesh();
                sm.BakeMesh(mesh);

                GameObject part = new GameObject("part");
                part.transform.SetParent(holder.transform, false);
                // The part keeps the renderer's position and rotation relative to the root, so the
                // holder, placed at rootPos with the root's rotation, reproduces the pose.
                part.transform.localPosition = root.InverseTransformPoint(sm.transform.position);
                part.transform.localRotation = Quaternion.Inverse(root.rotation) * sm.transform.rotation;

                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                Material material = new Material(_shader) { color = color };
                part.AddComponent<MeshRenderer>().sharedMaterial = material;

                materials.Add(material);
            }

            afterimage._materials = materials.ToArray();
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // Linear fade over 0.35 s: at _age 0.175 the factor is 0.5, halving the spawn alpha.
            float a = Mathf.Clamp01(1f - _age / FadeSeconds);
            foreach (Material m in _materials)
                m.color = new Color(_color.r, _color.g, _color.b, _color.a * a);

            if (_age >= FadeSeconds)
            {
                // The baked meshes and the materials were created with new, so destroying the
                // GameObject would not free them.
                foreach (MeshFilter mf in GetComponentsInChildren<MeshFilter>())
                    Object.Destroy(mf.sharedMesh);
                foreach (Material m in _materials) Object.Destroy(m);
                Object.Destroy(gameObject);
                _vivas--;
            }
        }
    }
}
