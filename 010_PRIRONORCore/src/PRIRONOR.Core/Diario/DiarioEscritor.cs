using System.Collections.Generic;
using PRIRONOR.Core.Vfx;
using UnityEngine;

namespace PRIRONOR.Core.Diario
{
    /// <summary>
    /// Lays out a page as a cursor: each block draws at (X, Y) across Ancho and then advances Y, so
    /// the order of the calls is the order on the page.
    /// </summary>
    public class DiarioEscritor
    {
        public static readonly Color Tinta = new Color(0.22f, 0.14f, 0.08f);
        public static readonly Color TintaSuave = new Color(0.32f, 0.23f, 0.14f);
        public static readonly Color TintaRoja = new Color(0.55f, 0.12f, 0.08f);
        public static readonly Color TintaAzul = new Color(0.12f, 0.25f, 0.50f);
        public static readonly Color TintaOro = new Color(0.55f, 0.36f, 0.05f);

        // ¿La pasada actual es de clic? (DiarioUI la pone a mano antes de dibujar).
        public static bool PasadaClic;

        // Solo el PRIMER pulsado de cada clic vale.
        public static bool ClicUsado;

        // Escala contra la que están calculados los tamaños de cada página (en
        // píxeles físicos). Si 0, se usa la escala GUI del jugador.
        public static float Escala;

        /// <summary>
        /// A value of 0 or less falls back to the player's GUI scale.
        /// </summary>
        public static float EscalaActual => Escala > 0 ? Escala : MTGui.Scale;

        // Franja vertical visible: lo que cae fuera de ella no se dibuja (es GUI
        // inmediato, nada se conserva).
        public static float VistaMin = float.MinValue;
        public static float VistaMax = float.MaxValue;

        // Cache de alturas medidas: CalcHeight del texto largo es caro y estas
        // páginas se repintan cada poco. La clave lleva todo lo que mide de verdad
        // (fuente, tamaño, estilo, ancho, texto), así que nada se redondea salvo el ancho.
        private static readonly Dictionary<string, float> Alturas = new Dictionary<string, float>();

        // Estilos ya escalados, reutilizados por clave.
        private struct ClaveEstilo : System.IEquatable<ClaveEstilo>
        {
            public int Pixels;
            public int Anchor;
            public int Font;
            public bool Bold;
            public bool Wrap;
            public Color32 Color;

            public bool Equals(ClaveEstilo o)
            {
                // Color32 exacto, no con margen: el color FORMA parte del estilo, así
                // que dos colores distintos no pueden compartir el mismo estilo.
                return Pixels == o.Pixels && Anchor == o.Anchor && Font == o.Font &&
                       Bold == o.Bold && Wrap == o.Wrap &&
                       Color.r == o.Color.r && Color.g == o.Color.g && Color.b == o.Color.b && Color.a == o.Color.a;
            }

            public override bool Equals(object o) => o is ClaveEstilo c && Equals(c);
            /// <summary>
            /// Fields that compare equal always hash equal, so the hash is consistent with Equals.
            /// </summary>
            public override int GetHashCode() =>
                (((Pixels * 31 + Anchor) * 31 + Font) * 31 + (Bold ? 1 : 0) + (Wrap ? 2 : 0)) +
                (Color.r << 8 ^ Color.g << 16 ^ Color.b << 24 ^ Color.a);
        }

        private static readonly Dictionary<ClaveEstilo, GUIStyle> Estilos = new Dictionary<ClaveEstilo, GUIStyle>();

        // Alto de referencia de la página para el efecto de tinta; solo importa con
        // la tinta activa.
        public static float TintaAlto = 1f;

        // Efecto «la tinta aparece»: de arriba abajo durante TintaDura segundos
        // contados desde TintaDesde.
        public static bool TintaActiva;
        public static float TintaDesde;
        private const float TintaDura = 0.55f; // segundos que tarda en aparecer entera

        // ¿Cae algo de esa altura dentro de la franja visible?
        public static bool Visible(float y, float h) => (y + h) >= VistaMin && y <= VistaMax;

        // Alto que ocupará un texto con el estilo en ese ancho, cacheado: el mismo
        // texto con el mismo estilo siempre mide igual.
        private static float Alto(GUIStyle st, string texto, float ancho)
        {
            // The width is rounded to whole pixels, so widths of 299.6 and 300.4 share one entry.
            // A style with no font uses id 0.
            string clave = (st.font != null ? st.font.GetInstanceID() : 0) + "|" + st.fontSize + "|" + (int)st.fontStyle + "|" +
                           Mathf.RoundToInt(ancho) + "|" + texto;
            if (Alturas.TryGetValue(clave, out float a)) return a;
            // Past 3000 entries the whole cache is dropped rather than trimmed, and later texts
            // are measured again.
            if (Alturas.Count > 3000) Alturas.Clear();
            a = st.CalcHeight(new GUIContent(texto), ancho);
            Alturas[clave] = a;
            return a;
        }

        public float X, Y, Ancho;
        private readonly float _s;

        public DiarioEscritor(float x, float y, float ancho)
        {
            X = x; Y = y; Ancho = ancho;
            // S() always uses the scale read here. Estilo reads EscalaActual on every call, so set
            // Escala before constructing the writer.
            _s = EscalaActual;
        }

        // Estilo de etiqueta escalado con la escala activa, cacheado por clave.
        public static GUIStyle Estilo(int size, Color color, TextAnchor anchor = TextAnchor.UpperLeft,
                                      bool bold = false, bool wrap = true)
        {
            GUIStyle baseStyle = MTGui.Style(size, color, anchor, bold);
            // The size is in unscaled units. For example, 16 at scale 1.5 gives 24 px, never less
            // than 1.
            int px = Mathf.Max(1, Mathf.RoundToInt(size * EscalaActual));
            // The key holds scaled pixels, not the requested size, so sizes that round to the same
            // px share one style.
            var clave = new ClaveEstilo
            {
                Pixels = px, Anchor = (int)anchor, Bold = bold, Wrap = wrap, Color = color,
                Font = baseStyle.font != null ? baseStyle.font.GetInstanceID() : 0
            };
            if (Estilos.TryGetValue(clave, out var cacheado)) return cacheado;
            // When full, the cache is emptied instead of evicting single entries.
            if (Estilos.Count > 256) Estilos.Clear(); // las páginas usan pocos tamaños
            var st = new GUIStyle(GUI.skin.label)
            {
                richText = true,
                font = baseStyle.font,
                fontSize = px,
                fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                alignment = anchor,
                wordWrap = wrap,
                padding = new RectOffset(),
                margin = new RectOffset()
            };
            st.normal.textColor = color;
            Estilos[clave] = st;
            return st;
        }

        public float S(float v) => v * _s;

        public void Espacio(float px) => Y += S(px);

        public void Titulo(string texto)
        {
            GUIStyle st = Estilo(26, Tinta, TextAnchor.UpperCenter, true);
            float h = Alto(st, texto, Ancho);
            // Height is measured and Y advanced even when the block is off screen, so later blocks
            // keep their positions at any scroll.
            if (Visible(Y, h)) Etiqueta(new Rect(X, Y, Ancho, h), texto, st);
            Y += h + S(4);
            Floritura();
        }

        public void Subtitulo(string texto, Color? color = null)
        {
            Espacio(16);
            GUIStyle st = Estilo(19, color ?? TintaOro, TextAnchor.UpperLeft, true);
            float h = Alto(st, texto, Ancho);
            if (Visible(Y, h)) Etiqueta(new Rect(X, Y, Ancho, h), texto, st);
            Y += h + S(2);
            Raya(X, Y, Ancho * 0.45f, TintaSuave, 1f);
            Y += S(6);
        }

        public void Meta(string texto)
        {
            // Empty text reserves no space.
            if (string.IsNullOrEmpty(texto)) return;
            GUIStyle st = Estilo(16, TintaOro, TextAnchor.UpperLeft, true);
            float ancho = Ancho - S(20);
            float alto = Alto(st, texto, ancho) + S(12);
            if (Visible(Y, alto))
            {
                DibujarRect(new Rect(X, Y, Ancho, alto), new Color(0.55f, 0.36f, 0.05f, 0.10f));
                DibujarRect(new Rect(X, Y, S(3), alto), TintaOro);
                // The 6 px inset on each side matches the 12 px added to the measured height.
                Etiqueta(new Rect(X + S(12), Y + S(6), ancho, alto - S(12)), texto, st);
            }
            Y += alto + S(10);
        }

        public void Parrafo(string texto, Color? color = null, int size = 16, float sangria = 0f)
        {
            var st = Estilo(size, color ?? Tinta, TextAnchor.UpperLeft, false);
            float ancho = Ancho - S(sangria);
            float h = Alto(st, texto, ancho);
            if (Visible(Y, h)) Etiqueta(new Rect(X + S(sangria), Y, ancho, h), texto, st);
            Y += h + S(5);
        }

        public void Dato(string etiqueta, string valor, Color? color = null)
        {
            float derecha = S(16);
            // The label takes 58% of the width, then a gap of S(16), then the value. With Ancho
            // 400 at scale 1 that is 232, 16 and 152.
            float izquierda = Ancho * 0.58f;
            float valorAncho = Ancho - izquierda - derecha;
            GUIStyle st1 = Estilo(16, Tinta, TextAnchor.UpperLeft, false);
            GUIStyle st2 = Estilo(16, color ?? Tinta, TextAnchor.UpperRight, true);
            // The row is at least S(24) tall, and otherwise as tall as the taller column.
            float h = Mathf.Max(S(24), Mathf.Max(Alto(st1, etiqueta, izquierda), Alto(st2, valor, valorAncho)));
            if (Visible(Y, h))
            {
                Etiqueta(new Rect(X, Y, izquierda, h), etiqueta, st1);
                Etiqueta(new Rect(X + izquierda + derecha, Y, valorAncho, h), valor, st2);
            }
            Y += h + S(5);
        }

        public void Requisito(string etiqueta, float actual, float necesario)
        {
            bool cumple = actual >= necesario;
            string estado = PRIRONOR.Core.I18n.Tr.Get(cumple ? "diario_done" : "diario_pending");
            // "0.#" shows at most one decimal, so 2.25 becomes 2.3 (rounded).
            Dato(etiqueta, string.Format("{0:0.#} / {1:0.#} · {2}", actual, necesario, estado),
                 cumple ? TintaOro : TintaRoja);
        }

        public void Progreso(string etiqueta, float fill, string derecha, Color? color = null)
        {
            Dato(etiqueta, derecha, color);
            // Dato has already moved Y past the row, so the bar sits just under it. The 3 px fill
            // starts half a pixel above the 2 px track so it covers the track.
            float y = Y + S(2);
            float ancho = Ancho;
            Raya(X, y, ancho, new Color(TintaSuave.r, TintaSuave.g, TintaSuave.b, 0.25f), 2f);
            // Clamp01 keeps a fill outside 0..1 within the track.
            Raya(X, y - S(0.5f), ancho * Mathf.Clamp01(fill), color ?? Tinta, 3f);
            Y += S(10);
        }

        public void Floritura()
        {
            float cx = X + Ancho / 2f;
            Raya(X + Ancho * 0.12f, Y + S(7), Ancho * 0.32f, TintaOro, 1f);
            Raya(cx + Ancho * 0.06f, Y + S(7), Ancho * 0.32f, TintaOro, 1f);
            Y += S(24);
        }

        public void Icono(Sprite sprite, float size, float alpha = 1f)
        {
            // Icono never advances Y, so the caller must reserve the space.
            if (sprite == null || !Visible(Y, S(size))) return;
            RecortesDiario.Dibujar(new Rect(X, Y, S(size), S(size)), sprite, alpha, -1.4f);
        }

        public void ImagenPegada(Sprite sprite, float anchoMax, float angulo, string pie = null)
        {
            if (sprite == null) return;
            // The width is floored at 1 so an empty sprite rect cannot divide by zero.
            float ratio = sprite.rect.height / Mathf.Max(1f, sprite.rect.width);
            float ancho = Mathf.Min(S(anchoMax), Ancho - S(32));
            // This caps the height at S(320). For example, a 100x200 sprite (ratio 2) at scale 1
            // is narrowed to 160 wide and 320 tall.
            ancho = Mathf.Min(ancho, S(320) / Mathf.Max(0.01f, ratio));
            float alto = ancho * ratio;
            Rect r = new Rect(X + (Ancho - ancho) / 2f, Y + S(8), ancho, alto);
            RecortesDiario.Dibujar(r, sprite, 1f, angulo);
            Y = r.yMax + S(12);
            if (!string.IsNullOrEmpty(pie)) Parrafo(pie, TintaSuave, 14);
            Espacio(12);
        }

        // 0 = sin escribir, 1 = del todo. Avanza de arriba abajo según la altura
        // relativa dentro de la página.
        internal static float Tinta01(float y)
        {
            if (!TintaActiva) return 1f;
            // Unscaled time keeps the effect running when Time.timeScale is 0.
            float t = (Time.unscaledTime - TintaDesde) / TintaDura;
            if (t >= 1f) return 1f;
            float limite = Mathf.Clamp01(y / Mathf.Max(1f, TintaAlto));
            // A row starts to show when t*1.6 passes its relative height and is solid a third
            // later. The bottom row (limite 1) starts at t 0.625 and is full near 0.83.
            return Mathf.Clamp01((t * 1.6f - limite) * 3f); // 3 = lo que tarda un trozo
        }

        private static void Etiqueta(Rect r, string texto, GUIStyle st)
        {
            // Outside Repaint nothing is drawn, but callers still measure and advance Y.
            if (Event.current.type != EventType.Repaint) return;
            float a = Tinta01(r.y);
            if (a <= 0f) return;
            // Fully inked text skips the GUI.color swap.
            if (a >= 1f) { GUI.Label(r, texto, st); return; }
            Color c = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * a);
            GUI.Label(r, texto, st);
            GUI.color = c;
        }

        // Clic sobre un rectángulo. En la pasada de clic solo cuenta si cae encima.
        public bool Pulsado(Rect r)
        {
            // ClicUsado is only ever set here, so the caller must clear it for each new click.
            // Until then every later Pulsado returns false.
            if (!PasadaClic || ClicUsado) return false;
            if (!r.Contains(Event.current.mousePosition)) return false;
            ClicUsado = true;
            return true;
        }

        // Cursor encima, en cualquier pasada (para el brillo de pasar por encima).
        public static bool Encima(Rect r) => r.Contains(Event.current.mousePosition);

        // Pizarra libre: reserva un recuadro de ese alto en la página y deja dibujar
        // en él (solo en el repaint y si se ve).
        public void Boceto(float alto, System.Action<Rect> dibujar)
        {
            Rect r = new Rect(X, Y, Ancho, S(alto));
            if (Event.current.type == EventType.Repaint && Visible(r.y, r.height)) dibujar(r);
            // Y advances whether or not the sketch was drawn.
            Y = r.yMax + S(6);
        }

        // Un trazo de un punto al otro, del grosor que se le pida.
        public static void Trazo(Vector2 a, Vector2 b, Color c, float grosor)
        {
            if (Event.current.type != EventType.Repaint) return;
            Vector2 d = b - a;
            float lon = d.magnitude;
            // Very short segments are skipped, which also covers a == b.
            if (lon < 0.01f) return;
            Matrix4x4 m = GUI.matrix;
            // The rect is laid horizontally from a and rotated into place around a. GUI.matrix is
            // restored afterwards so later drawing is not rotated.
            GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a);
            DibujarRect(new Rect(a.x, a.y - grosor / 2f, lon, grosor), c);
            GUI.matrix = m;
        }

        // Un arco de elipse en tramos; el grosor crece hacia el centro del arco.
        public static void Arco(Vector2 centro, Vector2 radio, float desde, float hasta, Color c, float grosor, int segmentos = 24)
        {
            Vector2 ant = Vector2.zero;
            for (int i = 0; i <= segmentos; i++)
            {
                float t = (float)i / segmentos;
                float ang = Mathf.Lerp(desde, hasta, t) * Mathf.Deg2Rad;
                Vector2 p = centro + new Vector2(Mathf.Cos(ang) * radio.x, Mathf.Sin(ang) * radio.y);
                // Thickness is sampled at the segment's midpoint and peaks mid-arc. With grosor 3
                // the middle segment is about 3.6 wide, and the ends are floored at 1.
                if (i > 0) Trazo(ant, p, c, Mathf.Max(1f, grosor * Mathf.Sin(Mathf.PI * (t - 0.5f / segmentos)) + 0.6f));
                ant = p;
            }
        }

        // Un trazo con punta de flecha.
        public static void Flecha(Vector2 a, Vector2 b, Color c, float grosor, float tam)
        {
            Trazo(a, b, c, grosor);
            Vector2 d = (b - a).normalized;
            Vector2 p = new Vector2(-d.y, d.x);
            // Each barb goes back tam along the shaft and 0.55*tam sideways. A zero-length arrow
            // gives zero-length barbs, which Trazo skips.
            Trazo(b, b - d * tam + p * tam * 0.55f, c, grosor);
            Trazo(b, b - d * tam - p * tam * 0.55f, c, grosor);
        }

        // Sello de lacre con su texto.
        public static void Sello(Rect r, string texto, Color lacre, float s)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color o = GUI.color;
            GUI.color = new Color(lacre.r * 0.6f, lacre.g * 0.6f, lacre.b * 0.6f, 0.55f * o.a);
            // The shadow is 24% larger, centred by 12% on each side, at 60% brightness.
            GUI.DrawTexture(new Rect(r.x - r.width * 0.12f, r.y - r.height * 0.12f, r.width * 1.24f, r.height * 1.24f),
                            Texturas.Punto());
            GUI.color = new Color(lacre.r, lacre.g, lacre.b, o.a);
            GUI.DrawTexture(r, Texturas.Punto());
            GUI.color = o;
            // Dividing by s undoes the scaling that Estilo applies, so the text is about 52% of
            // the seal's height. Wrapping is off so it stays on one line.
            GUI.Label(r, texto, Estilo(Mathf.RoundToInt(r.height / s * 0.52f), new Color(1f, 0.9f, 0.75f), TextAnchor.MiddleCenter, true, false));
        }

        public void Raya(float x, float y, float w, Color c, float grosor) { if (Visible(y, S(grosor))) DibujarRect(new Rect(x, y, w, S(grosor)), c); }

        private void Punto(float x, float y, Color c) => DibujarRect(new Rect(x, y, S(1.5f), S(1.5f)), c);

        public static void DibujarRect(Rect r, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            // El ruido de tinta se mete AQUÍ, en la única primitiva que pinta un cuerpo
            // completo: así no hay que tocar ninguna de las páginas que dibujan así.
            float a = Tinta01(r.y);
            if (a <= 0f) return;
            Color o = GUI.color;
            // The fill's alpha is multiplied by its own alpha, the ambient GUI.color alpha and the
            // ink progress.
            GUI.color = new Color(c.r, c.g, c.b, c.a * o.a * a);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = o;
        }
    }
}
