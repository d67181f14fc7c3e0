using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Core.Modelos
{
    /// <summary>
    /// Huesos de cuerpos de distintos orígenes: sus nombres se comparan sin el prefijo
    /// del rig ("mixamorig:LeftArm", "Armature|LeftArm" → "LeftArm").
    /// </summary>
    public static class RigCuerpo
    {
        /// <summary>El nombre del hueso sin prefijo de rig, sin "(Clone)" y sin espacios sobrantes.</summary>
        public static string Limpio(string boneName)
        {
            if (string.IsNullOrEmpty(boneName)) return boneName ?? "";
            string n = boneName.Replace("(Clone)", "").Trim();
            int corte = n.LastIndexOfAny(new[] { ':', '|' });
            if (corte >= 0) n = n.Substring(corte + 1);
            if (n.StartsWith("mixamorig", System.StringComparison.OrdinalIgnoreCase)) n = n.Substring("mixamorig".Length);
            return n.Trim();
        }
    

        /// <summary>
        /// Una malla hecha sobre el esqueleto de Valheim (pesos con índices a <paramref name="huesos"/>),
        /// pasada a los huesos de <paramref name="cuerpo"/> por nombre limpio y con sus bindposes.
        /// Null (y el porqué) si falta el cuerpo o algún hueso con peso.
        /// </summary>
        public static Mesh SobreCuerpo(SkinnedMeshRenderer cuerpo, string[] huesos, Mesh cruda, bool recalcularLimites, out string error)
        {
            error = null;
            if (cuerpo == null || cuerpo.bones == null || cuerpo.sharedMesh == null) { error = "sin cuerpo"; return null; }
            if (cruda == null || huesos == null) { error = "sin malla"; return null; }
            var indice = new Dictionary<string, int>();
            for (int i = 0; i < cuerpo.bones.Length; i++)
                if (cuerpo.bones[i] != null && !indice.ContainsKey(Limpio(cuerpo.bones[i].name))) indice[Limpio(cuerpo.bones[i].name)] = i;
            var mapa = new int[huesos.Length];
            for (int i = 0; i < huesos.Length; i++)
                mapa[i] = indice.TryGetValue(Limpio(huesos[i]), out int j) ? j : -1;
            BoneWeight[] pesos = cruda.boneWeights ?? new BoneWeight[0];
            var nuevos = new BoneWeight[pesos.Length];
            for (int v = 0; v < pesos.Length; v++)
            {
                BoneWeight w = pesos[v];
                if (!Mapear(mapa, ref w, huesos, out error)) return null;
                nuevos[v] = w;
            }
            var malla = new Mesh { indexFormat = cruda.indexFormat };
            malla.vertices = cruda.vertices;
            malla.normals = cruda.normals;
            malla.uv = cruda.uv;
            malla.triangles = cruda.triangles;
            malla.boneWeights = nuevos;
            malla.bindposes = cuerpo.sharedMesh.bindposes;
            if (recalcularLimites) malla.RecalculateBounds();
            return malla;
        }

        private static bool Mapear(int[] mapa, ref BoneWeight w, string[] huesos, out string error)
        {
            error = null;
            int[] idx = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
            float[] peso = { w.weight0, w.weight1, w.weight2, w.weight3 };
            for (int k = 0; k < 4; k++)
            {
                if (peso[k] <= 0f) { idx[k] = 0; continue; }
                if (idx[k] < 0 || idx[k] >= mapa.Length || mapa[idx[k]] < 0)
                {
                    error = "hueso sin par en el cuerpo: " + (idx[k] >= 0 && idx[k] < huesos.Length ? huesos[idx[k]] : idx[k].ToString());
                    return false;
                }
                idx[k] = mapa[idx[k]];
            }
            w.boneIndex0 = idx[0]; w.boneIndex1 = idx[1]; w.boneIndex2 = idx[2]; w.boneIndex3 = idx[3];
            return true;
        }

        /// <summary>Un hijo del cuerpo con la malla, que se mueve con sus mismos huesos.</summary>
        public static GameObject Montar(SkinnedMeshRenderer cuerpo, Mesh malla, Material material, string nombre, int capa, bool fueraDePantalla)
        {
            if (cuerpo == null || malla == null) return null;
            var go = new GameObject(nombre) { layer = capa };
            go.transform.SetParent(cuerpo.transform.parent != null ? cuerpo.transform.parent : cuerpo.transform, false);
            var sk = go.AddComponent<SkinnedMeshRenderer>();
            sk.bones = cuerpo.bones;
            sk.rootBone = cuerpo.rootBone;
            sk.sharedMesh = malla;
            sk.updateWhenOffscreen = fueraDePantalla;
            if (material != null) sk.sharedMaterial = material;
            return go;
        }
    }
}
