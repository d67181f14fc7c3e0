// Stand-in for Unity's MaterialPropertyBlock: per-renderer overrides of material properties, kept by property id; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> m_valores = new Dictionary<int, object>();

        public bool isEmpty { get { return m_valores.Count == 0; } }

        public void Clear() { m_valores.Clear(); }

        public void SetColor(int nameID, Color value) { m_valores[nameID] = value; }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { m_valores[nameID] = value; }
        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { m_valores[nameID] = value; }
        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { m_valores[nameID] = value; }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }

        // Copia de lo que tiene (el renderer guarda la suya, como Unity).
        internal MaterialPropertyBlock Copia()
        {
            var c = new MaterialPropertyBlock();
            foreach (KeyValuePair<int, object> kv in m_valores) c.m_valores[kv.Key] = kv.Value;
            return c;
        }
    }
}
