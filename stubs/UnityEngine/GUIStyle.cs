// Stand-in for Unity's GUIStyle: keeps how a control looks; CalcSize/CalcHeight measure text plainly (length x font size).
using System;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public class GUIStyle
    {
        internal const int TamanoPorDefecto = 13;
        private static readonly Regex s_etiquetas = new Regex("<[^<>]*>");

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copia();
            hover = other.hover.Copia();
            active = other.active.Copia();
            focused = other.focused.Copia();
            margin = other.margin.Copia();
            padding = other.padding.Copia();
            alignment = other.alignment;
            clipping = other.clipping;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            richText = other.richText;
            wordWrap = other.wordWrap;
        }

        public static GUIStyle none { get { return new GUIStyle(); } }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }

        private int Tamano { get { return fontSize > 0 ? fontSize : TamanoPorDefecto; } }

        private float AnchoLetra { get { return Tamano * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f); } }

        private float AltoLinea { get { return Tamano * 1.2f; } }

        private string[] Lineas(GUIContent content)
        {
            string t = content?.text ?? "";
            if (richText) t = s_etiquetas.Replace(t, "");
            return t.Split('\n');
        }

        /// <summary>Width of the longest line and height of all lines, plus padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            // Width is characters in the longest line times a fixed letter width (0.55 of the
            // size, 0.6 when bold), not glyph advances from the font as in Unity; e.g. 10 letters
            // at the default size 13 give 71.5 plus padding.
            string[] lineas = Lineas(content);
            int largo = 0;
            foreach (string l in lineas) largo = Math.Max(largo, l.Length);
            return new Vector2(largo * AnchoLetra + padding.horizontal, lineas.Length * AltoLinea + padding.vertical);
        }

        /// <summary>Height of the text in that width: wrapped lines when wordWrap.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            string[] lineas = Lineas(content);
            int filas = 0;
            // Rows are filled by character count and break mid-word, whereas Unity wraps at word
            // boundaries.
            int porFila = Math.Max(1, (int)((width - padding.horizontal) / AnchoLetra));
            foreach (string l in lineas)
                filas += wordWrap ? Math.Max(1, (l.Length + porFila - 1) / porFila) : 1;
            return filas * AltoLinea + padding.vertical;
        }
    }
}
