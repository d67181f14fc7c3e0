// Stand-in for Unity's AssetBundle: holds named assets; the stand-in engine can't decode Unity's bundle files, so loading one fails as a bad file does.
using System.Collections.Generic;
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
            Debug.LogError("Failed to read data for the AssetBundle: this engine stand-in cannot decode Unity asset data (" + (binary?.Length ?? 0) + " bytes).");
            return null;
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
