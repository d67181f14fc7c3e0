/*
 * Fits cloth colliders to a character prefab by working on the list held in VisEquipment's private
 * m_clothColliders field. AgregarBrazos adds one MagicaCapsuleCollider child under each arm bone,
 * pointing toward the next bone in the arm, and appends it to that list. Ajustar moves the skinned
 * mesh vertices into world space and groups them by their heaviest bone. It measures how far each
 * capsule in the list is from its bone's vertices and widens the capsule through
 * EnvolventeRules.Radio. Calling AgregarBrazos before Ajustar lets the new arm capsules be widened
 * as well. Both methods return how many capsules they changed.
 */
using System.Collections.Generic;
using PRIRONOR.Core.Modelos;
using HarmonyLib;
using MagicaCloth2;
using UnityEngine;
namespace PRIRONOR.Core.Npc
{
    // Colliders de tela para los personajes: añade cápsulas a brazos y antebrazos y
    // agranda las cápsulas existentes hasta envolver la malla que cuelga de su hueso.
    public static class EnvolventeTela
    {
        const string NombreBrazo = "MT_TelaBrazo";
        const float RadioBrazo = 0.05f;

        /// <summary>
        /// The field ref reaches the component's own list, so a capsule added here joins the
        /// colliders that VisEquipment already holds.
        /// </summary>
        static readonly AccessTools.FieldRef<VisEquipment, List<ColliderComponent>> Capsulas =
            AccessTools.FieldRefAccess<VisEquipment, List<ColliderComponent>>("m_clothColliders");

        /// <summary>
        /// Each pair is a bone and its expected direct child; the capsule runs from the first
        /// toward the second.
        /// </summary>
        static readonly string[][] Brazos =
        {
            new[] { "LeftArm", "LeftForeArm" },
            new[] { "LeftForeArm", "LeftHand" },
            new[] { "RightArm", "RightForeArm" },
            new[] { "RightForeArm", "RightHand" }
        };

        // Una cápsula por tramo de brazo, del hueso a su hijo, si aún no la tiene.
        public static int AgregarBrazos(GameObject prefab, Transform[] huesos)
        {
            var vis = prefab != null ? prefab.GetComponent<VisEquipment>() : null;
            var lista = vis != null ? Capsulas(vis) : null;
            if (lista == null || huesos == null) return 0;
            int puestos = 0;
            foreach (var par in Brazos)
            {
                var hueso = Buscar(huesos, par[0]);
                var hijo = Buscar(huesos, par[1]);
                // Skips a pair if a bone is missing, if the child is not a direct child, or if the
                // bone already carries a capsule, so calling this again adds nothing new.
                if (hueso == null || hijo == null || hijo.parent != hueso || hueso.Find(NombreBrazo) != null) continue;
                var local = hijo.localPosition;
                // Picks the dominant axis of the child's local offset, with ties going to x before
                // y. For example, (0.02, 0.28, -0.01) gives axis 1 and a length of 0.28.
                int eje = Mathf.Abs(local.x) >= Mathf.Abs(local.y) && Mathf.Abs(local.x) >= Mathf.Abs(local.z) ? 0
                    : Mathf.Abs(local.y) >= Mathf.Abs(local.z) ? 1 : 2;
                float largo = Mathf.Abs(local[eje]);
                if (largo < 0.0001f) continue;
                var go = new GameObject(NombreBrazo) { layer = hueso.gameObject.layer };
                go.transform.SetParent(hueso, false);
                var cap = go.AddComponent<MagicaCapsuleCollider>();
                cap.direction = (MagicaCapsuleCollider.Direction)eje;
                // A negative offset reverses the capsule so it still points toward the child.
                cap.reverseDirection = local[eje] < 0f;
                cap.alignedOnCenter = false;
                cap.center = Vector3.zero;
                // Divides by the lossy X scale to keep the world radius near 0.05. A bone scaled
                // 0.01 gets a local radius of 5.
                float radio = RadioBrazo / Mathf.Max(0.0001f, go.transform.lossyScale.x);
                // Ajustar reads x and y as the two end radii and z as the length.
                cap.SetSize(radio, radio, largo);
                lista.Add(cap);
                puestos++;
            }
            return puestos;
        }

        static Transform Buscar(Transform[] huesos, string nombre)
        {
            foreach (var t in huesos)
            {
                if (t != null && RigCuerpo.Limpio(t.name) == nombre) return t;
            }
            return null;
        }

        // Agranda cada cápsula hasta envolver los vértices cuyo hueso principal es su padre.
        public static int Ajustar(GameObject prefab, IList<SkinnedMeshRenderer> mallas)
        {
            var vis = prefab != null ? prefab.GetComponent<VisEquipment>() : null;
            var lista = vis != null ? Capsulas(vis) : null;
            if (lista == null || mallas == null || mallas.Count == 0) return 0;
            var puntos = PuntosPorHueso(mallas);
            int ajustados = 0;
            var distancias = new List<float>(512);
            foreach (var col in lista)
            {
                var cap = col as MagicaCapsuleCollider;
                if (cap == null || cap.transform.parent == null
                    || !puntos.TryGetValue(cap.transform.parent, out var pts)) continue;
                Segmento(cap, out var a, out var b, out var escala);
                if (escala <= 0f) continue;
                distancias.Clear();
                // Distances are divided by the capsule scale to bring them into the same local
                // units as GetSize.
                for (int i = 0; i < pts.Count; i++) distancias.Add(DistanciaSegmento(pts[i], a, b) / escala);
                var tam = cap.GetSize();
                // Both end radii scale by one factor, so the taper is kept and the length is
                // untouched. For example, radii 0.04 and 0.05 with a new radius of 0.075 give k =
                // 1.5, so the radii become 0.06 and 0.075.
                float viejo = Mathf.Max(tam.x, tam.y);
                float nuevo = EnvolventeRules.Radio(distancias, viejo);
                // Radio returns the old radius when there are fewer than 12 points or when the fit
                // would be narrower.
                if (nuevo <= viejo) continue;
                float k = nuevo / viejo;
                cap.SetSize(tam.x * k, tam.y * k, tam.z);
                ajustados++;
            }
            return ajustados;
        }

        // Los vértices de las mallas en mundo, agrupados por su hueso de mayor peso.
        static Dictionary<Transform, List<Vector3>> PuntosPorHueso(IList<SkinnedMeshRenderer> mallas)
        {
            var porHueso = new Dictionary<Transform, List<Vector3>>();
            foreach (var smr in mallas)
            {
                var mesh = smr != null ? smr.sharedMesh : null;
                if (mesh == null || smr.bones == null) continue;
                var verts = mesh.vertices;
                var pesos = mesh.boneWeights;
                var binds = mesh.bindposes;
                // A mesh whose weight array does not match its vertex count is skipped whole.
                if (pesos.Length != verts.Length) continue;
                for (int v = 0; v < verts.Length; v++)
                {
                    int b = Principal(pesos[v]);
                    if (b < 0 || b >= smr.bones.Length || b >= binds.Length || smr.bones[b] == null) continue;
                    var hueso = smr.bones[b];
                    if (!porHueso.TryGetValue(hueso, out var l))
                        porHueso[hueso] = l = new List<Vector3>();
                    // The bind pose takes the vertex into bone space, and the bone's current
                    // matrix places it in the world as that bone is posed now.
                    l.Add(hueso.localToWorldMatrix.MultiplyPoint3x4(binds[b].MultiplyPoint3x4(verts[v])));
                }
            }
            return porHueso;
        }

        /// <summary>
        /// Returns the slot with the largest weight; on a tie the earlier slot wins.
        /// </summary>
        static int Principal(BoneWeight w)
        {
            int idx = w.boneIndex0;
            float peso = w.weight0;
            if (w.weight1 > peso) { idx = w.boneIndex1; peso = w.weight1; }
            if (w.weight2 > peso) { idx = w.boneIndex2; peso = w.weight2; }
            if (w.weight3 > peso) idx = w.boneIndex3;
            return idx;
        }

        // Los extremos de la cápsula en mundo y su escala.
        static void Segmento(MagicaCapsuleCollider cap, out Vector3 a, out Vector3 b, out float escala)
        {
            var t = cap.transform;
            escala = cap.GetScale();
            var centro = t.TransformPoint(cap.center);
            var dir = t.TransformDirection(cap.GetLocalDir()).normalized;
            float largo = cap.GetSize().z * escala;
            // A centered capsule spans half its length on each side of the center; otherwise it
            // starts at the center.
            if (cap.alignedOnCenter)
            {
                a = centro - dir * (largo * 0.5f);
                b = centro + dir * (largo * 0.5f);
                return;
            }
            a = centro;
            b = centro + dir * largo;
        }

        static float DistanciaSegmento(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            float l2 = ab.sqrMagnitude;
            // The projection is clamped to the segment, and a near-zero segment is treated as the
            // single point a.
            float t = l2 > 1e-08f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2) : 0f;
            return (p - (a + ab * t)).magnitude;
        }
    }
}
