// Stand-in for Unity's Font: a named font (OS fonts are only named; nothing is rasterized).
namespace UnityEngine
{
    public class Font : Object
    {
        public Font() { }

        public Font(string name) { this.name = name; }

        public int fontSize { get; private set; }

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
