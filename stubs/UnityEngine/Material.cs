// Stand-in for Unity's Material: a shader plus the colours, floats, textures and keywords set on it (nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private Shader m_shader;
        private readonly Tabla<string, Color> m_colores = new Tabla<string, Color>();
        private readonly Tabla<string, float> m_numeros = new Tabla<string, float>();
        private readonly Tabla<string, Vector4> m_vectores = new Tabla<string, Vector4>();
        private readonly Tabla<string, Texture> m_texturas = new Tabla<string, Texture>();
        private readonly List<string> m_palabras = new List<string>();
        private int m_colaRender = -1;

        public Material(Shader shader)
        {
            m_shader = shader;
        }

        public Material(Material source)
        {
            if (source is null) return;
            name = source.name;
            CopiarDe(source);
        }

        private void CopiarDe(Material source)
        {
            m_shader = source.m_shader;
            m_colores.CopiarDe(source.m_colores);
            m_numeros.CopiarDe(source.m_numeros);
            m_vectores.CopiarDe(source.m_vectores);
            m_texturas.CopiarDe(source.m_texturas);
            m_palabras.Clear();
            m_palabras.AddRange(source.m_palabras);
            m_colaRender = source.m_colaRender;
        }

        public Shader shader
        {
            get { return m_shader; }
            set { m_shader = value; }
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        // -1 = la cola del shader (Geometry, 2000), como Unity.
        public int renderQueue
        {
            // An unset queue always reads 2000 here, whatever the shader is; Unity returns the
            // shader's own queue, e.g. 3000 for a transparent shader.
            get { return m_colaRender >= 0 ? m_colaRender : 2000; }
            set { m_colaRender = value; }
        }

        public string[] shaderKeywords
        {
            get { return m_palabras.ToArray(); }
            set
            {
                m_palabras.Clear();
                if (value == null) return;
                foreach (string k in value)
                    if (!m_palabras.Contains(k)) m_palabras.Add(k);
            }
        }

        public void EnableKeyword(string keyword)
        {
            if (!m_palabras.Contains(keyword)) m_palabras.Add(keyword);
        }

        public void DisableKeyword(string keyword) { m_palabras.Remove(keyword); }

        public bool IsKeywordEnabled(string keyword) { return m_palabras.Contains(keyword); }

        public bool HasProperty(string name)
        {
            // True only for names already set on this material, whereas Unity checks the
            // properties the shader declares.
            return m_colores.ContainsKey(name) || m_numeros.ContainsKey(name) || m_vectores.ContainsKey(name) || m_texturas.ContainsKey(name);
        }

        public void SetColor(string name, Color value) { m_colores.Poner(name, value); }

        public Color GetColor(string name)
        {
            if (m_colores.TryGetValue(name, out Color c)) return c;
            if (m_vectores.TryGetValue(name, out Vector4 v)) return v;
            // A name never set gives white with no message here; Unity logs that the material has
            // no such property.
            return Color.white;
        }

        public void SetVector(string name, Vector4 value) { m_vectores.Poner(name, value); }

        public void SetFloat(string name, float value) { m_numeros.Poner(name, value); }

        public float GetFloat(string name) { return m_numeros.TryGetValue(name, out float f) ? f : 0f; }

        public void SetInt(string name, int value) { m_numeros.Poner(name, value); }

        public int GetInt(string name) { return (int)GetFloat(name); }

        public void SetTexture(string name, Texture value) { m_texturas.Poner(name, value); }

        public Texture GetTexture(string name) { return m_texturas.TryGetValue(name, out Texture t) ? t : null; }

        // Escala y desplazamiento de cada textura (por defecto 1,1 y 0,0, como en Unity).
        private readonly Tabla<string, Vector2> m_escalas = new Tabla<string, Vector2>();
        private readonly Tabla<string, Vector2> m_desplazamientos = new Tabla<string, Vector2>();

        public void SetTextureScale(string name, Vector2 value) { m_escalas.Poner(name, value); }
        public Vector2 GetTextureScale(string name) { return m_escalas.TryGetValue(name, out Vector2 v) ? v : Vector2.one; }
        public void SetTextureOffset(string name, Vector2 value) { m_desplazamientos.Poner(name, value); }
        public Vector2 GetTextureOffset(string name) { return m_desplazamientos.TryGetValue(name, out Vector2 v) ? v : Vector2.zero; }
        public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }
        public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }

        // Sin GPU: el pase se "activa" si hay shader.
        public bool SetPass(int pass) { return m_shader != null && pass == 0; }
    }
}
