using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PRIRONOR.Core.Modelos;
using UnityEngine;
using UnityEngine.Rendering;
namespace PRIRONOR.Potencias.Creatures
{
    /// <summary>
    /// Modelo de cuerpo propio de Orsted, pegado sobre el cuerpo base.
    ///
    /// Las piezas se leen de Models/orsted_*_rig.txt(.gz): vértices, pesos y
    /// juntas del armature Mixamo. Las piezas en pose Valheim se montan
    /// directamente sobre el cuerpo; el resto se transfiere por nombre de
    /// junta a los huesos del cuerpo base. El cuerpo base queda oculto.
    /// </summary>
    public static class OrstedSkin
    {
        /// <summary>Carpeta con las texturas del modelo (junto a la DLL).</summary>
        public static string ModelDir
        {
            get
            {
                // Resolved next to the loaded assembly, not the game's working directory.
                return Path.Combine(Path.GetDirectoryName(typeof(OrstedSkin).Assembly.Location),
                    "Models");
            }
        }

        /// <summary>Pieza del rig leída de un fichero orsted_*_rig.txt.</summary>
        private class Rig
        {
            public bool Valheim; // POSE valheim: mesh en espacio hueso, se pega tal cual
            public string[] Bones;      // nombres de hueso del rig
            public List<Junta> Juntas = new List<Junta>(); // raíz/padre/posición de cada junta
            public Vector3[] V;         // vértices, coordenadas Mixamo
            public Vector3[] N;         // normales
            public Vector2[] UV;        // UVs (más allá de 1 = mosaico)
            public BoneWeight[] W;      // 4 influencias por vértice
            public int[] T;             // triángulos
        }

        /// <summary>Junta del armature Mixamo con su padre.</summary>
        private class Junta
        {
            public string Name;
            public string Parent;
            public Vector3 Pos;
        }

        /// <summary>Piezas por zona del modelo.</summary>
        private static readonly string[] Piezas = new[] { "casco", "torso", "piernas" };

        /// <summary>
        /// Viste el prefab con el modelo propio: el cuerpo base sirve de
        /// esqueleto y las piezas del rig se le pegan. Si el rig no puede
        /// aplicarse, el prefab conserva el cuerpo base.
        /// </summary>
        public static bool Apply(GameObject prefab)
        {
            SkinnedMeshRenderer body = Cuerpo(prefab);
            if (body == null || body.sharedMesh == null || body.bones == null)
            {
                Debug.LogWarning("[PRIRONOR.Potencias] Orsted: el Draugr no tiene cuerpo con huesos; queda con su aspecto");
                return false;
            }
            Matrix4x4[] binds = body.sharedMesh.bindposes;
            // Bind poses must match bones one to one. Otherwise rest positions cannot be derived.
            if (binds == null || binds.Length != body.bones.Length)
                return false;

            // Mapa hueso del cuerpo -> índice en el cuerpo destino.
            Dictionary<string, int> idx = new Dictionary<string, int>();
            // Posición de reposo en coordenadas del prefab (unidades Valheim).
            Vector3[] rest = new Vector3[binds.Length];
            Transform root = prefab.transform;
            Transform bt = body.transform;
            for (int i = 0; i < binds.Length; i++)
            {
                if (body.bones[i] == null)
                    continue;
                string n = Limpio(body.bones[i].name);
                // Names are compared after Limpio, so two bones that clean to the same name
                // collapse into one entry.
                if (!idx.ContainsKey(n)) // Si hay dos con el mismo nombre gana el primero
                    idx[n] = i;
                // Column 3 of the inverse bind pose is the bone's origin in the body mesh space.
                // It is then carried into prefab space.
                rest[i] = root.InverseTransformPoint(
                    bt.TransformPoint(binds[i].inverse.GetColumn(3)));
            }

            // Piezas a coser (modelo completo); si no, las antiguas por zona.
            List<Rig> viste = new List<Rig>();
            // The full model takes precedence. The per-zone pieces are only loaded when the full
            // file is missing.
            Rig cuerpo = Load("modelo"); // Modelo Orsted completo
            if (cuerpo != null)
            {
                viste.Add(cuerpo);
            }
            else
            {
                foreach (string pieza in new[] { "casco", "torso", "piernas" })
                {
                    Rig r = Load(pieza);
                    if (r != null)
                        viste.Add(r);
                }
            }
            if (viste.Count == 0)
            {
                Debug.LogWarning("[PRIRONOR.Potencias] Orsted: faltan Models/orsted_*_rig.txt(.gz)");
                return false;
            }
            Texture2D tex = Textura();
            Dictionary<string, int> alias = Alias(idx);
            // Pegar scales by the Head height and sends every unmapped weight to Hips, so both
            // must resolve.
            if (!alias.ContainsKey("Hips") || !alias.ContainsKey("Head"))
            {
                Debug.LogWarning("[PRIRONOR.Potencias] Orsted: no encuentro Hips/Head. Huesos: "
                          + string.Join(", ", new List<string>(idx.Keys).ToArray()));
                return false;
            }

            // Material del cuerpo base + color blanco + textura del modelo.
            Material mat = new Material(body.sharedMaterial);
            if (tex != null)
            {
                mat.mainTexture = tex;
                // The base normal map would not match the new texture's UVs.
                if (mat.HasProperty("_BumpMap")) // sin mapa de normales huérfano
                    mat.SetTexture("_BumpMap", null);
            }
            if (mat.HasProperty("_Color"))
                mat.color = Color.white; // color del personaje (no tintar la textura)

            List<Mesh> meshes = new List<Mesh>();
            foreach (Rig r in viste)
            {
                // Pieza en pose Valheim se monta sobre el cuerpo; el resto se cose por juntas.
                Mesh mesh = r.Valheim ? SobreCuerpo(r, body) : Pegar(r, idx, alias, rest, root, bt, binds);
                // Meshes with no vertices or triangles are dropped.
                if (mesh != null && mesh.vertexCount > 0 && mesh.triangles.Length > 0)
                    meshes.Add(mesh);
            }
            if (meshes.Count == 0)
            {
                Debug.LogError("[PRIRONOR.Potencias] Orsted: el rig no produjo una malla válida; se conserva el cuerpo humano base.");
                UnityEngine.Object.Destroy(mat);
                return false;
            }

            // El cuerpo base se queda oculto entero, junto con sus efectos,
            // partículas y luces.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r.name.StartsWith("MT_"))
                    continue;
                r.enabled = false;
            }
            LevelEffects levelFx =
                prefab.GetComponentInChildren<LevelEffects>(true);
            if (levelFx != null)
                UnityEngine.Object.DestroyImmediate(levelFx, true);
            foreach (ParticleSystem ps in
                prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps != null && !ps.name.StartsWith("MT_"))
                {
                    ps.Stop();
                    UnityEngine.Object.DestroyImmediate(ps.gameObject, true);
                }
            }
            foreach (Light l in prefab.GetComponentsInChildren<Light>(true))
            {
                if (!l.name.StartsWith("MT_"))
                    UnityEngine.Object.DestroyImmediate(l.gameObject, true);
            }

            // Las mallas se hunden bajo la capa y se montan sobre el cuerpo.
            int num = 0;
            int hundidos = 0;
            List<SkinnedMeshRenderer> creados = new List<SkinnedMeshRenderer>(meshes.Count);
            // Ejes adelante y arriba del prefab en el espacio local del cuerpo.
            Vector3 ejeCtoc = bt.InverseTransformDirection(root.forward).normalized;
            Vector3 ejeCaR = bt.InverseTransformDirection(root.up).normalized;
            // Every mesh is sunk before any is mounted, so each mesh is adjusted before it is
            // placed on the body.
            foreach (Mesh mesh in meshes)
            {
                // Only the x component of the body scale is passed, so the body is treated as
                // uniformly scaled.
                hundidos += HundirBajoCapa.Aplicar(mesh, body.bones, ejeCtoc, ejeCaR, bt.lossyScale.x);
            }
            foreach (Mesh mesh in meshes)
            {
                GameObject go = RigCuerpo.Montar(body, mesh, mat,
                    "MT_Orsted_Modelo", body.gameObject.layer, false);
                SkinnedMeshRenderer modeloRenderer = go == null ? null : go.GetComponent<SkinnedMeshRenderer>();
                if (modeloRenderer != null)
                {
                    creados.Add(modeloRenderer);
                }
                num += mesh.vertexCount;
            }
            // Brazos y capa sobre el modelo Orsted: cápsulas extra de brazos y
            // ajuste de las cápsulas de la capa.
            int brazos = PRIRONOR.Core.Npc.EnvolventeTela.AgregarBrazos(prefab, body.bones);
            int capas = PRIRONOR.Core.Npc.EnvolventeTela.Ajustar(prefab, creados);
            Debug.Log(string.Format("[PRIRONOR.Potencias] Orsted: modelo propio pegado al esqueleto humanoide ({0} vértices, {1} bajo la capa, {2} cápsulas de brazos, {3} cápsulas de capa ajustadas)",
                num, hundidos, brazos, capas));
            // Succeeds only if at least one vertex was mounted.
            return num > 0;
        }

        /// <summary>Renderer principal del cuerpo: VisEquipment.m_bodyModel o,
        /// en su defecto, el renderer con más huesos.</summary>
        private static SkinnedMeshRenderer Cuerpo(GameObject prefab)
        {
            // The VisEquipment body model is preferred. Otherwise the renderer with the most bones
            // is taken as the body.
            SkinnedMeshRenderer vis = prefab.GetComponent<VisEquipment>()
                ?.m_bodyModel;
            if (vis != null)
                return vis;
            SkinnedMeshRenderer mejor = null;
            foreach (SkinnedMeshRenderer r in
                prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r.bones == null)
                    continue;
                if (mejor == null || r.bones.Length > mejor.bones.Length)
                    mejor = r;
            }
            return mejor;
        }

        /// <summary>Delegado al núcleo compartido (RigCuerpo.Limpio).</summary>
        private static string Limpio(string n)
        {
            return RigCuerpo.Limpio(n);
        }

        /// <summary>
        /// Pieza en pose Valheim: el mesh ya está en espacio hueso del cuerpo
        /// y se monta sobre el body destino con RigCuerpo.SobreCuerpo.
        /// </summary>
        private static Mesh SobreCuerpo(Rig r, SkinnedMeshRenderer body)
        {
            Mesh raw = new Mesh();
            raw.name = "MT_Orsted";
            // 32-bit indices, because 16-bit indices cap a mesh at 65,535 vertices.
            raw.indexFormat = IndexFormat.UInt32; // modelo entero > 65.535 vértices
            raw.vertices = r.V;
            raw.normals = r.N;
            raw.uv = r.UV;
            raw.triangles = r.T;
            raw.boneWeights = r.W;
            // raw only feeds the conversion and is destroyed right after.
            Mesh mesh = RigCuerpo.SobreCuerpo(body, r.Bones, raw, true, out string error);
            UnityEngine.Object.Destroy(raw);
            if (mesh == null)
                Debug.LogError("[PRIRONOR.Potencias] Orsted: " + error);
            else
                mesh.name = "MT_Orsted";
            return mesh;
        }

        /// <summary>
        /// Mapa interno del rig (nombres Mixamo) -> hueso real del cuerpo.
        /// Sinónimos comunes (Spine2 /Chest, Hips /Pelvis /Root...) y, al final,
        /// los huesos del cuerpo con su propio nombre.
        /// </summary>
        private static Dictionary<string, int> Alias(
            Dictionary<string, int> idx)
        {
            // Sinónimos explícitos (claves del rig).
            Dictionary<string, int> alias = new Dictionary<string, int>();
            // For each rig name, the first candidate found in the body wins. The match ignores
            // case.
            AliasHueso(idx, "Hips", new string[] { "Hips", "Pelvis", "Root" }, alias);
            AliasHueso(idx, "Spine", new string[] { "Spine", "Spine0" }, alias);
            AliasHueso(idx, "Spine1", new string[] { "Spine1" }, alias);
            AliasHueso(idx, "Spine2", new string[] { "Spine2", "Chest", "UpperChest" }, alias);
            AliasHueso(idx, "Neck", new string[] { "Neck" }, alias);
            AliasHueso(idx, "Head", new string[] { "Head" }, alias);
            foreach (string s in new[] { "Left", "Right" })
            {
                AliasHueso(idx, s + "Shoulder", new string[] { s + "Shoulder", s + "_Shoulder", s + " Clavicle" }, alias);
                AliasHueso(idx, s + "Arm", new string[] { s + "Arm", s + "_UpperArm", s + "UpperArm" }, alias);
                AliasHueso(idx, s + "ForeArm", new string[] { s + "ForeArm", s + "_LowerArm", s + "LowerArm" }, alias);
                AliasHueso(idx, s + "Hand", new string[] { s + "Hand", s + "_Hand" }, alias);
                AliasHueso(idx, s + "UpLeg", new string[] { s + "UpLeg", s + "_UpperLeg", s + "UpperLeg" }, alias);
                AliasHueso(idx, s + "Leg", new string[] { s + "Leg", s + "_LowerLeg", s + "LowerLeg" }, alias);
                AliasHueso(idx, s + "Foot", new string[] { s + "Foot", s + "_Foot" }, alias);
                AliasHueso(idx, s + "ToeBase", new string[] { s + "ToeBase", s + "_Toes", s + "Toes", s + "Toe_End" }, alias);
            }
            // Los huesos sin sinónimo declarado siguen aportando su propio nombre.
            foreach (KeyValuePair<string, int> kv in idx)
            {
                if (!alias.ContainsKey(kv.Key))
                    alias[kv.Key] = kv.Value;
            }
            return alias;
        }

        private static void AliasHueso(Dictionary<string, int> idx, string mk,
            string[] candidatos, Dictionary<string, int> alias)
        {
            int h = Buscar(idx, candidatos);
            // When no candidate matches, the key stays absent, and Pegar later sends that joint to
            // an ancestor or to Hips.
            if (h >= 0)
                alias[mk] = h;
        }

        /// <summary>
        /// Cose una pieza: mezcla lineal de pesos Mixamo -> body. La posición de
        /// cada vértice se transfiere con la rotación delta de su hueso, en
        /// coordenadas del prefab, y después se pasa al espacio del body
        /// destino. Los huesos Mixamo sin hueso real en el cuerpo reparten sus
        /// pesos al antepasado mapeado más cercano; lo que no tenga antepasado
        /// mapeado se queda en Hips.
        /// </summary>
        private static Mesh Pegar(Rig r, Dictionary<string, int> idx, Dictionary<string, int> alias,
            Vector3[] rest, Transform root, Transform bt, Matrix4x4[] binds)
        {
            // Armature Mixamo: posición, raíz y padre de cada junta.
            Dictionary<string, Junta> J = new Dictionary<string, Junta>();
            foreach (Junta j in r.Juntas)
                J[j.Name] = j;

            // Escala: altura pies->cabeza del cuerpo frente a la del rig Mixamo.
            float pies = float.MaxValue;
            foreach (string n in new[] { "LeftFoot", "RightFoot", "LeftToeBase", "RightToeBase" })
            {
                int h;
                if (alias.TryGetValue(n, out h))
                    pies = Mathf.Min(pies, rest[h].y);
            }
            if (pies == float.MaxValue)
                pies = 0f;
            float piesMixamo = J.ContainsKey("LeftFoot") ? J["LeftFoot"].Pos.y : 0f;
            float cabeza = J.ContainsKey("Head") ? J["Head"].Pos.y : 0.9f;
            // Scale example: a body with the head at 1.6 and feet at 0, and a rig with the head at
            // 1.7 and foot at 0.1, gives s = 1.6 / 1.6 = 1. The 0.1 floor avoids a near-zero
            // divisor. A rig with no Head joint assumes 0.9.
            float s = (rest[alias["Head"]].y - pies) /
                      Mathf.Max(0.1f, cabeza - piesMixamo);

            Dictionary<string, List<string>> hijos = new Dictionary<string, List<string>>();

            // Hueso real del cuerpo para una junta Mixamo: sube por la cadena
            // de padres hasta una junta mapeada.
            string Pivote(string name)
            {
                // Climbs to the first joint that is both in the rig and mapped. "-" marks no
                // parent. The guard of 64 stops a cyclic parent chain, and Hips is the last
                // resort.
                for (int guard = 0; name != null && name != "-" && guard < 64; guard++)
                {
                    Junta j;
                    if (alias.ContainsKey(name) && J.ContainsKey(name))
                        return name;
                    name = J.TryGetValue(name, out j) ? j.Parent : null;
                }
                return "Hips";
            }

            // Rotación de una junta: la que lleva la dirección hacia su único
            // hijo mapeado en el rig a la misma dirección en el cuerpo; si no
            // tiene, se busca en sus antepasados.
            Quaternion RotOf(string name)
            {
                for (int guard = 0; name != null && name != "-" && guard < 16; guard++)
                {
                    List<string> ch;
                    Junta jn;
                    // Needs exactly one mapped child. Hips, with a spine and two legs, is
                    // ambiguous and falls through to identity.
                    if (hijos.TryGetValue(name, out ch) && ch.Count == 1 && alias.ContainsKey(name))
                    {
                        Vector3 de = (J[ch[0]].Pos - J[name].Pos) * s;
                        Vector3 a = rest[alias[ch[0]]] - rest[alias[name]];
                        // Zero-length bones give no direction, so the search moves on to the
                        // parent.
                        if (de.sqrMagnitude > 1e-8f && a.sqrMagnitude > 1e-8f)
                            return Quaternion.FromToRotation(de, a);
                    }
                    name = J.TryGetValue(name, out jn) ? jn.Parent : null;
                }
                return Quaternion.identity;
            }

            // Must be filled before the per-bone loop below, because RotOf reads it. Only mapped
            // joints count as children. The root's parent key may be "-".
            foreach (Junta j in r.Juntas)
            {
                if (!alias.ContainsKey(j.Name))
                    continue;
                if (!hijos.ContainsKey(j.Parent))
                    hijos[j.Parent] = new List<string>();
                hijos[j.Parent].Add(j.Name);
            }

            int nv = r.Bones.Length;
            int[] pivote = new int[nv];
            Vector3[] origen = new Vector3[nv];
            Vector3[] basis = new Vector3[nv];
            Quaternion[] delta = new Quaternion[nv];
            for (int i = 0; i < nv; i++)
            {
                string n = Limpio(r.Bones[i]); // sin prefijo Mixamorig:
                // Uses the joint itself if it is mapped. Otherwise it takes the nearest mapped
                // ancestor. Bones with no joint at all go to Hips.
                string name = J.ContainsKey(n) && alias.ContainsKey(n) ? n :
                    (J.ContainsKey(n) ? Pivote(n) : "Hips");
                // Hips is guaranteed in alias by Apply. If the rig has no Hips joint, the origin
                // becomes zero.
                if (!J.ContainsKey(name) || !alias.ContainsKey(name))
                    name = "Hips";
                pivote[i] = alias[name];
                origen[i] = J.ContainsKey(name) ? J[name].Pos * s : Vector3.zero;
                basis[i] = rest[pivote[i]];
                delta[i] = RotOf(name);
            }

            int n2 = r.V.Length;
            Vector3[] p = new Vector3[n2];
            Vector3[] nrm = new Vector3[n2];
            BoneWeight[] wt = new BoneWeight[n2];
            int[] bi = new int[4];
            float[] wi = new float[4];
            int[] idxB = new int[4];
            float[] wB = new float[4];
            for (int i = 0; i < n2; i++)
            {
                BoneWeight w = r.W[i];
                bi[0] = w.boneIndex0; bi[1] = w.boneIndex1; bi[2] = w.boneIndex2; bi[3] = w.boneIndex3;
                wi[0] = w.weight0; wi[1] = w.weight1; wi[2] = w.weight2; wi[3] = w.weight3;
                // Puts the vertex into body units before it is measured against the scaled joint
                // origins.
                Vector3 co = r.V[i] * s;
                Vector3 pos = Vector3.zero, nor = Vector3.zero;
                float tot = 0f;
                int u = 0;
                for (int k = 0; k < 4; k++) { idxB[k] = 0; wB[k] = 0f; }
                for (int k = 0; k < 4; k++)
                {
                    // Zero weights and bone indices outside the rig's bone list are ignored.
                    if (wi[k] <= 0f || bi[k] < 0 || bi[k] >= nv)
                        continue;
                    int q = bi[k];
                    // Linear blend: each bone rotates the vertex about its joint and places it at
                    // the body bone's rest position.
                    pos += (basis[q] + delta[q] * (co - origen[q])) * wi[k];
                    nor += delta[q] * r.N[i] * wi[k];
                    tot += wi[k];
                    // combina pesos que caen en el mismo hueso del body
                    int id = pivote[q];
                    int slot = -1;
                    for (int t = 0; t < u; t++)
                        if (idxB[t] == id) { slot = t; break; }
                    if (slot < 0)
                    {
                        slot = u++;
                        idxB[slot] = id;
                    }
                    wB[slot] += wi[k];
                }
                // A vertex with no usable weight keeps its scaled position and is bound entirely
                // to Hips.
                if (tot <= 0f)
                {
                    pos = co; tot = 1f; nor = r.N[i];
                    idxB[0] = alias["Hips"]; wB[0] = 1f; u = 1;
                }
                // Dividing by the total weight normalises the blend. The result goes from prefab
                // space into body space.
                p[i] = bt.InverseTransformPoint(root.TransformPoint(pos / tot));
                nrm[i] = bt.InverseTransformDirection(
                    root.TransformDirection(nor.normalized)).normalized;
                // Weights are renormalised to sum to 1. For example, 0.3 + 0.3 merged onto one
                // bone plus 0.4 on another gives 0.6 and 0.4. Unused slots keep index 0 with
                // weight 0.
                float sum = 0f;
                for (int t = 0; t < u; t++) sum += wB[t];
                wt[i] = new BoneWeight
                {
                    boneIndex0 = idxB[0],
                    weight0 = u > 0 ? wB[0] / sum : 0f,
                    boneIndex1 = idxB[1],
                    weight1 = u > 1 ? wB[1] / sum : 0f,
                    boneIndex2 = idxB[2],
                    weight2 = u > 2 ? wB[2] / sum : 0f,
                    boneIndex3 = idxB[3],
                    weight3 = u > 3 ? wB[3] / sum : 0f,
                };
            }

            Mesh mesh = new Mesh();
            mesh.name = "MT_Orsted";
            mesh.indexFormat = IndexFormat.UInt32; // modelo entero > 65.535 vértices
            mesh.vertices = p;
            mesh.normals = nrm;
            mesh.uv = r.UV;
            mesh.triangles = r.T;
            mesh.boneWeights = wt;
            // Reuses the body bind poses, so the bone indices must refer to body.bones in its own
            // order.
            mesh.bindposes = binds;
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            return mesh;
        }

        /// <summary>Lee una pieza del rig (orsted_*_rig.txt, o su .gz).</summary>
        private static Rig Load(string pieza)
        {
            string txt = Path.Combine(ModelDir, "orsted_" + pieza + "_rig.txt");
            // Continues when either the plain file or the .gz file exists.
            if (!File.Exists(txt + ".gz") && !File.Exists(txt))
                return null;

            // Invariant culture, so decimals with a point parse the same on any system locale.
            CultureInfo ci = CultureInfo.InvariantCulture;
            Rig rig = new Rig();
            List<string> bones = new List<string>();
            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<BoneWeight> w = new List<BoneWeight>();
            List<int> tri = new List<int>();
            foreach (string line in RigTexto.Lineas(txt))
            {
                // Blank or one-character lines are skipped.
                if (line.Length < 2)
                    continue;
                // Splits on single spaces, so a double space produces an empty token. A malformed
                // number throws, and nothing here catches it.
                string[] t = line.Split(' ');
                float F(int i)
                {
                    return float.Parse(t[i], ci);
                }
                if (t[0] == "POSE")
                {
                    // Any POSE value other than "valheim" leaves the piece to be stitched by
                    // joints in Pegar.
                    rig.Valheim = t.Length > 1 && t[1] == "valheim";
                }
                else if (t[0] == "B")
                {
                    bones.Add(t[1]);
                }
                else if (t[0] == "J")
                {
                    rig.Juntas.Add(new Junta
                    {
                        Name = t[1],
                        Parent = t[2],
                        Pos = new Vector3(float.Parse(t[3], ci),
                            float.Parse(t[4], ci), float.Parse(t[5], ci)),
                    });
                }
                else if (t[0] == "V")
                {
                    v.Add(new Vector3(F(1), F(2), F(3)));
                    n.Add(new Vector3(F(4), F(5), F(6)));
                    uv.Add(new Vector2(F(7), F(8)));
                    // A V line carries position, normal and UV, then four bone index and weight
                    // pairs in tokens 9 to 16.
                    w.Add(new BoneWeight
                    {
                        boneIndex0 = int.Parse(t[9]), weight0 = F(10),
                        boneIndex1 = int.Parse(t[11]), weight1 = F(12),
                        boneIndex2 = int.Parse(t[13]), weight2 = F(14),
                        boneIndex3 = int.Parse(t[15]), weight3 = F(16),
                    });
                }
                else if (t[0] == "T")
                {
                    tri.Add(int.Parse(t[1]));
                    tri.Add(int.Parse(t[2]));
                    tri.Add(int.Parse(t[3]));
                }
            }
            rig.Bones = bones.ToArray();
            rig.V = v.ToArray();
            rig.N = n.ToArray();
            rig.UV = uv.ToArray();
            rig.W = w.ToArray();
            rig.T = tri.ToArray();
            // A rig missing vertices, triangles or bones is rejected as a whole.
            if (rig.V.Length == 0 || rig.T.Length == 0 || rig.Bones.Length == 0)
            {
                Debug.LogError("[PRIRONOR.Potencias] Orsted: rig vacío o inválido: " + txt);
                return null;
            }
            return rig;
        }

        /// <summary>Textura del modelo (Models/orsted_cuerpo_color.png junto
        /// a la DLL); null si falta.</summary>
        private static Texture2D Textura()
        {
            string p = Path.Combine(ModelDir, "orsted_cuerpo_color.png");
            if (!File.Exists(p))
                return null;
            // The 2x2 size is only a placeholder. LoadImage replaces it with the image's real
            // size.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true); // con mipmaps
            if (!ImageConversion.LoadImage(t, File.ReadAllBytes(p)))
                return null;
            t.name = "MT_Orsted_Color";
            return t;
        }
        private static int Buscar(Dictionary<string, int> d, string[] c)
        {
            foreach (string k in c)
            {
                // Candidates are tried in the order given, so an earlier synonym beats a later one
                // regardless of dictionary order.
                foreach (KeyValuePair<string, int> kv in d)
                {
                    if (string.Equals(kv.Key, k, StringComparison.OrdinalIgnoreCase))
                        return kv.Value;
                }
            }
            return -1;
        }
    }
}
