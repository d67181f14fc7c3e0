// Stand-in for Unity's Shader: Shader.Find gives one shared Shader per name.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_porNombre = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (s_porNombre)
            {
                if (!s_porNombre.TryGetValue(name, out Shader s) || s == null)
                {
                    s = new Shader { name = name };
                    s_porNombre[name] = s;
                }
                return s;
            }
        }

        // Sin GPU no hay nada que no se pueda usar.
        public bool isSupported { get { return true; } }

        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        /// <summary>Un id fijo por nombre de propiedad, como en Unity.</summary>
        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name ?? "", out int id)) s_ids[name ?? ""] = id = s_ids.Count + 1;
                return id;
            }
        }
    }
}
