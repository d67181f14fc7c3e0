/*
 * Builds a destructible earth wall at runtime, and reads Wavefront .obj/.mtl files to replace an
 * item prefab's visuals. MuroTierra.Spawn builds a wall mesh whose columns follow the ground under
 * each column. The same mesh is used for rendering and collision. Damage then subtracts each hit
 * until the wall is destroyed. For models, Load flattens a file into one mesh with one submesh per
 * material group and returns the material names in submesh order. Materials turns those names into
 * a Material array with matching indices, and ReplaceVisual hides the prefab's own renderers and
 * attaches a child that draws the mesh with those materials.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PRIRONOR.Magia;

/// <summary>Muro de tierra destructible.</summary>
public class MuroTierra : MonoBehaviour, IDestructible
{
    /// <summary>
    /// Set only by Spawn. Once it reaches zero or below, Damage ignores further hits.
    /// </summary>
    private float _health;

    public static MuroTierra Spawn(Vector3 center, Quaternion rot, float width, float height, float thick, float health, Material mat)
    {
        var go = new GameObject("MT_MuroDeTierra");
        go.transform.SetPositionAndRotation(center, rot);
        int sl = LayerMask.NameToLayer("static_solid");
        if (sl >= 0) go.layer = sl;

        // The transform must already be placed before this call, because BuildMesh raycasts from
        // world points derived from it.
        Mesh mesh = BuildMesh(go.transform, width, height, thick);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;

        // collider para bloquear el paso
        go.AddComponent<MeshCollider>().sharedMesh = mesh;

        var comp = go.AddComponent<MuroTierra>();
        comp._health = health;
        Fx.Visual("vfx_RockDestroyed", center, 1.4f);
        return comp;
    }

    /// <summary>Columnas irregulares apoyadas en el terreno, con tapas en los extremos.</summary>
    private static Mesh BuildMesh(Transform t, float width, float height, float thick)
    {
        // Seeding from Unity's random generator gives each wall a different silhouette.
        var rnd = new System.Random(UnityEngine.Random.Range(0, 99999));
        var v = new List<Vector3>();
        var tri = new List<int>();
        var uv = new List<Vector2>();
        // The wall has 15 cross-sections (0..14) of 4 vertices each (bottom-front, top-front,
        // top-back, bottom-back), so 60 vertices in total.
        const int cols = 14;
        const int downC = 4;
        int tierra = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        for (int i = 0; i <= cols; i++)
        {
            float lx = -width / 2f + width * i / cols;
            // The ray starts 6 units above the column and is 30 long, so it finds ground up to 24
            // units below the wall origin. On a miss, the column rests at local height 0.
            float top = Physics.Raycast(t.TransformPoint(new Vector3(lx, 0f, 0f)) + Vector3.up * 6f, Vector3.down, out var th, 30f, tierra, QueryTriggerInteraction.Ignore) ? th.point.y - t.position.y : 0f;
            // For example, with height 3 the column top lands between top+2.55 and top+3.45.
            float yy = top + height * (0.85f + 0.3f * (float)rnd.NextDouble());
            // The base sits one unit below the hit point so that no gap shows on slopes.
            float yBase = top - 1f;
            // The offset is at most ±0.125 along the thickness. It is shared by all four vertices
            // of the section, which shifts the whole slice.
            float xz = ((float)rnd.NextDouble() - 0.5f) * 0.25f;
            // capa frontal de terrones
            v.Add(new Vector3(lx, yBase, -thick / 2f + xz));
            // The top edge is 70% of the base thickness, which tapers the wall.
            v.Add(new Vector3(lx, yy, -thick / 2f * 0.7f + xz));
            v.Add(new Vector3(lx, yy, thick / 2f * 0.7f + xz));
            v.Add(new Vector3(lx, yBase, thick / 2f + xz));
            // coordenadas de textura
            float px = lx / 1.5f;
            uv.Add(new Vector2(px, yBase / 1.5f));
            uv.Add(new Vector2(px, yy / 1.5f));
            uv.Add(new Vector2(px + 0.3f, yy / 1.5f));
            uv.Add(new Vector2(px + 0.3f, yBase / 1.5f));
            if (i == 0) continue;
            // Each step links section i-1 to section i. With k1 wrapping from 3 to 0, the fourth
            // quad closes the underside. For example, i=1 with k=3 gives triangles (3,7,4) and
            // (3,4,0).
            int a0 = (i - 1) * downC, b0 = i * downC;
            for (int k = 0; k < downC; k++)
            {
                int k1 = (k + 1) % downC;
                tri.AddRange(new[] { a0 + k, b0 + k, b0 + k1, a0 + k, b0 + k1, a0 + k1 });
            }
        }
        // tapas de los extremos
        int f = cols * downC;
        tri.AddRange(new[] { 0, 1, 2, 0, 2, 3 });
        tri.AddRange(new[] { f, f + 2, f + 1, f, f + 3, f + 2 });

        var mesh = new Mesh { name = "MT_MuroTierra" };
        mesh.SetVertices(v);
        mesh.SetTriangles(tri, 0);
        mesh.SetUVs(0, uv);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    /// <summary>
    /// Pickaxe damage counts double. For example, blunt 20 plus pickaxe 15 removes 50 health.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (hit == null || _health <= 0f) return;
        float total = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce + hit.m_damage.m_chop + hit.m_damage.m_pickaxe * 2f + hit.m_damage.m_fire + hit.m_damage.m_frost + hit.m_damage.m_lightning + hit.m_damage.m_spirit;
        _health -= total;
        Fx.Visual("vfx_RockHit", hit.m_point, 1f);
        if (_health <= 0f)
        {
            // ráfaga de destrucción
            Bounds b = GetComponent<MeshRenderer>().bounds;
            // Six rock bursts are scattered over the wall's horizontal footprint at the height of
            // the bounds centre.
            for (int i = 0; i < 6; i++)
                Fx.Visual("vfx_RockDestroyed", b.center + new Vector3(UnityEngine.Random.Range(-b.extents.x, b.extents.x), 0f,
                    UnityEngine.Random.Range(-b.extents.z, b.extents.z)), 1.2f);
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}

/// <summary>Lector de .obj/.mtl: mallas + texturas/colores de modelos de Blender.</summary>
public static class ObjModel
{
    /// <summary>
    /// Holds one .mtl entry: diffuse and emission colours and the full path of its diffuse texture.
    /// </summary>
    private class MtlColor
    {
        public Color Diffuse;
        public Color Emission;
        public string Texture;
    }

    /// <summary>
    /// Diffuse colours used when a material name has no .mtl entry.
    /// </summary>
    private static readonly Dictionary<string, Color> Colors = new()
    {
        {"Madera", new Color(0.45f, 0.28f, 0.15f)}, {"Cuero", new Color(0.2f, 0.12f, 0.07f)},
        {"Hierro", new Color(0.5f, 0.5f, 0.53f)}, {"Cristal", new Color(0.35f, 0.65f, 1f)},
    };
    /// <summary>
    /// Keyed by file path. Missing files are cached as null, so they are not checked again.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Textures = new();

    /// <summary>Aplana un .obj (todos sus objetos) en una sola malla.</summary>
    public static Mesh Load(string path, out List<string> materialNames)
    {
        materialNames = new List<string>();
        if (!File.Exists(path)) return null;
        var pos = new List<Vector3>();
        var norm = new List<Vector3>();
        var uv = new List<Vector2>();
        var fpos = new List<Vector3>();
        var fnorm = new List<Vector3>();
        var fuv = new List<Vector2>();
        var mats = new List<List<int>>();
        List<int> cur = null;
        var c = CultureInfo.InvariantCulture;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            switch (p[0])
            {
                case "v": pos.Add(new Vector3(-float.Parse(p[1], c), float.Parse(p[2], c), float.Parse(p[3], c))); break;
                case "vn": norm.Add(new Vector3(-float.Parse(p[1], c), float.Parse(p[2], c), float.Parse(p[3], c))); break;
                case "vt": uv.Add(new Vector2(float.Parse(p[1], c), float.Parse(p[2], c))); break;
                // Every usemtl opens a new submesh, even when the name repeats. An index into
                // materialNames is therefore always the submesh index.
                case "usemtl": materialNames.Add(p.Length > 1 ? p[1] : "default"); cur = new List<int>(); mats.Add(cur); break;
                case "f":
                    // Faces that appear before any usemtl are grouped under "default".
                    if (cur == null) { materialNames.Add("default"); cur = new List<int>(); mats.Add(cur); }
                    var idx = new List<int>();
                    for (int i = 1; i < p.Length; i++)
                    {
                        string[] parts = p[i].Split('/');
                        fpos.Add(pos[Index(parts[0], pos.Count)]);
                        // A corner without a UV gets (0,0), and one without a normal points
                        // straight up.
                        fuv.Add(parts.Length > 1 && parts[1].Length > 0 ? uv[Index(parts[1], uv.Count)] : Vector2.zero);
                        fnorm.Add(parts.Length > 2 && parts[2].Length > 0 ? norm[Index(parts[2], norm.Count)] : Vector3.up);
                        idx.Add(fpos.Count - 1);
                    }
                    // The polygon is fan-triangulated from its first corner. A quad a,b,c,d yields
                    // (a,c,b) and (a,d,c).
                    for (int i = 1; i + 1 < idx.Count; i++) { cur.Add(idx[0]); cur.Add(idx[i + 1]); cur.Add(idx[i]); }
                    break;
            }
        }
        var mesh = new Mesh { name = Path.GetFileNameWithoutExtension(path) };
        // 16-bit indices stop at 65535, so larger meshes switch to 32-bit.
        if (fpos.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.SetVertices(fpos);
        mesh.SetNormals(fnorm);
        mesh.SetUVs(0, fuv);
        mesh.subMeshCount = mats.Count;
        for (int i = 0; i < mats.Count; i++) mesh.SetTriangles(mats[i], i);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// OBJ indices are 1-based, and negative ones count back from the end. With count 10, "3" maps
    /// to 2 and "-1" maps to 9.
    /// </summary>
    private static int Index(string s, int count)
    {
        int i = int.Parse(s, CultureInfo.InvariantCulture);
        return i > 0 ? i - 1 : count + i;
    }

    private static Texture2D LoadTexture(string path)
    {
        if (Textures.TryGetValue(path, out Texture2D t)) return t;
        t = File.Exists(path) ? AssetUtils.LoadTexture(path, true) : null;
        return Textures[path] = t;
    }

    /// <summary>
    /// map_Kd takes its last token, skipping any options, and resolves it relative to the .mtl
    /// folder. Lines before the first newmtl are ignored.
    /// </summary>
    private static Dictionary<string, MtlColor> ReadMtl(string path)
    {
        var result = new Dictionary<string, MtlColor>();
        if (path == null || !File.Exists(path)) return result;
        var c = CultureInfo.InvariantCulture;
        MtlColor current = null;
        foreach (string raw in File.ReadAllLines(path))
        {
            string[] p = raw.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) continue;
            if (current != null && p[0] == "map_Kd" && p.Length > 1)
                current.Texture = Path.Combine(Path.GetDirectoryName(path), p[p.Length - 1]);
            else if (p[0] == "newmtl" && p.Length > 1) { current = new MtlColor { Diffuse = Color.gray, Emission = Color.black }; result[p[1]] = current; }
            else if (current != null && p.Length >= 4 && (p[0] == "Kd" || p[0] == "Ke"))
            {
                // color del .mtl pasado de espacio lineal a gamma
                var col = new Color(Mathf.LinearToGammaSpace(float.Parse(p[1], c)), Mathf.LinearToGammaSpace(float.Parse(p[2], c)), Mathf.LinearToGammaSpace(float.Parse(p[3], c)));
                if (p[0] == "Kd") current.Diffuse = col; else current.Emission = col;
            }
        }
        return result;
    }

    /// <summary>
    /// The result has one slot per name, in the same order. A slot stays null when there is no
    /// template and none of the three shaders is found.
    /// </summary>
    public static Material[] Materials(List<string> names, Material template, string mtlPath = null)
    {
        Dictionary<string, MtlColor> mtl = ReadMtl(mtlPath);
        var mats = new Material[names.Count];
        for (int i = 0; i < names.Count; i++)
        {
            Shader shader = Shader.Find("Custom/Piece") ?? Shader.Find("Custom/Lit") ?? Shader.Find("Sprites/Default");
            Material m = template != null ? new Material(template) : shader != null ? new Material(shader) : null;
            if (m == null) continue;
            m.name = "MT_" + names[i];
            if (!mtl.ContainsKey(names[i]))
            {
                int dot = names[i].LastIndexOf('.');
                // A name such as "Metal.001" falls back to the "Metal" entry. The alias is stored
                // so later lookups hit directly.
                if (dot > 0 && mtl.TryGetValue(names[i].Substring(0, dot), out MtlColor sinExt)) mtl[names[i]] = sinExt;
            }
            Color diffuse = mtl.TryGetValue(names[i], out MtlColor mc) ? mc.Diffuse : Colors.TryGetValue(names[i], out Color col) ? col : Color.gray;
            // mc is null whenever the lookup failed. Only then does "Cristal" glow, at 1.5 times
            // its diffuse colour.
            Color emission = mc != null ? mc.Emission : names[i] == "Cristal" ? diffuse * 1.5f : Color.black;
            Texture2D tex = mc != null && mc.Texture != null ? LoadTexture(mc.Texture) : null;
            // A white texture keeps the _Color tint visible instead of the template's texture, and
            // the template's normal map is cleared.
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex != null ? tex : Texture2D.whiteTexture);
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
            if (m.HasProperty("_Color")) m.SetColor("_Color", diffuse);
            // Emission below 0.01 leaves the keyword off, which means StoneColor skips this
            // material.
            if (emission.maxColorComponent > 0.01f && m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", emission * 1.5f); }
            mats[i] = m;
        }
        return mats;
    }

    /// <summary>Reemplaza la visual de un objeto: prefab oculto + malla nuestra.</summary>
    public static void ReplaceVisual(GameObject itemPrefab, Mesh mesh, Material[] mats, Vector3 handEuler, Vector3 handOffset, Vector3? groundEuler = null)
    {
        Transform attach = itemPrefab.transform.Find("attach");
        foreach (Renderer r in itemPrefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        // luces y partículas toman el color de la emisión del modelo
        Color stone = StoneColor(mats);
        foreach (Light l in itemPrefab.GetComponentsInChildren<Light>(true)) { l.enabled = false; l.color = stone; }
        foreach (ParticleSystem ps in itemPrefab.GetComponentsInChildren<ParticleSystem>(true))
        {
            var emission = ps.emission; emission.enabled = false; // apaga la emisión de partículas
            var main = ps.main; main.startColor = stone; // las chispas heredan el color del objeto
        }
        if (attach != null)
        {
            Add(attach, "MT_Modelo", mesh, mats, Quaternion.Euler(handEuler), handOffset);
        }
        else
        {
            // sin attach: malla directa en la raíz
            Add(itemPrefab.transform, "MT_ModeloSuelo", mesh, mats, Quaternion.Euler(groundEuler ?? new Vector3(0f, 0f, 90f)), Vector3.zero);
        }
    }

    // Color de la emisión más intensa de los materiales, normalizado
    private static Color StoneColor(Material[] mats)
    {
        // For example, an emission of (0.6,0.3,0) becomes (1,0.5,0).
        Color best = Color.black;
        foreach (Material m in mats)
        {
            if (m == null || !m.HasProperty("_EmissionColor") || !m.IsKeywordEnabled("_EMISSION")) continue;
            Color e = m.GetColor("_EmissionColor");
            if (e.maxColorComponent > best.maxColorComponent) best = e;
        }
        if (best.maxColorComponent <= 0.01f) return new Color(1f, 0.9f, 0.7f); // blanco cálido por defecto
        return best / best.maxColorComponent; // solo el color, intensidad normalizada
    }

    /// <summary>
    /// Local rotation and position are applied after parenting without keeping world position. The
    /// part takes its parent's layer.
    /// </summary>
    private static void Add(Transform parent, string name, Mesh mesh, Material[] mats, Quaternion rot, Vector3 pos, Transform skipIfParentIs = null)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent, false);
        part.transform.localRotation = rot;
        part.transform.localPosition = pos;
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterials = mats;
        part.layer = parent.gameObject.layer;
    }
}
