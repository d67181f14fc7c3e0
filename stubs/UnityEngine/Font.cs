// Stand-in for Unity's Font: a named font (OS fonts are only named; nothing is rasterized).
namespace UnityEngine
{
    public class Font : Object
    {
        public Font() { }

        public Font(string name) { this.name = name; }

        public int fontSize { get; private set; }

        private Material m_material;
        /// <summary>El material con que se pinta el texto de esta fuente (uno por fuente).</summary>
        public Material material
        {
            get { return m_material ?? (m_material = new Material(Shader.Find("GUI/Text Shader")) { name = name }); }
            set { m_material = value; }
        }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return new Font(fontname) { fontSize = size };
        }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            string nombre = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "";
            return new Font(nombre) { fontSize = size };
        }
    }
}
