// Stand-in for Unity's Resources: finds every live object of a type, scene objects and assets alike.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var lista = new List<T>();
            foreach (Object o in Bucle.Todos(typeof(T))) lista.Add((T)o);
            return lista.ToArray();
        }

        /// <summary>The engine's built-in assets: its fonts (named, nothing rasterized).</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Font) && (path == "LegacyRuntime.ttf" || path == "Arial.ttf"))
                return (T)(Object)(s_fuentes.TryGetValue(path, out Font f) ? f : s_fuentes[path] = new Font(System.IO.Path.GetFileNameWithoutExtension(path)));
            throw new System.ArgumentException(path + " is not a valid built-in resource.");
        }

        private static readonly Dictionary<string, Font> s_fuentes = new Dictionary<string, Font>();
    }
}
