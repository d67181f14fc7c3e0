using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using PRIRONOR.Core.Modelos;
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>
    /// El cuerpo del Mk-I: una figura humana clavada a los huesos de Valheim
    /// <para>A veces el modelo viene ya con su esqueleto (mk1_cuerpo_rig.txt,
    /// hecho en Blender) y entonces se usa tal cual, con sus pesos y sus
    /// articulaciones nombradas. Si no, se carga mk1_cuerpo.obj y cada vértice
    /// se clava a los huesos más cercanos del jugador, sin cruzar al otro lado
    /// del cuerpo.</para>
    /// </summary>
    public static class Mk1Skin
    {
        private class Seg
        {
            public Transform Bone;
            public Vector3 A;
            public Vector3 B;
            public int Side;   // -1 izquierda, 1 derecha, 0 -
        }

        private class Junta
        {
            public string Name;
            public string Parent;   // "-" si es la raíz
            public Vector3 Pos;
        }

        /// <summary>Una pieza del Mk-I leída del disco: malla, huesos y juntas</summary>
        private class RigData
        {
            public Mesh Mesh;
            public string[] Bones;
            public List<Junta> Juntas;
            public bool PoseActual;   // la malla viene posada (en sí, o con la pose base aplicada)
            public bool TPose;        // con los brazos en cruz: se pega al esqueleto del jugador
            public bool Valheim;      // se monta sobre el cuerpo de Valheim
        }

        private static readonly HumanBodyBones[][] Cadenas = {
            new[]{HumanBodyBones.Hips, HumanBodyBones.Spine},
            new[]{HumanBodyBones.Spine, HumanBodyBones.Chest},
            new[]{HumanBodyBones.Chest, HumanBodyBones.Neck},
            new[]{HumanBodyBones.Neck, HumanBodyBones.Head},
            new[]{HumanBodyBones.Head, HumanBodyBones.Head},
            new[]{HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm},
            new[]{HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand},
            new[]{HumanBodyBones.RightHand, HumanBodyBones.RightHand},
            new[]{HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm},
            new[]{HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand},
            new[]{HumanBodyBones.LeftHand, HumanBodyBones.LeftHand},
            new[]{HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg},
            new[]{HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot},
            new[]{HumanBodyBones.RightFoot, HumanBodyBones.RightFoot},
            new[]{HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg},
            new[]{HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot},
            new[]{HumanBodyBones.LeftFoot, HumanBodyBones.LeftFoot},
        };

        private static Mesh _source;
        private static Mesh _rigMesh;          // cuerpo con esqueleto propio
        private static string[] _rigBones;     // huesos de Blender, en orden de bindposes
        private static List<Junta> _juntas;    // el esqueleto dentro de Unity

        /// <summary>
        /// Either the plain OBJ or the rigged text file is enough.
        /// </summary>
        public static bool Available => File.Exists(MkPuente.Modelo("mk1_cuerpo.obj"))
            || Existe(RigPath);

        private static string RigPath => MkPuente.Modelo("mk1_cuerpo_rig.txt");

        /// <summary>El cuerpo que ya trae sus propios huesos (hecho en Blender)</summary>
        private static bool LoadRig()
        {
            // The rig is loaded once and later calls reuse the cached mesh; ClearCache does not
            // reset it.
            if (_rigMesh != null) return true;
            if (!Existe(RigPath)) return false;

            // Floats are parsed with the invariant culture so the decimal point reads the same
            // whatever the system locale.
            var ci = CultureInfo.InvariantCulture;
            var names = new List<string>();
            var juntas = new List<Junta>();
            var vs = new List<Vector3>();
            var ns = new List<Vector3>();
            var uv = new List<Vector2>();
            var bw = new List<BoneWeight>();
            var tris = new List<int>();

            // Lines are read by their first token. B carries a name; J carries a name, a parent
            // and x y z; V carries a position, a normal, a uv and four bone index/weight pairs (17
            // fields); T carries three vertex indices. Other tokens are ignored, and lines shorter
            // than two characters are skipped.
            foreach (var l in Lineas(RigPath))
            {
                if (l.Length < 2) continue;
                var p = l.Split(' ');
                float F(int i) => float.Parse(p[i], ci);
                // The order of the B lines is the bone order that V indices and the later
                // bindposes refer to.
                if (p[0] == "B") names.Add(p[1]);
                else if (p[0] == "J") juntas.Add(new Junta
                {
                    Name = p[1], Parent = p[2],
                    Pos = new Vector3(float.Parse(p[3], ci), float.Parse(p[4], ci), float.Parse(p[5], ci)),
                });
                else if (p[0] == "V")
                {
                    vs.Add(new Vector3(F(1), F(2), F(3)));
                    ns.Add(new Vector3(F(4), F(5), F(6)));
                    uv.Add(new Vector2(F(7), F(8)));
                    bw.Add(new BoneWeight
                    {
                        boneIndex0 = int.Parse(p[9]),  weight0 = F(10),
                        boneIndex1 = int.Parse(p[11]), weight1 = F(12),
                        boneIndex2 = int.Parse(p[13]), weight2 = F(14),
                        boneIndex3 = int.Parse(p[15]), weight3 = F(16),
                    });
                }
                else if (p[0] == "T")
                {
                    tris.Add(int.Parse(p[1]));
                    tris.Add(int.Parse(p[2]));
                    tris.Add(int.Parse(p[3]));
                }
            }

            // 32-bit indices allow meshes beyond 65535 vertices.
            var m = new Mesh { name = "MT_Mk1_CuerpoRig", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            m.SetVertices(vs);
            m.SetNormals(ns);
            m.SetUVs(0, uv);
            m.SetTriangles(tris, 0);
            m.boneWeights = bw.ToArray();
            m.RecalculateBounds();

            _rigMesh = m;
            _rigBones = names.ToArray();
            _juntas = juntas;
            MTMagiaPlugin.Log.LogInfo($"Mk-I: esqueleto de Blender cargado ({vs.Count} vértices, {names.Count} huesos)");
            return true;
        }

        /// <summary>El cuerpo con los huesos DUPLICADOS en Unity: la malla se encoge,
        /// cada junta se coloca a la misma escala y sigue al hueso del mismo nombre
        /// del jugador</summary>
        private static GameObject BuildOwn(Player p, Animator anim)
        {
            var playerT = p.transform;

            // La altura sale de la cabeza del jugador, más un poco
            var cabeza = anim.GetBoneTransform(HumanBodyBones.Head);
            // This is the head height in player space plus 0.3, or 2.0 without a head bone. A head
            // at 1.6 gives 1.9, which is then multiplied by Mk1Volumen. Joints are multiplied by
            // the same factor so they stay on the scaled mesh.
            float buscado = cabeza != null ? playerT.InverseTransformPoint(cabeza.position).y + 0.3f : 2.0f;
            float scale = buscado * MTMagiaPlugin.Mk1Volumen.Value;

            var mesh1 = UnityEngine.Object.Instantiate(_rigMesh);
            var vs = mesh1.vertices;
            for (int i = 0; i < vs.Length; i++) vs[i] *= scale;
            mesh1.vertices = vs;
            mesh1.RecalculateBounds();
            mesh1.RecalculateTangents();

            var root1 = new GameObject("MT_Mk1_Cuerpo");
            root1.layer = p.gameObject.layer;
            root1.transform.SetParent(playerT, false);

            // El esqueleto del Mk-I, ya encogido
            var huesos = new Dictionary<string, Transform>();
            foreach (var j in _juntas)
            {
                var hueso = new GameObject("MT_Mk1_Hueso_" + j.Name).transform;
                hueso.SetParent(root1.transform, false);
                hueso.localPosition = j.Pos * scale;
                huesos[j.Name] = hueso;
            }
            foreach (var j in _juntas)
            {
                // Parents are attached in a second pass because a child may be listed before its
                // parent. worldPositionStays keeps the positions already set, so each joint stays
                // where the file put it, scaled.
                if (j.Parent == "-" || !huesos.TryGetValue(j.Parent, out var padre)) continue;
                huesos[j.Name].SetParent(padre, true);
            }

            var guesos = new Transform[_rigBones.Length];
            var poses = new Matrix4x4[_rigBones.Length];
            for (int i = 0; i < guesos.Length; i++)
            {
                // A bone named in the weights but with no joint follows Hips, or the root when
                // there is no Hips joint, so every weight index still has a transform.
                if (!huesos.TryGetValue(_rigBones[i], out var hueso))
                    hueso = huesos.ContainsKey("Hips") ? huesos["Hips"] : root1.transform;
                guesos[i] = hueso;
                // This is taken once the hierarchy is built. Each joint's current world pose
                // becomes its rest pose, relative to root1, whose space is that of the scaled
                // vertices.
                poses[i] = hueso.worldToLocalMatrix * root1.transform.localToWorldMatrix;
            }
            mesh1.bindposes = poses;

            var r1 = root1.AddComponent<SkinnedMeshRenderer>();
            r1.bones = guesos;
            r1.rootBone = huesos.ContainsKey("Hips") ? huesos["Hips"] : root1.transform;
            r1.sharedMesh = mesh1;
            r1.updateWhenOffscreen = true;

            var mat1 = Mk1Material.Body();
            if (mat1 != null) r1.sharedMaterial = mat1;

            // Las juntas pegadas a los huesos del jugador (que ya se mueven con él)
            var byName = new Dictionary<string, Transform>();
            // Only the first transform with a given name is kept, so duplicate names under the
            // animator resolve to the one found first.
            foreach (var t in anim.GetComponentsInChildren<Transform>(true))
                if (!byName.ContainsKey(t.name)) byName[t.name] = t;

            var retarget = root1.AddComponent<Mk1Retarget>();
            // With the base pose setting on, each joint also gets the player's rest rotation and
            // position for that bone, taken from the body bindposes. Bones missing there are
            // retargeted without them.
            var pose = MTMagiaPlugin.Mk1PoseBase.Value ? BindPose(p) : null;
            foreach (var kv in huesos)
                if (byName.TryGetValue(kv.Key, out var tr))
                {
                    if (pose != null && pose.TryGetValue(tr.name, out var m))
                        retarget.Add(kv.Value, tr, playerT, m.rotation, m.GetColumn(3));
                    else
                        retarget.Add(kv.Value, tr, playerT);
                }
            return root1;
        }

        /// <summary>Tira las piezas leídas del disco</summary>
        public static void ClearCache()
        {
            // Only the pieces are dropped; the body rig and the OBJ stay cached.
            _partes.Clear();
        }

        private static readonly Dictionary<string, RigData> _partes = new Dictionary<string, RigData>();

        public static bool PartAvailable(string pieza) => Existe(RutaPieza(pieza));

        // Nombre del modelo en disco: «mk1_<pieza>_rig.txt» (casco) y la ropa
        // por su recipe con los «:» como «_»
        private static string RutaPieza(string pieza)
        {
            int dp = pieza.IndexOf(':');
            // Only the first colon becomes an underscore: "ropa:capa" reads ropa_capa_rig.txt, and
            // "casco" reads mk1_casco_rig.txt. A colon at position 0 takes the mk1_ branch.
            string nombre = dp > 0 ? pieza.Substring(0, dp) + "_" + pieza.Substring(dp + 1) : "mk1_" + pieza;
            return MkPuente.Modelo(nombre + "_rig.txt");
        }

        private static bool Existe(string txt) => RigTexto.Existe(txt);
        private static IEnumerable<string> Lineas(string txt) => RigTexto.Lineas(txt);

        /// <summary>Una pieza suelta (casco, ropa): «mk1_<pieza>_rig.txt» con su
        /// malla y el orden en que sale el reparto de huesos</summary>
        private static RigData LoadPart(string pieza)
        {
            // Only successful loads are cached, so a missing file is checked again on every call.
            if (_partes.TryGetValue(pieza, out var ya)) return ya;
            string ruta = RutaPieza(pieza);
            if (!Existe(ruta)) return null;

            var ci = CultureInfo.InvariantCulture;
            var d = new RigData { Juntas = new List<Junta>() };
            var nombres = new List<string>();
            var vs = new List<Vector3>();
            var ns = new List<Vector3>();
            var uv = new List<Vector2>();
            var bw = new List<BoneWeight>();
            var tris = new List<int>();

            foreach (var l in Lineas(ruta))
            {
                if (l.Length < 2) continue;
                var p = l.Split(' ');
                float F(int i) => float.Parse(p[i], ci);
                if (p[0] == "POSE")
                {
                    // The three flags are exclusive, and a later POSE line overrides an earlier
                    // one.
                    d.PoseActual = p.Length > 1 && p[1] == "actual";
                    d.TPose = p.Length > 1 && p[1] == "tpose";
                    d.Valheim = p.Length > 1 && p[1] == "valheim";
                }
                else if (p[0] == "B") nombres.Add(p[1]);
                else if (p[0] == "J") d.Juntas.Add(new Junta
                {
                    Name = p[1], Parent = p[2],
                    Pos = new Vector3(float.Parse(p[3], ci), float.Parse(p[4], ci), float.Parse(p[5], ci)),
                });
                else if (p[0] == "V")
                {
                    vs.Add(new Vector3(F(1), F(2), F(3)));
                    ns.Add(new Vector3(F(4), F(5), F(6)));
                    uv.Add(new Vector2(F(7), F(8)));
                    bw.Add(new BoneWeight
                    {
                        boneIndex0 = int.Parse(p[9]),  weight0 = F(10),
                        boneIndex1 = int.Parse(p[11]), weight1 = F(12),
                        boneIndex2 = int.Parse(p[13]), weight2 = F(14),
                        boneIndex3 = int.Parse(p[15]), weight3 = F(16),
                    });
                }
                else if (p[0] == "T")
                {
                    tris.Add(int.Parse(p[1]));
                    tris.Add(int.Parse(p[2]));
                    tris.Add(int.Parse(p[3]));
                }
            }

            var m = new Mesh { name = "MT_Mk1_" + pieza, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            m.SetVertices(vs);
            m.SetNormals(ns);
            m.SetUVs(0, uv);
            m.SetTriangles(tris, 0);
            m.boneWeights = bw.ToArray();
            m.RecalculateBounds();
            d.Mesh = m;
            d.Bones = nombres.ToArray();

            _partes[pieza] = d;
            MTMagiaPlugin.Log.LogInfo($"Mk-I: pieza «{pieza}» cargada ({vs.Count} vértices, {nombres.Count} huesos)");
            return d;
        }

        /// <summary>Una pieza ya colocada en el cuerpo del jugador: la malla suelta
        /// con su reparto de huesos, clavada a los huesos del jugador para que el
        /// casco y la ropa sigan lo que hace</summary>
        public static GameObject BuildPart(Player p, Animator anim, string pieza)
        {
            // La ropa de una figura sigue al jugador que tenga delante: si es una
            // mujer y existe la malla del modelo femenino, esa es la que se pone
            if (p.GetPlayerModel() == 1 && PartAvailable(pieza + "_mujer")) pieza += "_mujer";
            // The female suffix is added before the lookup, so "ropa:capa" becomes
            // ropa_capa_mujer_rig.txt.
            var d = LoadPart(pieza);
            if (d == null) return null;
            // Valheim-mounted pieces are tried first. A cross-pose piece that cannot be fitted to
            // the player's skeleton falls through to the own-skeleton path below.
            if (d.Valheim) return BuildOnBody(p, d, pieza);
            // Con la pose en cruz se pega directamente al esqueleto del jugador
            if (d.TPose) { var v = BuildOnPlayerSkeleton(p, d, pieza); if (v != null) return v; }
            var playerT = p.transform;

            var cabeza = anim.GetBoneTransform(HumanBodyBones.Head);
            float buscado = cabeza != null ? playerT.InverseTransformPoint(cabeza.position).y + 0.3f : 2.0f;
            float scale = buscado * MTMagiaPlugin.Mk1Volumen.Value;

            var mesh = UnityEngine.Object.Instantiate(d.Mesh);
            var vs = mesh.vertices;
            for (int i = 0; i < vs.Length; i++) vs[i] *= scale;
            mesh.vertices = vs;
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();

            var root = new GameObject("MT_Mk1_" + pieza);
            root.layer = p.gameObject.layer;
            root.transform.SetParent(playerT, false);

            var huesos = new Dictionary<string, Transform>();
            foreach (var j in d.Juntas)
            {
                var hueso = new GameObject("MT_Mk1_Hueso_" + j.Name).transform;
                hueso.SetParent(root.transform, false);
                hueso.localPosition = j.Pos * scale;
                huesos[j.Name] = hueso;
            }
            foreach (var j in d.Juntas)
            {
                if (j.Parent == "-" || !huesos.TryGetValue(j.Parent, out var padre)) continue;
                huesos[j.Name].SetParent(padre, true);
            }

            var guesos = new Transform[d.Bones.Length];
            var poses = new Matrix4x4[d.Bones.Length];
            for (int i = 0; i < guesos.Length; i++)
            {
                if (!huesos.TryGetValue(d.Bones[i], out var hueso))
                    hueso = huesos.ContainsKey("Hips") ? huesos["Hips"] : root.transform;
                guesos[i] = hueso;
                poses[i] = hueso.worldToLocalMatrix * root.transform.localToWorldMatrix;
            }
            mesh.bindposes = poses;

            var sk = root.AddComponent<SkinnedMeshRenderer>();
            sk.bones = guesos;
            sk.rootBone = huesos.ContainsKey("Hips") ? huesos["Hips"] : root.transform;
            sk.sharedMesh = mesh;
            sk.updateWhenOffscreen = true;

            var mat = Mk1Material.BodyDe(pieza);
            if (mat != null) sk.sharedMaterial = mat;

            var byName = new Dictionary<string, Transform>();
            foreach (var t in anim.GetComponentsInChildren<Transform>(true))
                if (!byName.ContainsKey(t.name)) byName[t.name] = t;

            var retarget = root.AddComponent<Mk1Retarget>();
            // Si la malla ya viene posada (en sí, o con la pose base aplicada por
            // Blender), no hay nada que volverle a quitar: el casco y la ropa se
            // clavan a los huesos tal cual vienen, que es lo que se ve en Blender
            var pose = (!d.PoseActual && MTMagiaPlugin.Mk1PoseBase.Value) ? BindPose(p) : null;
            foreach (var kv in huesos)
                if (byName.TryGetValue(kv.Key, out var tr))
                {
                    // Los huesos de la mano (salvo la mano misma) no se clavan
                    if (kv.Key.Contains("Hand") && kv.Key != "LeftHand" && kv.Key != "RightHand") continue;
                    if (pose != null && pose.TryGetValue(tr.name, out var m))
                        retarget.Add(kv.Value, tr, playerT, m.rotation, m.GetColumn(3));
                    else
                        retarget.Add(kv.Value, tr, playerT);
                }
            return root;
        }

        /// <summary>Una pieza sola, sin atarla al cuerpo del jugador: la malla
        /// tal cual, sin pesos de hueso, sin encoger ni acostar.</summary>
        public static Mesh StaticMesh(string pieza)
        {
            var d = LoadPart(pieza);
            if (d == null) return null;
            var m = UnityEngine.Object.Instantiate(d.Mesh);
            m.boneWeights = new BoneWeight[0];
            m.RecalculateBounds();
            return m;
        }

        /// <summary>La pieza en reposo, acostada: las juntas siguiendo a sus padres,
        /// con los brazos bajados los grados pedidos, y la malla sin pesos.</summary>
        public static Mesh RestingMesh(string pieza, float bajarBrazos = 75f) => PosedMesh(pieza, false, bajarBrazos);

        // De pie: brazos sueltos, sin acostar las piernas
        public static Mesh StandMesh(string pieza) => PosedMesh(pieza, true, 82f);

        // Una matriz por junta posada, más los pesos de la pieza mezclados:
        // el caso de una sola junta es la misma matriz de siempre.
        private static Mesh PosedMesh(string pieza, bool dePie, float bajarBrazos)
        {
            var d = LoadPart(pieza);
            if (d == null) return null;

            var s = MatricesReposo(d, bajarBrazos, dePie);
            // Las de pie quedan tiesas; las otras se acuestan (-90° en X)
            var r = dePie ? Matrix4x4.identity : Matrix4x4.Rotate(Quaternion.Euler(-90f, 0f, 0f));
            var m = UnityEngine.Object.Instantiate(d.Mesh);

            // The unscaled source mesh is read, so resting and standing meshes keep the file's
            // size.
            var vs = d.Mesh.vertices;
            var ns = d.Mesh.normals;
            var bw = d.Mesh.boneWeights;
            var m0 = new Vector3[vs.Length];
            var n0 = new Vector3[vs.Length];
            for (int v = 0; v < vs.Length; v++)
            {
                var w = bw[v];
                var x = Mezcla(s, w, vs[v], true);
                // Without one normal per vertex, every normal becomes up.
                var n = ns.Length == vs.Length ? Mezcla(s, w, ns[v], false) : Vector3.up;
                m0[v] = r.MultiplyPoint3x4(x);
                n0[v] = r.MultiplyVector(n).normalized;
            }
            m.vertices = m0;
            m.normals = n0;
            m.boneWeights = new BoneWeight[0];
            m.RecalculateBounds();
            return m;
        }

        private static Vector3 Mezcla(Matrix4x4[] s, BoneWeight w, Vector3 x, bool punto)
        {
            // La suma se reparte entre los pesos que hay — así llegue o no
            // llegue a 1 da lo mismo.
            var o = Vector3.zero;
            o += Uno(s, w.boneIndex0, x, punto) * w.weight0;
            o += Uno(s, w.boneIndex1, x, punto) * w.weight1;
            o += Uno(s, w.boneIndex2, x, punto) * w.weight2;
            o += Uno(s, w.boneIndex3, x, punto) * w.weight3;
            float suma = w.weight0 + w.weight1 + w.weight2 + w.weight3;
            // Dividing by the sum makes partial weights act as full ones: 0.3 and 0.3 on two
            // joints count as 0.5 each. A vertex with almost no weight is left where it is.
            return suma > 0.0001f ? o / suma : x;
        }

        private static Vector3 Uno(Matrix4x4[] s, int i, Vector3 x, bool punto)
        {
            // An index outside the matrix array counts as an unmoved joint.
            var m = i >= 0 && i < s.Length ? s[i] : Matrix4x4.identity;
            return punto ? m.MultiplyPoint3x4(x) : m.MultiplyVector(x);
        }

        // El giro de reposo de cada junta, puesto a mano
        static Quaternion GiroSuelo(string hueso, float brazos, bool dePie)
        {
            if (dePie)
                // De pie: los brazos a los lados, sueltos; sin acostar las piernas
                switch (hueso)
                {
                    // Left and right arms use opposite signs about Z so both drop the same way.
                    case "LeftArm":      return Quaternion.Euler(0, 0, brazos);
                    case "RightArm":     return Quaternion.Euler(0, 0, -brazos);
                    case "LeftForeArm":
                    case "RightForeArm": return Quaternion.Euler(-8f, 0, 0);
                    default:     return Quaternion.identity;
                }
            switch (hueso)
            {
                case "LeftArm":      return Quaternion.Euler(0, 0, brazos);
                case "RightArm":     return Quaternion.Euler(0, 0, -brazos);
                case "LeftForeArm":  return Quaternion.Euler(-55f, 0, 0);
                case "RightForeArm": return Quaternion.Euler(-30f, 0, 0);
                case "LeftUpLeg":    return Quaternion.Euler(-40f, 0, 0);
                case "LeftLeg":      return Quaternion.Euler(75f, 0, 0);
                case "RightUpLeg":   return Quaternion.Euler(-12f, 0, 4f);
                case "RightLeg":     return Quaternion.Euler(22f, 0, 0);
                default:             return Quaternion.identity;
            }
        }

        // Junta a junta, de padre a hijo, con la posición en reposo acumulada
        private static Matrix4x4[] MatricesReposo(RigData d, float brazos, bool dePie)
        {
            var porNombre = new Dictionary<string, Junta>();
            foreach (var j in d.Juntas) porNombre[j.Name] = j;

            var giro = new Dictionary<string, Quaternion>();
            var pos = new Dictionary<string, Vector3>();
            void Calcular(string nombre)
            {
                // Results are memoized, so each joint is computed once and its parent is always
                // computed first.
                if (giro.ContainsKey(nombre) || !porNombre.TryGetValue(nombre, out var j)) return;
                if (j.Parent == "-" || !porNombre.ContainsKey(j.Parent))
                {
                    // La raíz
                    giro[nombre] = GiroSuelo(nombre, brazos, dePie);
                    pos[nombre] = j.Pos;
                    return;
                }
                Calcular(j.Parent);
                var gp = giro[j.Parent];
                var pp = pos[j.Parent];
                // Se cuelga el hijo del padre, ya girado; el giro propio se
                // suma después
                pos[nombre] = pp + gp * (j.Pos - porNombre[j.Parent].Pos);
                // The joint's own turn is multiplied on the left, so it is applied after the
                // parent's, about world axes.
                giro[nombre] = GiroSuelo(nombre, brazos, dePie) * gp;
            }

            var o = new Matrix4x4[d.Bones.Length];
            for (int i = 0; i < o.Length; i++)
            {
                // A bone with no joint stays unmoved.
                if (!porNombre.TryGetValue(d.Bones[i], out var j)) { o[i] = Matrix4x4.identity; continue; }
                Calcular(j.Name);
                // Qi = R · T(-Pi): parte de la posición en reposo de la junta y
                // le da el giro del reposo
                o[i] = Matrix4x4.TRS(pos[j.Name], giro[j.Name], Vector3.one) * Matrix4x4.Translate(-j.Pos);
            }
            return o;
        }

        /// <summary>La pieza no se pega con pose en cruz y viene posada, o no se
        /// usa la pose base (o no existe).</summary>
        public static bool PartNeedsCalm(string pieza)
        {
            var d = LoadPart(pieza);
            // This is true for a missing piece and never true for a cross-pose piece. Otherwise it
            // is true when the piece comes posed or when the base pose setting is off.
            return d == null || (!d.TPose && (d.PoseActual || !MTMagiaPlugin.Mk1PoseBase.Value));
        }

        /// <summary>Una pieza hecha con los brazos en cruz, llevada al esqueleto
        /// del jugador y vuelta a clavar a los huesos REALES de Valheim: cada hueso
        /// de la pieza sigue a la junta más cercana que también tiene el jugador,
        /// y la malla se pega al cuerpo con sus mismos bindposes.</summary>
        private static GameObject BuildOnPlayerSkeleton(Player p, RigData d, string pieza)
        {
            var body = p.GetComponent<VisEquipment>()?.m_bodyModel;
            if (body == null || body.sharedMesh == null || body.bones == null) return null;
            var bind = body.sharedMesh.bindposes;
            // Bone names and rest positions come from the body's bindposes, which must pair one to
            // one with its bones. Otherwise the caller falls back to the piece's own skeleton.
            if (bind == null || bind.Length != body.bones.Length) return null;

            var playerT = p.transform;
            var bodyT = body.transform;
            var idx = new Dictionary<string, int>();
            var rest = new Vector3[bind.Length];
            for (int i = 0; i < bind.Length; i++)
            {
                if (body.bones[i] == null) continue;
                // When the body has duplicate names, the first bone with a given name wins.
                if (!idx.ContainsKey(body.bones[i].name)) idx[body.bones[i].name] = i;
                var inv = bind[i].inverse;
                // The translation column of the inverse bindpose is the bone's rest origin in body
                // mesh space. It is taken into player space so it compares with the piece, which
                // is also built in player space.
                rest[i] = playerT.InverseTransformPoint(bodyT.TransformPoint(inv.GetColumn(3)));
            }
            if (!idx.TryGetValue("Head", out int cabeza) || !idx.ContainsKey("Hips"))
            {
                MTMagiaPlugin.Log.LogWarning("Mk-I: el esqueleto del jugador no tiene Head/Hips; uso el esqueleto propio");
                return null;
            }

            var J = new Dictionary<string, Junta>();
            foreach (var j in d.Juntas) J[j.Name] = j;

            // La altura del jugador, de los pies a la cabeza, contra la de la pieza
            float suelo = float.MaxValue;
            foreach (var pie in new[] { "LeftFoot", "RightFoot", "LeftToeBase", "RightToeBase" })
                if (idx.TryGetValue(pie, out int k)) suelo = Mathf.Min(suelo, rest[k].y);
            // With none of the four foot bones found, the floor is taken at zero in player space.
            if (suelo == float.MaxValue) suelo = 0f;

            float pieY = J.ContainsKey("LeftFoot") ? J["LeftFoot"].Pos.y : 0f;
            float cabezaY = J.ContainsKey("Head") ? J["Head"].Pos.y : 0.9f;
            bool casco = pieza == "casco";
            float cascoEscala = MTMagiaPlugin.Mk1CascoEscala.Value;
            Vector3 centroCasco = rest[cabeza];
            bool ropa = pieza.StartsWith("ropa:");
            // This scale maps the piece's foot-to-head height onto the player's. Example: a player
            // head at 1.70 with the lowest foot at 0.05, and a piece head at 0.90 with its left
            // foot at 0.05, give 1.65 / 0.85 ≈ 1.94. That is then multiplied by RopaTalla for
            // clothes or by Mk1Volumen otherwise. The 0.1 floor keeps a flat or inverted piece
            // from dividing by zero or flipping.
            float s = (rest[cabeza].y - suelo) / Mathf.Max(0.1f, cabezaY - pieY)
                * (ropa ? MTMagiaPlugin.RopaTalla.Value : MTMagiaPlugin.Mk1Volumen.Value);

            var hijos = new Dictionary<string, List<string>>();

            // La junta más cercana, subiendo por los padres, que también tiene el jugador
            string Pivote(string name)
            {
                // The walk goes up at most 64 parents, so a loop in the joint list ends at Hips.
                for (int n = 0; name != null && name != "-" && n < 64; n++)
                {
                    if (idx.ContainsKey(name) && J.ContainsKey(name)) return name;
                    name = J.TryGetValue(name, out var jj) ? jj.Parent : null;
                }
                return "Hips";
            }

            // El giro que lleva el hueso de la pieza a la dirección del hueso del
            // jugador, si tiene un solo hijo
            Quaternion RotOf(string name)
            {
                // Only children that the player also has are counted in hijos. With zero or
                // several such children there is no single direction to match, and the bone keeps
                // its orientation.
                if (hijos.TryGetValue(name, out var hs) && hs.Count == 1 && idx.ContainsKey(name))
                {
                    var propio = (J[hs[0]].Pos - J[name].Pos) * s;
                    var suyo = rest[idx[hs[0]]] - rest[idx[name]];
                    if (propio.sqrMagnitude > 1e-8f && suyo.sqrMagnitude > 1e-8f)
                        return Quaternion.FromToRotation(propio, suyo);
                }
                return Quaternion.identity;
            }

            foreach (var j in d.Juntas)
            {
                if (!idx.ContainsKey(j.Name)) continue;
                // Children are grouped under their parent's name, and only those the player's
                // skeleton also has.
                if (!hijos.ContainsKey(j.Parent)) hijos[j.Parent] = new List<string>();
                hijos[j.Parent].Add(j.Name);
            }

            int nb = d.Bones.Length;
            var destino = new int[nb];
            var origen = new Vector3[nb];
            var llegada = new Vector3[nb];
            var giro = new Quaternion[nb];
            for (int i = 0; i < nb; i++)
            {
                // The target is the nearest ancestor both skeletons share. A bone only the player
                // knows is taken as is, and anything else goes to Hips.
                string to = J.ContainsKey(d.Bones[i]) ? Pivote(d.Bones[i]) : idx.ContainsKey(d.Bones[i]) ? d.Bones[i] : "Hips";
                if (!J.ContainsKey(to)) to = "Hips";
                destino[i] = idx[to];
                origen[i] = J[to].Pos * s;
                llegada[i] = rest[destino[i]];
                giro[i] = RotOf(to);
            }

            // Los brazos se bajan desde la cruz, salvo en la ropa
            float brazos = ropa ? 0f : MTMagiaPlugin.Mk1BrazosGrados.Value;
            // Unlike Seg.Side, 1 here is Left and 2 is Right, with 0 for bones that are not arm or
            // hand. lado is indexed by piece bone.
            var lado = new int[nb];
            for (int i = 0; i < nb; i++)
            {
                string nombre = d.Bones[i];
                if (nombre.Contains("Arm") || nombre.Contains("Hand"))
                    lado[i] = nombre.StartsWith("Left") ? 1 : nombre.StartsWith("Right") ? 2 : 0;
            }
            var hombro = new Vector3[3];
            var bajar = new Quaternion[3];
            for (int l = 1; l <= 2; l++)
            {
                string pre = l == 1 ? "Left" : "Right";
                bajar[l] = Quaternion.identity;
                if (idx.TryGetValue(pre + "Arm", out int brazo) && idx.TryGetValue(pre + "ForeArm", out int antebrazo))
                {
                    hombro[l] = rest[brazo];
                    var dir = rest[antebrazo] - rest[brazo];
                    // This rotation about the forward axis lowers the arm from the cross pose. Its
                    // sign follows which way the player's upper arm points in x, so both sides
                    // drop down. For a side the player lacks, hombro stays zero and bajar stays
                    // identity.
                    bajar[l] = Quaternion.AngleAxis(dir.x > 0f ? -brazos : brazos, Vector3.forward);
                }
            }

            var src = d.Mesh;
            var vs = src.vertices;
            var ns = src.normals;
            var bw = src.boneWeights;
            var nv = new Vector3[vs.Length];
            var nn = new Vector3[vs.Length];
            var nw = new BoneWeight[vs.Length];
            var bi = new int[4];
            var wt = new float[4];
            for (int v = 0; v < vs.Length; v++)
            {
                var w = bw[v];
                bi[0] = w.boneIndex0;
                bi[1] = w.boneIndex1;
                bi[2] = w.boneIndex2;
                bi[3] = w.boneIndex3;
                wt[0] = w.weight0;
                wt[1] = w.weight1;
                wt[2] = w.weight2;
                wt[3] = w.weight3;

                Vector3 x = vs[v] * s;
                Vector3 suma = Vector3.zero;
                Vector3 nor = Vector3.zero;
                float total = 0f;
                var hueso = new int[4];
                var peso = new float[4];
                int cuenta = 0;
                for (int q = 0; q < 4; q++)
                {
                    if (wt[q] <= 0f || bi[q] < 0 || bi[q] >= nb) continue;
                    int b = bi[q];
                    // Each weight moves the scaled point rigidly with its mapped joint. The point
                    // is taken relative to the piece joint (origen), turned by giro and placed at
                    // the player's rest joint (llegada). The weighted sum is divided by total
                    // further down.
                    suma += (llegada[b] + giro[b] * (x - origen[b])) * wt[q];
                    nor += giro[b] * ns[v] * wt[q];
                    total += wt[q];
                    // Several piece bones can map to the same player bone. Their weights are
                    // merged into one slot, so the four inputs give at most four distinct targets.
                    int dst = destino[b];
                    int sitio = -1;
                    for (int z = 0; z < cuenta; z++)
                        if (hueso[z] == dst) sitio = z;
                    if (sitio < 0)
                    {
                        sitio = cuenta++;
                        hueso[sitio] = dst;
                    }
                    peso[sitio] += wt[q];
                }
                // A vertex with no usable weight keeps its scaled position and its normal. It is
                // bound fully to the player's Hips, which the check above requires.
                if (total <= 0f)
                {
                    suma = x;
                    total = 1f;
                    nor = ns[v];
                    hueso[0] = idx["Hips"];
                    peso[0] = 1f;
                    cuenta = 1;
                }

                Vector3 o = suma / total;
                // The helmet grows or shrinks around the player's rest head position. With a
                // factor of 1.1, a point 0.2 from the head ends up 0.22 away.
                if (casco) o = centroCasco + (o - centroCasco) * cascoEscala;

                if (brazos != 0f)
                {
                    float izq = 0f, der = 0f;
                    for (int q = 0; q < 4; q++)
                    {
                        if (wt[q] <= 0f || bi[q] < 0 || bi[q] >= nb) continue;
                        if (lado[bi[q]] == 1) izq += wt[q];
                        else if (lado[bi[q]] == 2) der += wt[q];
                    }
                    int cual = izq >= der ? 1 : 2;
                    // This is the share of the vertex weight on its dominant arm, and the rotation
                    // is blended by it. At 60 degrees with half the weight on the arm, the vertex
                    // turns 30 degrees around the shoulder.
                    float f = Mathf.Max(izq, der) / total;
                    if (f > 0f)
                    {
                        var g = Quaternion.Slerp(Quaternion.identity, bajar[cual], f);
                        o = hombro[cual] + g * (o - hombro[cual]);
                        nor = g * nor;
                    }
                }

                // La ropa se separa un poco del cuerpo, hacia fuera
                if (ropa && nor.sqrMagnitude > 1e-8f)
                    o += nor.normalized * (MTMagiaPlugin.RopaSeparacion.Value * 0.01f);

                // The mesh is drawn with the body's own bones and bindposes, so vertices and
                // normals go from player space into the body renderer's local space.
                nv[v] = bodyT.InverseTransformPoint(playerT.TransformPoint(o));
                nn[v] = bodyT.InverseTransformDirection(playerT.TransformDirection(nor.normalized)).normalized;

                float reparto = 0f;
                // The merged weights are divided by their own sum, so each output vertex has
                // weights adding up to 1 even when the file's did not.
                for (int q = 0; q < cuenta; q++) reparto += peso[q];
                nw[v] = new BoneWeight
                {
                    boneIndex0 = hueso[0], weight0 = cuenta > 0 ? peso[0] / reparto : 0f,
                    boneIndex1 = hueso[1], weight1 = cuenta > 1 ? peso[1] / reparto : 0f,
                    boneIndex2 = hueso[2], weight2 = cuenta > 2 ? peso[2] / reparto : 0f,
                    boneIndex3 = hueso[3], weight3 = cuenta > 3 ? peso[3] / reparto : 0f,
                };
            }

            var mesh = new Mesh { name = "MT_Mk1_" + pieza + "_vh", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.vertices = nv;
            mesh.normals = nn;
            mesh.uv = src.uv;
            mesh.triangles = src.triangles;
            mesh.boneWeights = nw;
            // Reusing the body's bindposes lines up because sk.bones is the same array as
            // body.bones, and the weight indices written above index into it.
            mesh.bindposes = bind;
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();

            var go = new GameObject("MT_Mk1_" + pieza) { layer = p.gameObject.layer };
            go.transform.SetParent(bodyT, false);
            var sk = go.AddComponent<SkinnedMeshRenderer>();
            sk.bones = body.bones;
            sk.rootBone = body.rootBone;
            sk.sharedMesh = mesh;
            sk.updateWhenOffscreen = true;

            var mat = Mk1Material.BodyDe(pieza);
            if (mat != null) sk.sharedMaterial = mat;

            MTMagiaPlugin.Log.LogInfo($"Mk-I: «{pieza}» pegada al esqueleto de Valheim ({vs.Length} vértices, escala {s:0.00})");
            return go;
        }

        /// <summary>Una pieza montada sobre el cuerpo de Valheim por RigCuerpo</summary>
        private static GameObject BuildOnBody(Player p, RigData d, string pieza)
        {
            var body = p.GetComponent<VisEquipment>()?.m_bodyModel;
            Mesh m = RigCuerpo.SobreCuerpo(body, d.Bones, d.Mesh, false, out _);
            if (m == null) return null;
            m.name = "MT_" + pieza;
            var go = RigCuerpo.Montar(body, m, Mk1Material.BodyDe(pieza),
                "MT_Mk1_" + pieza, p.gameObject.layer, true);
            MTMagiaPlugin.Log.LogInfo($"«{pieza}» sobre el cuerpo de Valheim ({m.vertexCount} vértices)");
            return go;
        }

        /// <summary>Las matrices de reposo de cada hueso del cuerpo del jugador,
        /// en el mundo: localToWorld del cuerpo por la inversa de su bindpose.</summary>
        private static Dictionary<string, Matrix4x4> BindPose(Player p)
        {
            var body = p.GetComponent<VisEquipment>()?.m_bodyModel;
            if (body == null || body.sharedMesh == null || body.bones == null) return null;
            var bind = body.sharedMesh.bindposes;
            if (bind == null || bind.Length != body.bones.Length) return null;

            var d = new Dictionary<string, Matrix4x4>();
            var l2w = body.transform.localToWorldMatrix;
            for (int i = 0; i < bind.Length; i++)
                if (body.bones[i] != null) d[body.bones[i].name] = l2w * bind[i].inverse;
            return d;
        }

        /// <summary>El Mk-I con los huesos de Blender resueltos a los del jugador
        /// por su nombre</summary>
        private static GameObject BuildRig(Player p, Animator anim)
        {
            var playerT = p.transform;
            var cabeza = anim.GetBoneTransform(HumanBodyBones.Head);
            float buscado = cabeza != null ? playerT.InverseTransformPoint(cabeza.position).y + 0.3f : 2.0f;

            var mesh = UnityEngine.Object.Instantiate(_rigMesh);
            var vs = mesh.vertices;
            // Here the mesh is scaled by head height only; Mk1Volumen is not applied on this path.
            for (int i = 0; i < vs.Length; i++) vs[i] *= buscado;
            mesh.vertices = vs;
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();

            var root = new GameObject("MT_Mk1_Cuerpo");
            root.layer = p.gameObject.layer;
            root.transform.SetParent(playerT, false);

            var bones = new Transform[_rigBones.Length];
            var binds = new Matrix4x4[_rigBones.Length];
            var byName = new Dictionary<string, Transform>();
            foreach (var t in anim.GetComponentsInChildren<Transform>(true))
                if (!byName.ContainsKey(t.name)) byName[t.name] = t;

            for (int i = 0; i < bones.Length; i++)
            {
                // Each Blender bone name is resolved to a player transform in file order, so the
                // bone indices in the V lines line up with this array.
                var t = Resolve(_rigBones[i], anim, byName);
                bones[i] = t;
                binds[i] = t.worldToLocalMatrix * root.transform.localToWorldMatrix;
            }
            mesh.bindposes = binds;

            var r = root.AddComponent<SkinnedMeshRenderer>();
            r.bones = bones;
            r.rootBone = anim.GetBoneTransform(HumanBodyBones.Hips);
            r.sharedMesh = mesh;
            r.updateWhenOffscreen = true;

            var mat = Mk1Material.Get();
            if (mat != null) r.sharedMaterial = mat;

            return root;
        }

        // El lado se reconoce por el nombre
        private static Transform Resolve(string name, Animator anim, Dictionary<string, Transform> byName)
        {
            if (byName.TryGetValue(name, out var t)) return t;
            if (Enum.TryParse<HumanBodyBones>(name, out var hbb))
            {
                var b = anim.GetBoneTransform(hbb);
                if (b != null) return b;
            }
            // Unsided names get an empty prefix, so a plain "Hand" looks up "Hand".
            string s = name.StartsWith("Left") ? "Left" : name.StartsWith("Right") ? "Right" : "";
            if (name.Contains("Hand") && byName.TryGetValue(s + "Hand", out t)) return t;
            if (name.Contains("Toe") || name.Contains("Foot"))
                if (byName.TryGetValue(s + "Foot", out t)) return t;
            if (name.Contains("Head") && byName.TryGetValue("Head", out t)) return t;
            if (name.Contains("Shoulder") && byName.TryGetValue("Spine2", out t)) return t;
            if (name.StartsWith("Spine") && byName.TryGetValue("Spine2", out t)) return t;
            MTMagiaPlugin.Log.LogWarning($"Mk-I: hueso sin equivalente en el jugador: {name} (sigue a la cadera)");
            return anim.GetBoneTransform(HumanBodyBones.Hips);
        }

        /// <summary>El cuerpo del Mk-I pegado al jugador, a la altura de su cabeza,
        /// con cada vértice atado a los huesos del jugador para que siga sus
        /// animaciones.</summary>
        public static GameObject Build(Player p, Animator anim)
        {
            // Preferencia: si viene con sus propios huesos (rig de Blender), se usa ese
            if (LoadRig())
            {
                // Si trae su propio esqueleto (con el que ha salido del modelizador)
                // se usa el; si no, se le monta encima el de Valheim
                return MTMagiaPlugin.Mk1EsqueletoPropio.Value && _juntas != null && _juntas.Count > 0
                    ? BuildOwn(p, anim)
                    : BuildRig(p, anim);
            }

            // The OBJ is loaded once and kept. A failed load leaves _source null, so it is tried
            // again on the next call.
            if (_source == null)
            {
                _source = ObjModel.Load(MkPuente.Modelo("mk1_cuerpo.obj"), out var notas);
                if (_source == null) { MTMagiaPlugin.Log.LogWarning("Mk-I: falta Models/mk1_cuerpo.obj"); return null; }
            }

            var playerT = p.transform;
            var segs = new List<Seg>();
            foreach (var par in Cadenas)
            {
                var a = anim.GetBoneTransform(par[0]);
                if (a == null) continue;
                var b = anim.GetBoneTransform(par[1]);
                Vector3 pa = playerT.InverseTransformPoint(a.position);
                // A bone paired with itself has no child to aim at, so its segment end is made up.
                // The head goes 0.25 up, feet go 0.15 forward, and hands go 0.12 along the line
                // from their parent.
                Vector3 pb = (b != null && b != a) ? playerT.InverseTransformPoint(b.position)
                    : pa + (par[0] == HumanBodyBones.Head ? Vector3.up * 0.25f
                          : par[0].ToString().Contains("Foot") ? Vector3.forward * 0.15f
                          : (pa - playerT.InverseTransformPoint(a.parent.position)).normalized * 0.12f);
                string nom = par[0].ToString();
                int side = nom.StartsWith("Right") ? 1 : nom.StartsWith("Left") ? -1 : 0;
                segs.Add(new Seg { Bone = a, A = pa, B = pb, Side = side });
            }
            // If fewer than ten of the seventeen pairs are found, the skeleton is treated as too
            // incomplete to weight.
            if (segs.Count < 10) { MTMagiaPlugin.Log.LogWarning("Mk-I: faltan huesos para el esqueleto"); return null; }

            // La altura de la cabeza del jugador, más un poco
            var cabeza = anim.GetBoneTransform(HumanBodyBones.Head);
            float buscado = cabeza != null ? playerT.InverseTransformPoint(cabeza.position).y + 0.3f : 2.0f;
            float scale = buscado;

            var mesh = UnityEngine.Object.Instantiate(_source);
            mesh.name = "MT_Mk1_Cuerpo";
            var vs = mesh.vertices;
            for (int i = 0; i < vs.Length; i++) vs[i] *= scale;   // el cuerpo sube ENTERO, la escala se respeta
            mesh.vertices = vs;
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();

            // Cada vértice se reparte entre los dos huesos más cercanos, sin
            // cruzar al otro lado del cuerpo
            var bw = new BoneWeight[vs.Length];
            for (int i = 0; i < vs.Length; i++)
            {
                Vector3 v = vs[i];
                // The side is decided by x beyond 0.12 of the scaled height. Positive x counts as
                // right, matching Seg.Side. A sided vertex ignores segments of the opposite side,
                // while the central band sees them all.
                int side = v.x > 0.12f * scale ? 1 : v.x < -0.12f * scale ? -1 : 0;
                int i0 = -1, i1 = -1;
                float d0 = float.MaxValue, d1 = float.MaxValue;
                for (int s = 0; s < segs.Count; s++)
                {
                    if (side != 0 && segs[s].Side == -side) continue;
                    float d = DistSeg(v, segs[s].A, segs[s].B);
                    if (d < d0) { d1 = d0; i1 = i0; d0 = d; i0 = s; }
                    else if (d < d1) { d1 = d; i1 = s; }
                }
                // The weight is the inverse fourth power of distance, with 0.02 added so a vertex
                // lying on a bone does not divide by zero. Example: distances of 0.05 and 0.15
                // give raw weights of about 41650 and 1197, or 0.97 and 0.03 after normalizing.
                float w0 = 1f / Mathf.Pow(d0 + 0.02f, 4f);
                float w1 = i1 >= 0 ? 1f / Mathf.Pow(d1 + 0.02f, 4f) : 0f;
                float sum = w0 + w1;
                // With only one candidate, the second index is clamped to 0 and carries no weight.
                // Bone indices are indices into segs, and the bones array below follows the same
                // order.
                bw[i] = new BoneWeight { boneIndex0 = i0, weight0 = w0 / sum, boneIndex1 = Mathf.Max(0, i1), weight1 = w1 / sum };
            }
            mesh.boneWeights = bw;

            var root = new GameObject("MT_Mk1_Cuerpo");
            root.layer = p.gameObject.layer;
            root.transform.SetParent(playerT, false);

            var bones = new Transform[segs.Count];
            var poses = new Matrix4x4[segs.Count];
            for (int s = 0; s < segs.Count; s++)
            {
                bones[s] = segs[s].Bone;
                // The bindposes use the player's pose at build time as the rest pose. The vertices
                // were measured in player space, and root has an identity local transform under
                // the player, so the two spaces match.
                poses[s] = segs[s].Bone.worldToLocalMatrix * root.transform.localToWorldMatrix;
            }
            mesh.bindposes = poses;

            var r = root.AddComponent<SkinnedMeshRenderer>();
            r.bones = bones;
            r.rootBone = anim.GetBoneTransform(HumanBodyBones.Hips);
            r.sharedMesh = mesh;
            r.updateWhenOffscreen = true;

            var mat = Mk1Material.Get();
            if (mat != null) r.sharedMaterial = mat;

            return root;
        }

        private static float DistSeg(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector3.Distance(p, a + ab * t);
        }
    }
}
