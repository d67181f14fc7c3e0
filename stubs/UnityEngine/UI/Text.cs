// Stand-in for Unity's UI Text: keeps its text, font, size, style, alignment and wrapping; measures plainly; draws nothing (PantallaUgui lists it).
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        [SerializeField] private string m_Text = "";
        private TextGenerator m_generador;

        public virtual string text
        {
            get { return m_Text; }
            set { m_Text = value ?? ""; }
        }

        public Font font { get; set; }

        public int fontSize { get; set; } = 14;

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }

        public HorizontalWrapMode horizontalOverflow { get; set; }

        public VerticalWrapMode verticalOverflow { get; set; }

        public bool resizeTextForBestFit { get; set; }

        public int resizeTextMinSize { get; set; } = 10;

        public int resizeTextMaxSize { get; set; } = 40;

        /// <summary>
        /// This is fixed at 1, unlike Unity, where it follows the scale factor of the canvas.
        /// </summary>
        public float pixelsPerUnit { get { return 1f; } }

        public TextGenerator cachedTextGeneratorForLayout { get { return m_generador ?? (m_generador = new TextGenerator()); } }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings
            {
                font = font, fontSize = fontSize, fontStyle = fontStyle, generationExtents = extents, scaleFactor = 1f,
                horizontalOverflowWrap = horizontalOverflow == HorizontalWrapMode.Wrap
            };
        }
    }
}
