using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>
    /// Pintura IMGUI del pergamino: ventanas, cabeceras, botones, pestañas, paneles, listas, hojas,
    /// campos de texto y cifras de oro. Las medidas van en píxeles CSS del prototipo y se pasan a
    /// pantalla con <see cref="Px"/>.
    /// </summary>
    public static class UiPergamino
    {
        /// <summary>
        /// Factor de escala de las medidas CSS del prototipo.
        /// </summary>
        public const float K = 1.5f;

        private const float PadVentana = 12f;
        private const float BordeVentana = 2f;
        private const float RadioVentana = 6f;
        private const float RadioHoja = 3f;
        private const float RadioPapel = 2f;

        private const float LadoIcono = 34f;
        private const float HuecoIcono = 8f;
        private const float AltoLineaTitulo = 34f;
        private const float AltoLineaSub = 15f;

        private const float MargenTitulo = 2f;
        private const float MargenSub = 10f;
        private const float PadBotonX = 10f;
        private const float HuecoBotones = 8f;
        public const float AltoBoton = 26f;
        public const float AltoFila = 25f;
        public const float AltoPestana = 25f;
        public const float AltoBarra = 9f;

        private static GUIStyle _texto, _campo, _campoHoja;

        // Textura blanca de esquinas redondeadas que se tiñe con GUI.color, así la misma forma sirve
        // para todos los colores.
        private const int LadoForma = 64;
        private const int RadioForma = 16;
        private static Texture2D _forma;

        private static readonly string[] Serifas = { "Georgia", "Cambria", "Times New Roman", "DejaVu Serif", "Liberation Serif" };

        private static Font _serif;
        private static bool _serifBuscada;

        private static readonly GUIContent Medida = new GUIContent();

        /// <summary>Pestaña activa pintada en este fotograma, para unirla al panel de debajo.</summary>
        private static Rect _pestanaActiva;
        private static int _framePestana = -1;

        /// <summary>Ángulos de inclinación, en grados, que se reparten entre las notas.</summary>
        private static readonly float[] Inclinaciones = { -1.6f, 1.2f, -0.7f, 1.7f, -1.2f, 0.6f, 1.4f, -1f };

        /// <summary>Últimos recortes con … por texto, para no medirlos en cada fotograma.</summary>
        private static readonly Dictionary<string, Recorte> Recortes = new Dictionary<string, Recorte>();

        /// <summary>Un píxel CSS del prototipo en píxeles de pantalla a la escala <paramref name="s"/>.</summary>
        public static float Px(float css, float s)
        {
            // Worked example: 10 CSS px at scale 1 gives 15 screen px, and at scale 2 it gives 30.
            return css * K * s;
        }

        /// <summary>Grosor de línea, nunca menos de un píxel.</summary>
        public static float Linea(float s)
        {
            // 0.67 CSS px is about one screen pixel at scale 1. Below that scale the line stays at
            // one pixel instead of shrinking.
            return Mathf.Max(1f, Px(0.67f, s));
        }

        // ---- Ventana ----------------------------------------------------------

        /// <summary>
        /// Pinta el marco de madera de la ventana y devuelve el recuadro interior.
        /// </summary>
        public static Rect Ventana(Rect r, float s)
        {
            Caja(r, PaletaPergamino.Madera, PaletaPergamino.BordeMadera, Px(BordeVentana, s), Px(RadioVentana, s));
            float pad = Px(14f, s);
            // The inset is 14 CSS px on each side, which is 21 screen px at scale 1.
            return new Rect(r.x + pad, r.y + pad, r.width - 2f * pad, r.height - 2f * pad);
        }

        // ---- Página -----------------------------------------------------------

        /// <summary>
        /// Título con icono opcional, centrados los dos a la vez, y subtítulo opcional debajo.
        /// Devuelve el alto que ocupan.
        /// </summary>
        public static float Cabecera(Rect c, float s, Texture2D icono, string titulo, string subtitulo = null, Letra letraSub = null, bool sinLineaSub = false)
        {
            float lado = icono != null ? Px(LadoIcono, s) : 0f;
            float hueco = icono != null ? Px(HuecoIcono, s) : 0f;
            // The title is capped so that icon, gap and title together fit in the width of c. The
            // x value then centres the whole group. Example: with a 300 px wide c, icon 51, gap 12
            // and title 150, the group starts 106.5 px left of the centre.
            float ancho = Mathf.Min(Ancho(titulo, Letra.Titulo, s), c.width - lado - hueco);
            float x = c.center.x - (lado + hueco + ancho) / 2f;
            float altoTitulo = Px(AltoLineaTitulo, s);

            if (icono != null)
            {
                GUI.DrawTexture(new Rect(x, c.y, lado, lado), icono, ScaleMode.ScaleToFit, true);
            }

            // Two spare pixels let a title measured at exactly its own width pass the single-line
            // fit test in Recortar, so it is not cut with ….
            Escribir(new Rect(x + lado + hueco, c.y, ancho + 2f, altoTitulo), titulo, Letra.Titulo, s, TextAnchor.MiddleLeft);

            if (string.IsNullOrEmpty(subtitulo))
            {
                // With no subtitle the height is the title line plus 10 CSS px.
                return altoTitulo + Px(10f, s);
            }

            float yLinea = c.y + altoTitulo + Px(MargenTitulo, s);
            if (!string.IsNullOrEmpty(subtitulo))
            {
                Escribir(new Rect(c.x, yLinea, c.width, Px(AltoLineaSub, s)), subtitulo, letraSub ?? Letra.Subtitulo, s, TextAnchor.MiddleCenter);
            }

            // Title plus 2 + 15 + 10 CSS px. At scale 1 that is 51 + 40.5 = 91.5.
            return altoTitulo + Px(MargenTitulo + AltoLineaSub + MargenSub, s);
        }

        /// <summary>Nota al pie de la página, centrada y envuelta.</summary>
        public static void Pie(Rect r, string texto, float s)
        {
            Escribir(r, texto, Letra.Pie, s, TextAnchor.MiddleCenter, true);
        }

        // ---- Botones y pestañas -----------------------------------------------

        /// <summary>
        /// Ancho de un botón: su texto más el relleno de los lados.
        /// </summary>
        public static float AnchoBoton(string texto, float s)
        {
            return Ancho(texto, Letra.Boton, s) + Px(22f, s);
        }

        /// <summary>Pinta el botón redondeado y dice si le dieron con el ratón.</summary>
        public static bool Boton(Rect r, string texto, float s)
        {
            // A disabled button never takes the hover colour.
            Color fondo = !GUI.enabled
                ? PaletaPergamino.Boton
                : r.Contains(Event.current.mousePosition) ? Color.Lerp(PaletaPergamino.Boton, PaletaPergamino.BordeBoton, 0.35f) : PaletaPergamino.Boton;

            Color antes = GUI.color;
            if (!GUI.enabled)
            {
                // The disabled fade halves the alpha. It is restored before the click area, so
                // later controls are not faded.
                GUI.color = new Color(antes.r, antes.g, antes.b, antes.a * 0.5f);
            }

            Caja(r, fondo, PaletaPergamino.BordeBoton, Linea(s), Px(3f, s));
            Escribir(r, texto, Letra.Boton, s, TextAnchor.MiddleCenter);

            GUI.color = antes;
            // An invisible button placed over the painting, with GUIStyle.none so it draws
            // nothing. It returns true only on the event where the click lands.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// Botón anclado a la derecha: se pinta a la izquierda de <paramref name="x"/> y deja
        /// <paramref name="x"/> a la izquierda del botón y su hueco, listo para el siguiente.
        /// </summary>
        public static bool BotonDerecha(ref float x, float y, string texto, float s)
        {
            float ancho = AnchoBoton(texto, s);
            // On entry x is the right edge. It moves left before drawing.
            x -= ancho;
            bool pulsado = Boton(new Rect(x, y, ancho, Px(AltoBoton, s)), texto, s);
            x -= Px(HuecoBotones, s);
            return pulsado;
        }

        /// <summary>Botón anclado a la izquierda: avanza <paramref name="x"/> tras el botón y su hueco.</summary>
        public static bool BotonIzquierda(ref float x, float y, string texto, float s)
        {
            float ancho = AnchoBoton(texto, s);
            bool pulsado = Boton(new Rect(x, y, ancho, Px(AltoBoton, s)), texto, s);
            x += ancho + Px(HuecoBotones, s);
            return pulsado;
        }

        /// <summary>
        /// Botón de opción anclado a la izquierda; la elegida lleva un contorno resaltado.
        /// </summary>
        public static bool Opcion(ref float x, float y, string texto, bool elegida, float s)
        {
            if (elegida)
            {
                // The outline is the button grown by the border on each side, with radius 3 +
                // border so its corners follow the button's. It is drawn first so the button
                // covers it, and only BotonIzquierda advances x.
                Caja(Ampliar(new Rect(x, y, AnchoBoton(texto, s), Px(AltoBoton, s)), Px(BordeVentana, s)),
                     PaletaPergamino.Resalte, PaletaPergamino.Resalte, 0f, Px(3f + BordeVentana, s));
            }

            return BotonIzquierda(ref x, y, texto, s);
        }

        /// <summary>
        /// Pestaña del tablero; la activa baja hasta juntarse con el panel de debajo.
        /// </summary>
        public static bool Pestana(ref float x, float y, string texto, bool activa, float s)
        {
            float ancho = Ancho(texto, Letra.Pestana, s) + Px(22f, s);
            float alto = Px(AltoPestana, s);
            float borde = Linea(s);
            float rebosado = Px(4f, s);

            Rect pulsable = new Rect(x, y, ancho, alto);

            // The active tab reaches down by the overhang plus one line so it overlaps the panel's
            // top border. An inactive tab starts 2 CSS px lower.
            Rect caja = activa
                ? new Rect(pulsable.x, pulsable.y, pulsable.width, pulsable.height + rebosado + borde)
                : new Rect(pulsable.x, pulsable.y + Px(2f, s), pulsable.width, pulsable.height - Px(2f, s) + rebosado);

            Color fondo = activa
                ? PaletaPergamino.Lista
                : pulsable.Contains(Event.current.mousePosition)
                    ? PaletaPergamino.FilaElegida
                    : PaletaPergamino.Madera;

            // The corner radius equals the overhang, so the lower rounded corners sit below the
            // click area, where the panel is expected.
            Caja(caja, fondo, PaletaPergamino.BordeMadera, borde, rebosado);
            // El texto se centra en la caja pintada; el recuadro pulsable no cambia.
            Escribir(new Rect(pulsable.x, caja.y, pulsable.width, alto - (caja.y - pulsable.y)), texto, activa ? Letra.Madera : Letra.Pestana, s, TextAnchor.MiddleCenter);

            if (activa)
            {
                // Rect and frame are kept so a Panel drawn later in this same frame can join it.
                // Tabs must be drawn before their panel.
                _pestanaActiva = pulsable;
                _framePestana = Time.frameCount;
            }

            x += ancho + Px(3f, s);
            return GUI.Button(pulsable, GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// Tapa el borde del panel bajo la pestaña activa pintada en este mismo fotograma, si queda justo
        /// encima de él.
        /// </summary>
        private static void UnirConPestana(Rect contenido, Color fondo, float s)
        {
            // The frame check drops a tab left over from an earlier frame. The panel top must lie
            // within 2 CSS px of the tab bottom.
            if (_framePestana != Time.frameCount || Mathf.Abs(_pestanaActiva.yMax - contenido.y) > Px(2f, s))
            {
                return;
            }

            float borde = Linea(s);
            // The patch is inset by one line on each side so the tab's side borders stay. It
            // starts one line above the panel top and is three lines tall, covering the border
            // under the tab.
            Relleno(new Rect(_pestanaActiva.x + borde, contenido.y - borde, _pestanaActiva.width - 2f * borde, borde * 3f), fondo);
        }

        // ---- Paneles de lista -------------------------------------------------

        /// <summary>Panel del centro del tablero, de fondo lista; devuelve el recuadro interior.</summary>
        public static Rect Panel(Rect r, float s)
        {
            Caja(r, PaletaPergamino.Lista, PaletaPergamino.BordeMadera, Linea(s), Px(3f + BordeVentana / 2f, s));
            // This must come after Caja so the patch paints over the panel border just drawn.
            UnirConPestana(r, PaletaPergamino.Lista, s);

            float pad = Px(6f, s);
            return new Rect(r.x + pad, r.y + pad, r.width - 2f * pad, r.height - 2f * pad);
        }

        /// <summary>
        /// Lista sin esquinas redondeadas; devuelve el recuadro interior.
        /// </summary>
        public static Rect Lista(Rect r, float s)
        {
            Caja(r, PaletaPergamino.Lista, PaletaPergamino.BordeMadera, Linea(s), 0f);

            float pad = Px(4f, s);
            return new Rect(r.x + pad, r.y + pad, r.width - 2f * pad, r.height - 2f * pad);
        }

        /// <summary>
        /// Fila de lista con raya inferior, icono opcional y texto a izquierda y derecha; dice si la
        /// pulsaron.
        /// </summary>
        public static bool Fila(Rect r, float s, string izquierda, string derecha, bool elegida, bool apagada = false, Sprite icono = null)
        {
            if (elegida)
            {
                Relleno(r, PaletaPergamino.FilaElegida);
            }
            else if (r.Contains(Event.current.mousePosition))
            {
                Relleno(r, PaletaPergamino.RayaLista);
            }

            // The bottom rule is drawn after the highlight so it stays visible on selected and
            // hovered rows.
            Relleno(new Rect(r.x, r.yMax - Linea(s), r.width, Linea(s)), PaletaPergamino.RayaLista);

            Letra letra = apagada ? Letra.ListaApagada : Letra.Lista;
            float izq = r.x + Px(6f, s);

            if (icono != null)
            {
                // The icon is 6 CSS px shorter than the row and placed 3 CSS px from the top, so
                // it sits vertically centred.
                float lado = r.height - Px(6f, s);
                MTGui.Icon(new Rect(izq, r.y + Px(3f, s), lado, lado), icono, apagada ? 0.5f : 1f);
                izq += lado + Px(6f, s);
            }

            // The right text is measured at full width and the left text gets what remains. Only
            // the left one is ever cut with ….
            float der = string.IsNullOrEmpty(derecha) ? 0f : Ancho(derecha, letra, s) + Px(6f, s);
            Escribir(new Rect(izq, r.y, r.xMax - izq - der - Px(6f, s), r.height), izquierda, letra, s, TextAnchor.MiddleLeft);
            if (der > 0f)
            {
                Escribir(new Rect(r.xMax - der - Px(6f, s), r.y, der, r.height), derecha, letra, s, TextAnchor.MiddleRight);
            }

            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        // ---- Hojas ------------------------------------------------------------

        /// <summary>
        /// Hoja de pergamino con borde y esquinas redondeadas, resaltada si se pide. Devuelve el recuadro
        /// con el aire interior ya aplicado.
        /// </summary>
        public static Rect Hoja(Rect r, float s, bool resaltada = false)
        {
            if (resaltada)
            {
                // Contorno resaltado detrás de la hoja, ampliado por cada lado.
                Caja(Ampliar(r, Px(BordeVentana, s)), PaletaPergamino.Resalte, PaletaPergamino.Resalte, 0f, Px(RadioHoja + BordeVentana, s));
            }

            Caja(r, PaletaPergamino.Hoja, PaletaPergamino.BordeHoja, Linea(s), Px(RadioHoja, s));
            // Inner margin is 12 CSS px left and right (24 in total) and 10 top and bottom (20 in
            // total).
            return new Rect(r.x + Px(PadVentana, s), r.y + Px(10f, s), r.width - Px(24f, s), r.height - Px(20f, s));
        }

        /// <summary>Papel de la subasta; el elegido lleva un contorno resaltado.</summary>
        public static Rect Papel(Rect r, float s, bool elegido)
        {
            if (elegido)
            {
                Caja(Ampliar(r, Px(BordeVentana, s)), PaletaPergamino.Resalte, PaletaPergamino.Resalte, 0f, Px(RadioPapel + BordeVentana, s));
            }

            Caja(r, PaletaPergamino.Hoja, PaletaPergamino.BordeHoja, Linea(s), Px(RadioPapel, s));
            float p = Px(8f, s);
            return new Rect(r.x + p, r.y + p, r.width - 2f * p, r.height - 2f * p);
        }

        /// <summary>
        /// Título de hoja y, si lo hay, subtítulo con una raya debajo. Avanza <paramref name="y"/>.
        /// </summary>
        public static void TituloHoja(ref float y, Rect hoja, string titulo, string sub, float s)
        {
            // At least 20 CSS px even for an empty title.
            float altoTitulo = Mathf.Max(Px(20f, s), Alto(titulo, Letra.HojaTitulo, s, hoja.width));
            Escribir(new Rect(hoja.x, y, hoja.width, altoTitulo), titulo, Letra.HojaTitulo, s, TextAnchor.UpperLeft, true);
            y += altoTitulo + Px(2f, s);

            if (string.IsNullOrEmpty(sub))
            {
                return;
            }

            float altoSub = Mathf.Max(Px(AltoLineaSub, s), Alto(sub, Letra.Suave, s, hoja.width));
            Escribir(new Rect(hoja.x, y, hoja.width, altoSub), sub, Letra.Suave, s, TextAnchor.UpperLeft, true);
            y += altoSub + Px(5f, s);

            Raya(new Rect(hoja.x, y, hoja.width, Linea(s)));
            y += Px(8f, s);
        }

        /// <summary>Encabezado de hoja con su raya debajo. Avanza <paramref name="y"/>.</summary>
        public static void Encabezado(ref float y, Rect hoja, string texto, float s)
        {
            Escribir(new Rect(hoja.x, y, hoja.width, Px(16f, s)), texto, Letra.Encabezado, s, TextAnchor.MiddleLeft);
            y += Px(19f, s);
            Raya(new Rect(hoja.x, y, hoja.width, Linea(s)));
            y += Px(6f, s);
        }

        /// <summary>
        /// Párrafo envuelto al ancho de la hoja. Avanza <paramref name="y"/> con su margen y devuelve su alto.
        /// </summary>
        public static float Parrafo(ref float y, Rect hoja, string texto, Letra letra, float s, float margen = 8f)
        {
            float alto = Alto(texto, letra, s, hoja.width);
            Escribir(new Rect(hoja.x, y, hoja.width, alto), texto, letra, s, TextAnchor.UpperLeft, true);
            y += alto + Px(margen, s);
            return alto;
        }

        /// <summary>Dato de hoja: etiqueta a la izquierda, valor a la derecha.</summary>
        public static void Dato(ref float y, Rect hoja, string etiqueta, string valor, float s, float margen = 4f)
        {
            float alto = Px(17f, s);
            // Label and value each take 65% of the width and overlap in the middle 30%. The label
            // is anchored left and the value right.
            Escribir(new Rect(hoja.x, y, hoja.width * 0.65f, alto), etiqueta, Letra.Hoja, s, TextAnchor.MiddleLeft);
            Escribir(new Rect(hoja.x + hoja.width * 0.35f, y, hoja.width * 0.65f, alto), valor, Letra.Hoja, s, TextAnchor.MiddleRight);
            y += alto + Px(margen, s);
        }

        /// <summary>Dato con dinero: como <see cref="Dato"/>, pero la cifra con su moneda al lado.</summary>
        public static void DatoOro(ref float y, Rect hoja, string etiqueta, int oro, float s, Letra letraCifra = null, float margen = 4f)
        {
            Letra cifra = letraCifra ?? Letra.Hoja;
            // The row is at least 17 CSS px, or 1.25 times the figure's font size when that is
            // larger.
            float alto = Mathf.Max(Px(17f, s), Px(cifra.Px * 1.25f, s));
            Escribir(new Rect(hoja.x, y, hoja.width * 0.65f, alto), etiqueta, Letra.Hoja, s, TextAnchor.MiddleLeft);
            Oro(new Rect(hoja.x, y, hoja.width, alto), oro, cifra, s, TextAnchor.MiddleRight);
            y += alto + Px(margen, s);
        }

        /// <summary>Filete del pergamino.</summary>
        public static void Raya(Rect r)
        {
            Relleno(r, PaletaPergamino.Raya);
        }

        /// <summary>
        /// Una moneda y su cifra con separador de miles, anclados según <paramref name="anclaje"/>.
        /// Devuelve el ancho total.
        /// </summary>
        public static float Oro(Rect r, int oro, Letra letra, float s, TextAnchor anclaje = TextAnchor.MiddleLeft)
        {
            string cifra = Numeros.Miles(oro);
            // The coin side is the font size plus 1 CSS px.
            float lado = Px(letra.Px + 1f, s);
            float hueco = Px(4f, s);
            float anchoCifra = Ancho(cifra, letra, s);
            float ancho = lado + hueco + anchoCifra;
            // Only MiddleRight and MiddleCenter move the group. Any other anchor starts at the
            // left edge.
            float x = anclaje == TextAnchor.MiddleRight ? r.xMax - ancho : anclaje == TextAnchor.MiddleCenter ? r.center.x - ancho / 2f : r.x;

            Moneda(new Rect(x, r.center.y - lado / 2f, lado, lado));
            Escribir(new Rect(x + lado + hueco, r.y, anchoCifra + 2f, r.height), cifra, letra, s, TextAnchor.MiddleLeft);

            return ancho;
        }

        /// <summary>
        /// Disco de moneda de oro con borde fino, centrado en <paramref name="r"/>.
        /// </summary>
        public static void Moneda(Rect r)
        {
            // The side is rounded to whole pixels so the disc stays round. The radius of half the
            // side makes the box a circle. The border is 9% of the side, at least 1 px, so a 20 px
            // coin gets round(1.8) = 2.
            float lado = Mathf.Round(Mathf.Min(r.width, r.height));
            Rect disco = new Rect(Mathf.Round(r.center.x - lado / 2f), Mathf.Round(r.center.y - lado / 2f), lado, lado);
            Caja(disco, PaletaPergamino.MonedaOro, PaletaPergamino.MonedaBorde, Mathf.Max(1f, Mathf.Round(lado * 0.09f)), lado / 2f);
        }

        /// <summary>
        /// Inclina la GUI alrededor de <paramref name="r"/> con el ángulo que toca al índice
        /// <paramref name="i"/>. Devuelve la matriz de antes para <see cref="Enderezar"/>.
        /// </summary>
        public static Matrix4x4 Inclinar(Rect r, int i)
        {
            Matrix4x4 antes = GUI.matrix;
            // The double modulo maps negative indices into the table: i = -1 gives slot 7, and 8
            // gives slot 0. The rotation stacks on GUI.matrix, so every call must be paired with
            // Enderezar.
            GUIUtility.RotateAroundPivot(Inclinaciones[((i % Inclinaciones.Length) + Inclinaciones.Length) % Inclinaciones.Length], r.center);
            return antes;
        }

        /// <summary>Devuelve la <c>GUI</c> a la matriz de antes de <see cref="Inclinar"/>.</summary>
        public static void Enderezar(Matrix4x4 antes)
        {
            GUI.matrix = antes;
        }

        /// <summary>
        /// Barra de progreso plana: marco, fondo de <see cref="PaletaPergamino.BarraFondo"/> y relleno
        /// proporcional.
        /// </summary>
        public static void Barra(Rect r, float relleno, float s, Color? color = null)
        {
            float borde = Linea(s);

            Relleno(r, PaletaPergamino.BordeBoton);
            Relleno(new Rect(r.x + borde, r.y + borde, r.width - 2f * borde, r.height - 2f * borde), PaletaPergamino.BarraFondo);
            Relleno(new Rect(r.x + borde, r.y + borde, (r.width - 2f * borde) * Mathf.Clamp01(relleno), r.height - 2f * borde), color ?? PaletaPergamino.BarraRelleno);
        }

        /// <summary>
        /// Selector <c>[−] valor [+]</c>; con <c>Shift</c> cambia de diez en diez. Devuelve el valor
        /// acotado entre <paramref name="minimo"/> y <paramref name="maximo"/>.
        /// </summary>
        public static int Cantidad(Rect r, int valor, int maximo, float s, int minimo = 1)
        {
            float borde = Linea(s);
            Relleno(r, PaletaPergamino.BordeHoja);
            Relleno(new Rect(r.x + borde, r.y + borde, r.width - 2f * borde, r.height - 2f * borde), PaletaPergamino.Hoja);

            float ancho = r.width / 3f;
            // Shift is read from the current event, so it holds only while the key is down during
            // the click.
            int paso = Event.current.shift ? 10 : 1;
            Rect menos = new Rect(r.x, r.y, ancho, r.height);
            Rect mas = new Rect(r.xMax - ancho, r.y, ancho, r.height);

            Escribir(menos, "−", menos.Contains(Event.current.mousePosition) ? Letra.Encabezado : Letra.Hoja, s, TextAnchor.MiddleCenter);
            Escribir(new Rect(r.x + ancho, r.y, ancho, r.height), valor.ToString(), Letra.Hoja, s, TextAnchor.MiddleCenter);
            Escribir(mas, "+", mas.Contains(Event.current.mousePosition) ? Letra.Encabezado : Letra.Hoja, s, TextAnchor.MiddleCenter);

            if (GUI.Button(menos, GUIContent.none, GUIStyle.none))
            {
                valor -= paso;
            }

            if (GUI.Button(mas, GUIContent.none, GUIStyle.none))
            {
                valor += paso;
            }

            // Clicks may step outside the range before the clamp. Example: valor 5 with Shift and
            // minus gives -5, which returns 1. If maximo is below minimo the result is minimo.
            return Mathf.Clamp(valor, minimo, Mathf.Max(minimo, maximo));
        }

        /// <summary>
        /// Campo de texto sobre fondo lista, con el borde de <see cref="PaletaPergamino.Resalte"/> mientras
        /// tiene el foco. Devuelve el texto escrito, como mucho <paramref name="maximo"/> caracteres.
        /// </summary>
        public static string CampoTexto(Rect r, string nombre, string valor, int maximo, float s)
        {
            // Focus is found by control name, so each field needs its own nombre.
            bool foco = GUI.GetNameOfFocusedControl() == nombre;

            Caja(r, PaletaPergamino.Lista, foco ? PaletaPergamino.Resalte : PaletaPergamino.BordeMadera, Linea(s), 0f);

            if (_campo == null)
            {
                // GUI.skin can only be read inside OnGUI, so the style is built on the first draw.
                _campo = new GUIStyle(GUI.skin.textField)
                {
                    alignment = TextAnchor.MiddleLeft
                };
            }

            int padding = Mathf.RoundToInt(Px(12f, s));
            // Padding is replaced only when the scale changes its rounded value.
            if (_campo.padding.left != padding)
            {
                _campo.padding = new RectOffset(padding, padding, 0, 0);
            }

            _campo.font = Fuente();
            _campo.fontSize = Mathf.Max(10, Mathf.RoundToInt(Px(Letra.Madera.Px, s)));
            // Backgrounds are removed so the box drawn just above shows through.
            _campo.normal.background = _campo.hover.background = _campo.active.background = _campo.focused.background = null;
            _campo.normal.textColor = _campo.hover.textColor = _campo.active.textColor = _campo.focused.textColor = PaletaPergamino.TextoMadera;

            // The name applies to the next control, so nothing may be drawn between this call and
            // the TextField.
            GUI.SetNextControlName(nombre);
            return GUI.TextField(r, valor, maximo, _campo);
        }

        /// <summary>
        /// Campo de texto dentro de una hoja, con anclaje elegible y el borde de
        /// <see cref="PaletaPergamino.Resalte"/> mientras tiene el foco.
        /// </summary>
        public static string CampoTextoHoja(Rect r, string nombre, string valor, int maximo, float s, TextAnchor anclaje = TextAnchor.MiddleCenter)
        {
            bool foco = GUI.GetNameOfFocusedControl() == nombre;

            // The inner colour is the sheet colour moved 35% toward Hueco.
            Color hueco = Color.Lerp(PaletaPergamino.Hoja, PaletaPergamino.Hueco, 0.35f);
            Caja(r, hueco, foco ? PaletaPergamino.Resalte : PaletaPergamino.BordeHoja, Linea(s), 0f);

            if (_campoHoja == null)
            {
                _campoHoja = new GUIStyle(GUI.skin.textField);
            }

            _campoHoja.alignment = anclaje;

            int padding = Mathf.RoundToInt(Px(6f, s));
            if (_campoHoja.padding.left != padding)
            {
                _campoHoja.padding = new RectOffset(padding, padding, 0, 0);
            }

            _campoHoja.font = Fuente();
            _campoHoja.fontSize = Mathf.Max(10, Mathf.RoundToInt(Px(Letra.Hoja.Px, s)));
            _campoHoja.normal.background = _campoHoja.hover.background = _campoHoja.active.background = _campoHoja.focused.background = null;
            _campoHoja.normal.textColor = _campoHoja.hover.textColor = _campoHoja.active.textColor = _campoHoja.focused.textColor = PaletaPergamino.Tinta;

            GUI.SetNextControlName(nombre);
            return GUI.TextField(r, valor, maximo, _campoHoja);
        }

        // ---- Texto ------------------------------------------------------------

        /// <summary>
        /// Texto envuelto dentro de una vista desplazable; <paramref name="scroll"/> guarda la posición
        /// entre fotogramas.
        /// </summary>
        public static void TextoDesplazable(Rect r, ref Vector2 scroll, string texto, Letra letra, float s, TextAnchor anclaje = TextAnchor.UpperLeft)
        {
            // 14 CSS px are kept for the vertical scrollbar. The width is at least 1 so measuring
            // never gets zero or less.
            float ancho = Mathf.Max(1f, r.width - Px(14f, s));
            // The content is at least as tall as the view.
            float alto = Mathf.Max(r.height, Alto(texto, letra, s, ancho));

            scroll = GUI.BeginScrollView(r, scroll, new Rect(0f, 0f, ancho, alto));
            Escribir(new Rect(0f, 0f, ancho, alto), texto, letra, s, anclaje, true);
            GUI.EndScrollView();
        }

        /// <summary>
        /// Escribe un texto con su anclaje. Envuelto se pinta entero; sin envolver se recorta con
        /// <c>…</c> al ancho del recuadro.
        /// </summary>
        public static void Escribir(Rect r, string texto, Letra letra, float s, TextAnchor anclaje = TextAnchor.MiddleLeft, bool envolver = false)
        {
            // Caja and Relleno report sheet-coloured areas to Contraste.Clara. Here the letra goes
            // through Contraste.Para for this rect before styling.
            letra = Contraste.Para(letra, r);
            GUIStyle estilo = Estilo(letra, s, anclaje, envolver);
            // Wrapped text is never cut here. A height of 0 makes Recortar test the width on a
            // single line.
            GUI.Label(r, envolver ? texto : Recortar(texto, estilo, r.width, 0f), estilo);
        }

        /// <summary>
        /// Escribe un texto envuelto y lo recorta con <c>…</c> a lo que quepa dentro de <paramref name="r"/>.
        /// </summary>
        public static void EscribirCorto(Rect r, string texto, Letra letra, float s, TextAnchor anclaje = TextAnchor.UpperLeft)
        {
            letra = Contraste.Para(letra, r);
            GUIStyle estilo = Estilo(letra, s, anclaje, envolver: true);
            GUI.Label(r, Recortar(texto, estilo, r.width, r.height), estilo);
        }

        /// <summary>
        /// Acorta el texto y le añade <c>…</c> hasta que quepa; el resultado se guarda por texto y medida.
        /// </summary>
        private static string Recortar(string texto, GUIStyle estilo, float ancho, float alto)
        {
            // Empty text, or a width of 1 px or less, is returned untouched and not cached.
            if (string.IsNullOrEmpty(texto) || ancho <= 1f)
            {
                return texto;
            }

            // Sizes are truncated to whole pixels, so changes under one pixel reuse the cached
            // result.
            int aw = (int)ancho;
            int ah = (int)alto;
            int tam = estilo.fontSize;
            // There is one entry per text. Drawing the same text at another width, height or font
            // size replaces its entry.
            if (Recortes.TryGetValue(texto, out Recorte hit) && hit.Ancho == aw && hit.Alto == ah && hit.Tam == tam)
            {
                return hit.Resultado;
            }

            // Tope de la caché para que no crezca sin fin.
            if (Recortes.Count > 512)
            {
                // Past 512 entries the whole cache is emptied, not just the oldest entries.
                Recortes.Clear();
            }

            string resultado = texto;

            if (!Cabe(texto, estilo, ancho, alto))
            {
                // Binary search for the longest prefix that still fits with ….
                int lo = 0;
                int hi = texto.Length;
                while (lo < hi)
                {
                    // Rounding up keeps probar above lo, so each step shrinks the range and the
                    // loop ends with lo equal to hi. If nothing fits, lo is 0 and the result is
                    // just ….
                    int probar = (lo + hi + 1) / 2;
                    // TrimEnd stops a space from being left before the ….
                    if (Cabe(texto.Substring(0, probar).TrimEnd() + "…", estilo, ancho, alto))
                    {
                        lo = probar;
                    }
                    else
                    {
                        hi = probar - 1;
                    }
                }

                resultado = texto.Substring(0, lo).TrimEnd() + "…";
            }

            Recortes[texto] = new Recorte { Ancho = aw, Alto = ah, Tam = tam, Resultado = resultado };
            return resultado;
        }

        /// <summary>
        /// Con alto mide el texto envuelto; sin él, su ancho en una sola línea.
        /// </summary>
        private static bool Cabe(string texto, GUIStyle estilo, float ancho, float alto)
        {
            // Height gets one pixel of tolerance. A height of 0 or less means a single-line width
            // test.
            return alto > 0f
                ? estilo.CalcHeight(Contenido(texto), ancho) <= alto + 1f
                : estilo.CalcSize(Contenido(texto)).x <= ancho;
        }

        /// <summary>Ancho sin envolver que ocupa un texto a un tamaño y un tipo dados.</summary>
        public static float Ancho(string texto, Letra letra, float s)
        {
            return Estilo(letra, s, TextAnchor.MiddleLeft, false).CalcSize(Contenido(texto)).x;
        }

        /// <summary>
        /// Alto que ocupa un texto envuelto en el ancho que se le dé.
        /// </summary>
        public static float Alto(string texto, Letra letra, float s, float ancho)
        {
            return Estilo(letra, s, TextAnchor.UpperLeft, true).CalcHeight(Contenido(texto), ancho);
        }

        /// <summary>
        /// Always returns the same shared style, reset on each call. The caller must finish with it
        /// before the next Estilo, Ancho or Alto call.
        /// </summary>
        private static GUIStyle Estilo(Letra letra, float s, TextAnchor anclaje, bool envolver)
        {
            if (_texto == null)
            {
                _texto = new GUIStyle(GUI.skin.label)
                {
                    richText = true,
                    // Recorta el texto a su recuadro en vez de pintarlo sobre el de al lado.
                    clipping = TextClipping.Clip,
                    // Sin relleno ni margen.
                    padding = new RectOffset(0, 0, 0, 0),
                    margin = new RectOffset(0, 0, 0, 0)
                };
            }

            _texto.font = Fuente();
            // Font size is never below 10 screen px.
            _texto.fontSize = Mathf.Max(10, Mathf.RoundToInt(Px(letra.Px, s)));
            _texto.fontStyle = letra.Cursiva ? FontStyle.Italic : FontStyle.Normal;
            _texto.alignment = anclaje;
            _texto.wordWrap = envolver;
            _texto.normal.textColor = letra.Color;
            return _texto;
        }

        /// <summary>
        /// Una serif del sistema cuando el texto va en letra latina; si no la hay, la del juego. La
        /// búsqueda se hace una sola vez.
        /// </summary>
        private static Font Fuente()
        {
            // A null font leaves the skin's font in place for non-Latin text.
            if (!Fuentes.Latinas)
            {
                return null;
            }

            if (!_serifBuscada)
            {
                // The flag is set before the try, so a failed lookup is not repeated every frame.
                _serifBuscada = true;
                try
                {
                    _serif = Font.CreateDynamicFontFromOSFont(Serifas, RadioForma);
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning("[PRIRONOR] Sin letra serif del sistema: " + e.Message);
                }
            }

            // When no system serif was found, Fuentes.Averia is used.
            return _serif != null ? _serif : Fuentes.Averia();
        }

        /// <summary>
        /// One shared GUIContent avoids an allocation per measurement. Its text is overwritten on
        /// every call.
        /// </summary>
        private static GUIContent Contenido(string texto)
        {
            Medida.text = texto;
            return Medida;
        }

        // ---- Trazo ------------------------------------------------------------

        /// <summary>
        /// Caja con esquinas redondeadas y borde: pinta la forma del borde y encima la del fondo, encogida
        /// por el grosor, ambas en píxeles enteros.
        /// </summary>
        public static void Caja(Rect r, Color fondo, Color borde, float grosor, float radio = 0f)
        {
            // Contraste is notified on every event, before the Repaint check in Forma.
            if (fondo == PaletaPergamino.Hoja)
            {
                Contraste.Clara(r);
            }

            // Snapping to whole pixels first keeps the inner shape aligned with the outer one.
            r = Entero(r);
            // A thickness of 0, as the highlight outlines pass with equal colours, still becomes 1
            // px.
            grosor = Mathf.Max(1f, Mathf.Round(grosor));

            Forma(r, borde, radio);
            if (grosor > 0f)
            {
                // The inner radius shrinks by the thickness so both curves share a centre.
                Forma(new Rect(r.x + grosor, r.y + grosor, r.width - 2f * grosor, r.height - 2f * grosor), fondo, Mathf.Max(0f, radio - grosor));
            }
        }

        /// <summary>
        /// Un rectángulo plano de color, para los filetes, las barras y los realces.
        /// </summary>
        public static void Relleno(Rect r, Color c)
        {
            if (c == PaletaPergamino.Hoja)
            {
                Contraste.Clara(r);
            }

            // Pixels are painted only on Repaint. The notice to Contraste above still runs on
            // every event.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            Color antes = GUI.color;
            // The alpha is multiplied by the current GUI.color, so the disabled-button fade
            // reaches these fills too.
            GUI.color = new Color(c.r, c.g, c.b, c.a * antes.a);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = antes;
        }

        /// <summary>Ajusta cada lado del rectángulo a píxeles enteros de pantalla.</summary>
        private static Rect Entero(Rect r)
        {
            // Rounding is done in screen coordinates so edges land on pixels inside groups and
            // scroll views. The far edges are rounded on their own, so touching boxes share an
            // edge. Example: x 10.4 with origin 0.3 gives round(10.7) = 11, so x becomes 10.7.
            Vector2 origen = GUIUtility.GUIToScreenPoint(Vector2.zero);
            float x = Mathf.Round(r.x + origen.x) - origen.x;
            float y = Mathf.Round(r.y + origen.y) - origen.y;
            return new Rect(x, y, Mathf.Round(r.xMax + origen.x) - origen.x - x, Mathf.Round(r.yMax + origen.y) - origen.y - y);
        }

        /// <summary>Amplía el rectángulo <paramref name="d"/> por cada lado.</summary>
        private static Rect Ampliar(Rect r, float d)
        {
            return new Rect(r.x - d, r.y - d, r.width + 2f * d, r.height + 2f * d);
        }

        /// <summary>Una forma de esquinas redondeadas de un color, sobre la textura de <see cref="FormaRedondeada"/>.</summary>
        private static void Forma(Rect r, Color c, float radio)
        {
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            // Radii under 0.75 px are drawn as a flat rectangle.
            if (radio < 0.75f)
            {
                Relleno(r, c);
                return;
            }

            Color antes = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * antes.a);

            // 0.25 is 16/64, the corner radius over the texture side, so each corner piece holds
            // exactly one rounded corner.
            float m = 0.25f;
            MarcosJuego.NuevePiezas(r, FormaRedondeada(), m, m, radio);

            GUI.color = antes;
        }

        /// <summary>
        /// Textura blanca de <see cref="LadoForma"/> píxeles con esquinas redondeadas de radio
        /// <see cref="RadioForma"/> y borde suavizado; se crea una sola vez.
        /// </summary>
        private static Texture2D FormaRedondeada()
        {
            if (_forma != null)
            {
                return _forma;
            }

            // Clamp keeps edge pixels from wrapping, bilinear smooths the stretch, and
            // HideAndDontSave keeps the texture across scene loads and out of saved assets.
            Texture2D t = new Texture2D(LadoForma, LadoForma, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            _forma = t;

            Color32[] px = new Color32[LadoForma * LadoForma];
            for (int y = 0; y < LadoForma; y++)
            {
                for (int x = 0; x < LadoForma; x++)
                {
                    // Distance from the pixel centre to the inner square from 16 to 48. Pixels
                    // inside it get 0.
                    float dx = Mathf.Max(0f, Mathf.Max(16f - (x + 0.5f), x + 0.5f - 48f));
                    float dy = Mathf.Max(0f, Mathf.Max(16f - (y + 0.5f), y + 0.5f - 48f));
                    // This is the signed distance past the 16 px corner radius. Alpha ramps across
                    // one pixel: at d = 0 the alpha is 0.5, stored as 127.
                    float d = Mathf.Sqrt(dx * dx + dy * dy) - 16f;
                    px[y * LadoForma + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(0.5f - d) * 255f));
                }
            }

            _forma.SetPixels32(px);
            // Apply uploads the pixels. Without it the texture stays blank on the GPU.
            _forma.Apply();
            return _forma;
        }

        /// <summary>Recorte guardado de un texto para una medida y un tamaño de letra.</summary>
        private sealed class Recorte
        {
            public int Ancho;
            public int Alto;
            public int Tam;
            public string Resultado;
        }
    }
}
