using System.Text.RegularExpressions;
using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>Estética compartida de las ventanas de MT HUD.</summary>
    public static class MTGui
    {
        private static Texture2D _white;
        private static Texture2D _panel;
        private static Texture2D _border;
        private static GUIStyle _style;

        private static Font ValheimFont()
        {
            return Fuentes.Averia();
        }
        private static Texture2D Solid(Color c)
        {
            // A 1x1 texture is enough because DrawTexture stretches it over any rect.
            // HideAndDontSave keeps it out of the scene and from being unloaded as an unused
            // asset.
            var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }
        private static void Init()
        {
            if (_white != null) return;
            _white = Solid(Color.white);
            _panel = Solid(new Color(0.08f, 0.07f, 0.06f, 0.78f));
            _border = Solid(new Color(0.55f, 0.4f, 0.2f, 0.9f));
        }

        public static readonly Color Oro = new Color(1f, 0.72f, 0.36f);    // línea natural
        public static readonly Color Texto = new Color(0.93f, 0.90f, 0.84f);
        public static readonly Color Gris = new Color(0.82f, 0.78f, 0.7f);
        public static readonly Color Naranja = new Color(1f, 0.55f, 0.12f);    // Toki
        public static readonly Color Azul = new Color(0.45f, 0.7f, 1f);
        public static readonly Color Rojo = new Color(1f, 0.35f, 0.3f);

        /// <summary>Escala HUD respecto a 1080p.</summary>
        public static float Scale => Mathf.Clamp(Screen.height / 1080f, 0.75f, 2f);

        /// <summary>
        /// Every call returns the same shared instance, reconfigured each time. Draw with it before
        /// calling Style again, or its settings are overwritten.
        /// </summary>
        public static GUIStyle Style(int size, Color color, TextAnchor anchor = TextAnchor.MiddleLeft, bool bold = false)
        {
            Init();
            // Un solo estilo reutilizado: las ventanas repintan cada fotograma, así
            // se evita crear un GUIStyle nuevo por cada texto cada frame.
            if (_style == null)
                _style = new GUIStyle(GUI.skin.label) { richText = true, wordWrap = false };
            _style.font = ValheimFont();                                       // la de Valheim (custom-font-ready)
            // El texto de la ventana sigue la escala HUD.
            _style.fontSize = Mathf.RoundToInt(size * Scale);
            _style.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            _style.alignment = anchor;
            _style.normal.textColor = color;
            return _style;
        }

        /// <summary>
        /// Etiqueta con la fuente de Valheim, con sombra y respetando la escala HUD.
        /// </summary>
        public static void Label(Rect r, string text, int size, Color color,
                                 TextAnchor anchor = TextAnchor.MiddleLeft, bool bold = false)
        {
            // Sombra: el MISMO texto en negro un pixel detras, solo para colores claros.
            GUIStyle sombra = Style(size, new Color(0, 0, 0, 0.85f), anchor, bold);
            // Dark text gets no shadow. Colour tags are stripped so the shadow stays black instead
            // of taking the tag's colour.
            if (color.grayscale >= 0.45f)
                GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), StripColors(text), sombra);
            sombra = Style(size, color, anchor, bold);
            GUI.Label(r, text, sombra);
        }

        /// <summary>Como <see cref="Label"/> pero con ajuste de línea (texto multilínea).</summary>
        public static void LabelWrap(Rect r, string text, int size, Color color,
                                     TextAnchor anchor = TextAnchor.MiddleCenter, bool bold = false)
        {
            GUIStyle s = Style(size, new Color(0, 0, 0, 0.85f), anchor, bold);
            // Style never resets wordWrap, so it stays true for the second call below. It is set
            // back to false at the end because Label shares this style.
            s.wordWrap = true;
            if (color.grayscale >= 0.45f)
                GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), StripColors(text), s);
            s = Style(size, color, anchor, bold);
            GUI.Label(r, text, s);
            s.wordWrap = false;
        }
        private static string StripColors(string s)
        {
            return Regex.Replace(s, "<color=[^>]*>|</color>", "");
        }
        public static void Panel(Rect r)
        {
            Init();
            // DrawTexture tints with GUI.color, so a tint left by an earlier draw would colour the
            // panel.
            GUI.color = Color.white;
            // The border goes first, 2 px larger on every side, and the panel over it leaves a 2
            // px frame.
            GUI.DrawTexture(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), _border);
            GUI.DrawTexture(r, _panel);
        }

        public static void Bar(Rect r, float fill, Color color)
        {
            Rect s = r;
            Init();
            // Without the clamp, a value above 1 would draw past the bar and a negative one would
            // give a negative width.
            fill = Mathf.Clamp01(fill);
            GUI.color = new Color(0.55f, 0.4f, 0.2f, 0.9f);
            GUI.DrawTexture(new Rect(s.x - 2f, s.y - 2f, s.width + 4f, s.height + 4f), _white);
            GUI.color = new Color(0.05f, 0.05f, 0.05f, 0.85f);
            GUI.DrawTexture(s, _white);
            GUI.color = color;
            GUI.DrawTexture(new Rect(s.x, s.y, s.width * fill, s.height), _white);
            GUI.color = new Color(1f, 1f, 1f, 0.25f);
            // The highlight covers the top 35% of the fill, so a 20 px bar gets a 7 px band.
            GUI.DrawTexture(new Rect(s.x, s.y, s.width * fill, s.height * 0.35f), _white);
            GUI.color = Color.white;
        }

        public static void Icon(Rect r, Sprite sprite, float alpha = 1f)
        {
            if (sprite == null) return;
            Color saved = GUI.color;
            // Alpha is multiplied by the current GUI.color alpha so the icon fades with the GUI
            // around it. The previous colour is restored afterwards.
            GUI.color = new Color(1f, 1f, 1f, alpha * saved.a);
            // Usa la zona del atlas del sprite (no todo el atlas — si no se ven varios iconos).
            var tex = sprite.texture;
            var tr = sprite.textureRect;
            // textureRect is in pixels and texcoords run 0..1. A 64 px icon at x=128 in a 512 px
            // atlas gives u=0.25 and width 0.125.
            GUI.DrawTextureWithTexCoords(r, tex, new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height));
            GUI.color = saved;
        }

        public static string Hex(Color c)
        {
            // Six hex digits, with no '#' and no alpha.
            return ColorUtility.ToHtmlStringRGB(c);
        }
    }
}
