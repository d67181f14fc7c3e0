// Stand-in for TextMesh Pro's TMP_Text: keeps its text, size, style and color; measures text plainly; draws nothing.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = "";
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private FontStyles m_fontStyle;

        public virtual string text
        {
            get { return m_text; }
            set { m_text = value; }
        }

        public float fontSize
        {
            get { return m_fontSize; }
            set { m_fontSize = value; }
        }

        public FontStyles fontStyle
        {
            get { return m_fontStyle; }
            set { m_fontStyle = value; }
        }

        /// <summary>Width of the longest line and height of all lines at this font size.</summary>
        public Vector2 GetPreferredValues(string text)
        {
            string[] lineas = (text ?? "").Split('\n');
            int largo = 0;
            foreach (string l in lineas) largo = Math.Max(largo, l.Length);
            float ancho = (m_fontStyle & FontStyles.Bold) != 0 ? 0.6f : 0.55f;
            return new Vector2(largo * m_fontSize * ancho, lineas.Length * m_fontSize * 1.2f);
        }

        public TMP_FontAsset font { get; set; }

        public Material fontSharedMaterial { get; set; }

        public float outlineWidth { get; set; }

        public bool enableWordWrapping { get; set; } = true;

        public TextOverflowModes overflowMode { get; set; }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        /// <summary>The alpha of the text's colour.</summary>
        public float alpha
        {
            get { return color.a; }
            set { Color c = color; c.a = value; color = c; }
        }
    }
}
