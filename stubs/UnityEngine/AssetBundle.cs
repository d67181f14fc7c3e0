// Stand-in for Unity's AssetBundle: holds named assets; the stand-in engine can't decode Unity's bundle files, so loading one fails as a bad file does.
// A placeholder bundle (missing art) is Wavefront OBJ text: each object ("o NAME", its "v" and "f" lines) is a mesh asset of that name.
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>();

        private AssetBundle() { }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            return LoadFromMemory(File.ReadAllBytes(path));
        }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            AssetBundle paquete = LeerObj(binary);
            if (paquete != null)
                return paquete;
            Debug.LogError("Failed to read data for the AssetBundle: this engine stand-in cannot decode Unity asset data (" + (binary?.Length ?? 0) + " bytes).");
            return null;
        }

        // The meshes of an OBJ text, one per object; null when the data holds none (a real bundle file, or anything else).
        private static AssetBundle LeerObj(byte[] datos)
        {
            if (datos == null || System.Array.IndexOf(datos, (byte)0) >= 0)
                return null;   // binary data: not text
            var mallas = new Dictionary<string, Object>();
            var vertices = new List<Vector3>();
            var locales = new Dictionary<int, int>();
            var suyos = new List<Vector3>();
            var triangulos = new List<int>();
            string nombre = null;
            // A last "o" line closes the last object.
            foreach (string linea in (System.Text.Encoding.UTF8.GetString(datos) + "\no").Split('\n'))
            {
                string[] p = linea.Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
                if (p.Length > 3 && p[0] == "v")
                    vertices.Add(new Vector3(float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture), float.Parse(p[3], CultureInfo.InvariantCulture)));
                else if (p.Length > 0 && p[0] == "o")
                {
                    // The object before this one is complete.
                    if (nombre != null && triangulos.Count > 0)
                        mallas[nombre] = new Mesh { name = nombre, vertices = suyos.ToArray(), triangles = triangulos.ToArray() };
                    nombre = p.Length > 1 ? p[1] : null;
                    locales.Clear(); suyos.Clear(); triangulos.Clear();
                }
                else if (p.Length > 3 && p[0] == "f" && nombre != null)
                    for (int i = 2; i + 1 < p.Length; i++)
                        foreach (string esquina in new[] { p[1], p[i], p[i + 1] })
                        {
                            // "v", "v/vt" or "v/vt/vn": the vertex number counts from 1 over the whole file.
                            int v = int.Parse(esquina.Split('/')[0], CultureInfo.InvariantCulture) - 1;
                            if (!locales.TryGetValue(v, out int local)) { locales[v] = local = suyos.Count; suyos.Add(vertices[v]); }
                            triangulos.Add(local);
                        }
            }
            if (mallas.Count == 0)
                return null;
            var paquete = new AssetBundle();
            foreach (var par in mallas) paquete.m_assets[par.Key] = par.Value;
            return paquete;
        }

        public string[] GetAllAssetNames() { return new List<string>(m_assets.Keys).ToArray(); }

        public T[] LoadAllAssets<T>() where T : Object
        {
            var lista = new List<T>();
            foreach (var a in m_assets.Values) if (a is T t) lista.Add(t);
            return lista.ToArray();
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            foreach (var par in m_assets)
                if (par.Value is T t && (string.Equals(par.Key, name, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetFileNameWithoutExtension(par.Key), name, System.StringComparison.OrdinalIgnoreCase)))
                    return t;
            return null;
        }
    }
}
