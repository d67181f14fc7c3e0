// Stand-in for Unity's GUISkin: the styles of the built-in controls, with Unity's default look.
namespace UnityEngine
{
    /// <summary>
    /// Only label, button, box and textField exist in this stub; Unity's GUISkin also holds toggle,
    /// window, scrollbar, slider and other styles, plus its settings.
    /// </summary>
    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = Estilo(TextAnchor.UpperLeft, true, new RectOffset(2, 2, 1, 2));
        public GUIStyle button { get; set; } = Estilo(TextAnchor.MiddleCenter, false, new RectOffset(6, 6, 3, 3));
        public GUIStyle box { get; set; } = Estilo(TextAnchor.UpperCenter, true, new RectOffset(4, 4, 4, 4));
        public GUIStyle textField { get; set; } = Estilo(TextAnchor.UpperLeft, false, new RectOffset(3, 3, 3, 3), TextClipping.Clip);

        private static GUIStyle Estilo(TextAnchor alineado, bool envolver, RectOffset relleno, TextClipping recorte = TextClipping.Overflow)
        {
            var s = new GUIStyle { alignment = alineado, wordWrap = envolver, padding = relleno, margin = new RectOffset(4, 4, 2, 2), clipping = recorte };
            s.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            s.hover.textColor = Color.white;
            s.active.textColor = Color.white;
            s.focused.textColor = Color.white;
            return s;
        }
    }
}
