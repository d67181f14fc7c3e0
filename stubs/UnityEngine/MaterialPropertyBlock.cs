// Stand-in for Unity's MaterialPropertyBlock: per-renderer overrides of material properties (kept by property id).
using System.Collections.Generic;

namespace UnityEngine
{
    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> m_colores = new Dictionary<int, Color>();
        private readonly Dictionary<int, float> m_numeros = new Dictionary<int, float>();

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { m_colores[nameID] = value; }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { return m_colores.TryGetValue(nameID, out Color c) ? c : Color.clear; }

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { m_numeros[nameID] = value; }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { return m_numeros.TryGetValue(nameID, out float f) ? f : 0f; }

        private readonly Dictionary<int, Vector4> m_vectores = new Dictionary<int, Vector4>();
        private readonly Dictionary<int, Texture> m_texturas = new Dictionary<int, Texture>();

        /// <summary>
        /// Vectors and textures can be stored but not read back here, while Unity's block also
        /// offers GetVector and GetTexture.
        /// </summary>
        public void SetVector(int nameID, Vector4 value) { m_vectores[nameID] = value; }
        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { m_texturas[nameID] = value; }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }

        public void Clear() { m_colores.Clear(); m_numeros.Clear(); m_vectores.Clear(); m_texturas.Clear(); }

        internal void CopiarA(MaterialPropertyBlock destino)
        {
            destino.Clear();
            foreach (var par in m_colores) destino.m_colores[par.Key] = par.Value;
            foreach (var par in m_numeros) destino.m_numeros[par.Key] = par.Value;
            foreach (var par in m_vectores) destino.m_vectores[par.Key] = par.Value;
            foreach (var par in m_texturas) destino.m_texturas[par.Key] = par.Value;
        }
    }
}
