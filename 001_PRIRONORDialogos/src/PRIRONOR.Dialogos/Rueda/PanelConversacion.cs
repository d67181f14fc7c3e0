/*
 * Draws the side panel for talking to an NPC. The panel has a header with the portrait, name, role
 * or submenu title and experience bar, a scrolling window of option rows, and a footer with the
 * marked option's detail and key hints. Preparar must run when the conversation opens and before
 * any Dibujar: it builds the gradient textures, caches the header texts and fills Contenido from
 * the whole option tree, and Fila and PieDetalle index Contenido by option. Caja, Capacidad, Fila
 * and BajoCursor share one geometry, so hit testing lands on the rows that were painted. Every
 * text call reconfigures one shared GUIStyle, and Dibujar restores GUI.color when it finishes.
 */
using System.Collections.Generic;
using PRIRONOR.Core;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Rueda;
using UnityEngine;

namespace PRIRONOR.Dialogos.Rueda
{
    /// <summary>La conversación de un NPC, en su propio libro. No es una rueda: las opciones
    /// son nombres completos, no palabras pegadas en un círculo.</summary>
    internal static class PanelConversacion
    {
        /// <summary>
        /// Sizes in unscaled units; every use multiplies them by MTGui.Scale. Row height includes a
        /// 4-unit gap between rows.
        /// </summary>
        private const float Ancho = 440f;
        private const float Cabecera = 132f;
        private const float Pie = 112f;
        private const float AltoFila = 50f;
        private const float Margen = 18f;

        /// <summary>
        /// Panel fills with FondoAbajo, then lays FondoArriba over it through the vertical
        /// gradient, so the top is lighter and fades into the darker bottom.
        /// </summary>
        private static readonly Color FondoArriba = new Color(0.085f, 0.065f, 0.045f, 0.95f);
        private static readonly Color FondoAbajo = new Color(0.045f, 0.035f, 0.028f, 0.95f);
        private static readonly Color Bronce = new Color(0.62f, 0.48f, 0.30f, 0.85f);
        private static readonly Color Oro = new Color(0.93f, 0.76f, 0.47f);
        private static readonly Color Texto = new Color(0.96f, 0.94f, 0.88f);
        private static readonly Color Suave = new Color(0.86f, 0.83f, 0.76f);
        private static readonly Color Secundario = new Color(0.62f, 0.60f, 0.56f);
        private static readonly Color Brillo = new Color(0.93f, 0.70f, 0.36f, 0.30f);

        /// <summary>
        /// Set by Preparar for the current NPC; _cargo stays null when the NPC has no role, which
        /// hides the role line.
        /// </summary>
        private static GUIContent _nombre;
        private static GUIContent _cargo;
        private static GUIContent _volver;

        /// <summary>El emblema del oficio; puede faltar.</summary>
        private static Sprite _insignia;

        /// <summary>
        /// Reused every frame; CabeceraNpc only rewrites its text instead of allocating a new
        /// GUIContent.
        /// </summary>
        private static readonly GUIContent Titulo = new GUIContent();
        private static readonly GUIContent Flecha = new GUIContent("›");
        private static readonly GUIContent ContinuacionArriba = new GUIContent("↑");
        private static readonly GUIContent ContinuacionAbajo = new GUIContent("↓");

        // Qué pulsar en el pie.
        private static readonly GUIContent TeclaE = new GUIContent("E");
        private static readonly GUIContent TeclaFlechas = new GUIContent("↑↓");
        private static readonly GUIContent TeclaEsc = new GUIContent("Esc");
        private static readonly GUIContent TeclaAtras = new GUIContent("←");
        /// <summary>
        /// Localized footer labels, rebuilt in each Preparar.
        /// </summary>
        private static GUIContent _elegir;
        private static GUIContent _navegar;
        private static GUIContent _salir;
        private static GUIContent _atras;
        /// <summary>
        /// One style shared by all text drawing, created lazily in Estilo; each call overwrites
        /// font, size, weight, alignment and colour before drawing.
        /// </summary>
        private static GUIStyle _estilo;

        /// <summary>
        /// Gradient textures built once by Preparar and reused for every later conversation.
        /// </summary>
        private static Texture2D _vertical;
        private static Texture2D _horizontal;
        private static Texture2D _centro;

        private static bool _arteCargado;
        /// <summary>
        /// May be null; then the experience bar is not drawn.
        /// </summary>
        private static FichaNpc _ficha;

        /// <summary>Una entrada por opción.</summary>
        private sealed class Presentacion
        {
            public GUIContent Nombre;
            public GUIContent Detalle;
            public Sprite Icono;
        }

        /// <summary>
        /// Filled by Guardar and cleared only by Preparar, so options later passed to Guardar are
        /// added alongside the existing ones.
        /// </summary>
        private static readonly Dictionary<RuedaOpcion, Presentacion> Contenido =
            new Dictionary<RuedaOpcion, Presentacion>();

        /// <summary>Se llama al entrar en la conversación, no a cada frame.</summary>
        public static void Preparar(Character npc, List<RuedaOpcion> opciones)
        {
            // Drops the previous NPC's entries before the new tree is stored.
            Contenido.Clear();
            _ficha = npc.GetComponent<FichaNpc>();

            if (!_arteCargado)
            {
                _arteCargado = true;
                // Vertical fades alpha from 1 at the top to 0 at the bottom, and horizontal from 1
                // at the left to 0 at the right. Centro rises from 0 at both ends to almost 1 in
                // the middle, because 64 samples have no exact centre.
                _vertical = Degradado(1, 64, delegate (float i) { return new Color(1f, 1f, 1f, 1f - i); });
                _horizontal = Degradado(64, 1, delegate (float i) { return new Color(1f, 1f, 1f, 1f - i); });
                _centro = Degradado(64, 1, delegate (float i)
                {
                    return new Color(1f, 1f, 1f, 1f - Mathf.Abs(i * 2f - 1f));
                });
            }

            // Header texts are fixed for the whole conversation, so they are built here and not
            // per frame.
            _nombre = new GUIContent(npc.GetHoverName());
            string cargo = FichaNpc.CargoDe(npc);
            _cargo = string.IsNullOrEmpty(cargo) ? null : new GUIContent(cargo);
            _insignia = InsigniaNpc.De(npc);
            _volver = new GUIContent(Tr.Get("conversacion_volver"));
            _elegir = new GUIContent(Tr.Get("conversacion_k_elegir"));
            _navegar = new GUIContent(Tr.Get("conversacion_k_navegar"));
            _salir = new GUIContent(Tr.Get("conversacion_k_salir"));
            _atras = new GUIContent(Tr.Get("conversacion_k_volver"));

            Guardar(opciones);
        }

        /// <summary>
        /// Walks the option tree depth-first. Detail shows Estado when it is set, otherwise
        /// Detalle, and an empty string when both are missing. The icon is loaded as "rueda_" plus
        /// IconoId when an id is given, otherwise the option's own sprite is used.
        /// </summary>
        public static void Guardar(List<RuedaOpcion> opciones)
        {
            foreach (RuedaOpcion opcion in opciones)
            {
                // An option already stored, for example one reached twice in the tree, keeps its
                // first presentation and is not rebuilt.
                if (Contenido.ContainsKey(opcion)) { continue; }
                Contenido.Add(opcion, new Presentacion
                {
                    Nombre = new GUIContent(opcion.Nombre),
                    Detalle = new GUIContent(string.IsNullOrEmpty(opcion.Estado) ? opcion.Detalle ?? "" : opcion.Estado),
                    Icono = string.IsNullOrEmpty(opcion.IconoId)
                        ? opcion.Icono
                        : Arte.Icono("rueda_" + opcion.IconoId)
                });
                // Children are stored now, so opening a submenu later needs no new Guardar call.
                if (opcion.Hijos != null) { Guardar(opcion.Hijos); }
            }
        }

        // --- Geometría: cabecera fija, filas que caben, pie. -------------------------------

        public static Rect Caja(int cantidad)
        {
            // Width is 440 scaled, but never wider than the screen minus a 32-unit margin. Rows
            // are limited by the height left after 292 units. Example at scale 1 on 1920×1080 with
            // 20 options: 788 available gives 15 rows, height 132+112+750+8 = 1002, y = 39 and x =
            // 1448.
            float s = MTGui.Scale;
            float ancho = Mathf.Min(Ancho * s, Screen.width - 32f * s);
            // Keeps room for at least one row on very short screens.
            float disponible = Mathf.Max(AltoFila * s, Screen.height - 292f * s);
            int filas = Mathf.Max(1, Mathf.Min(cantidad, Mathf.FloorToInt(disponible / (AltoFila * s))));
            float alto = (Cabecera + Pie + filas * AltoFila + 8f) * s;
            // Centred vertically but never above 16 units, and pinned to the right edge.
            float y = Mathf.Max(16f * s, (Screen.height - alto) * 0.5f);
            return new Rect(Screen.width - ancho - 32f * s, y, ancho, alto);
        }

        public static int Capacidad(Rect caja)
        {
            float s = MTGui.Scale;
            // Inverts Caja's height formula: (1002−132−112−8)/50 = 15. The 0.01 keeps a float
            // result such as 14.9999 from flooring to 14.
            return Mathf.Max(1, Mathf.FloorToInt((caja.height / s - Cabecera - Pie - 8f) / AltoFila + 0.01f));
        }

        /// <summary>El botón de VOLVER, junto al retrato.</summary>
        public static Rect Volver(Rect caja)
        {
            float s = MTGui.Scale;
            // Same column and height where CabeceraNpc paints the back title in a submenu, to the
            // right of the portrait.
            return new Rect(caja.x + 108f * s, caja.y + 58f * s, caja.width - (Margen + 90f + Margen) * s, 28f * s);
        }

        public static Rect Fila(Rect caja, int indice)
        {
            float s = MTGui.Scale;
            // Index is the position inside the visible window, not in the option list; each row
            // starts 4 units below the header.
            return new Rect(caja.x + 8f * s, caja.y + (Cabecera + 4f + indice * AltoFila) * s,
                caja.width - 16f * s, (AltoFila - 4f) * s);
        }

        public static int BajoCursor(Rect caja, Vector2 raton, int inicio, int cantidad)
        {
            // Returns the absolute option index: with inicio 5 and the cursor on the third visible
            // row, the result is 7. It returns -1 when no visible row is hit, and also when inicio
            // is past the end, because visibles is then zero or negative.
            int visibles = Mathf.Min(Capacidad(caja), cantidad - inicio);
            for (int i = 0; i < visibles; i++)
            {
                if (Fila(caja, i).Contains(raton)) { return inicio + i; }
            }
            return -1;
        }

        // --- Pintura -----------------------------------------------------------------------

        public static void Dibujar(List<RuedaOpcion> opciones, int marcada, int inicio, bool submenu,
            string titulo, float abiertaEn)
        {
            // The box is sized from the total count, so it matches the Caja computed by anyone hit
            // testing with the same list.
            Rect caja = Caja(opciones.Count);
            float s = MTGui.Scale;
            // Fade-in over 0.18 s of unscaled time, so it also runs while game time is paused. The
            // ease-out 1−(1−t)² gives alpha 0.75 at half time.
            float t = Mathf.Clamp01((Time.unscaledTime - abiertaEn) / 0.18f);
            float alpha = 1f - (1f - t) * (1f - t);

            // Every helper below sets GUI.color; the caller's colour is restored at the end.
            Color color = GUI.color;
            Panel(caja, alpha);
            CabeceraNpc(caja, submenu, titulo, alpha);

            int visibles = Mathf.Min(Capacidad(caja), opciones.Count - inicio);
            for (int i = 0; i < visibles; i++)
            {
                int indice = inicio + i;
                Fila(opciones[indice], Fila(caja, i), indice == marcada, alpha);
            }

            // Small arrows show that rows are hidden above or below the visible window.
            if (inicio > 0)
            {
                Rotulo(new Rect(caja.xMax - 26f * s, caja.y + (Cabecera - 14f) * s, 16f * s, 14f * s),
                    ContinuacionArriba, 10, Oro, alpha, false, TextAnchor.MiddleCenter);
            }
            float pieY = caja.yMax - Pie * s;
            if (inicio + visibles < opciones.Count)
            {
                Rotulo(new Rect(caja.xMax - 26f * s, pieY - 12f * s, 16f * s, 14f * s),
                    ContinuacionAbajo, 10, Oro, alpha, false, TextAnchor.MiddleCenter);
            }

            PieDetalle(caja, pieY, opciones, marcada, submenu, alpha);
            GUI.color = color;
        }

        private static void Panel(Rect caja, float alpha)
        {
            float s = MTGui.Scale;

            Rellenar(caja, FondoAbajo, alpha);
            Textura(caja, _vertical, FondoArriba, alpha);
            // A faint frame, then two 14×2 strips per corner that form bronze L brackets.
            Marco(caja, new Color(Bronce.r, Bronce.g, Bronce.b, 0.45f), alpha);

            // Las esquinas en bronce.
            float chica = 14f * s;
            float grosor = 2f * s;
            Rellenar(new Rect(caja.x, caja.y, chica, grosor), Bronce, alpha);
            Rellenar(new Rect(caja.x, caja.y, grosor, chica), Bronce, alpha);
            Rellenar(new Rect(caja.xMax - chica, caja.y, chica, grosor), Bronce, alpha);
            Rellenar(new Rect(caja.xMax - grosor, caja.y, grosor, chica), Bronce, alpha);
            Rellenar(new Rect(caja.x, caja.yMax - grosor, chica, grosor), Bronce, alpha);
            Rellenar(new Rect(caja.x, caja.yMax - chica, grosor, chica), Bronce, alpha);
            Rellenar(new Rect(caja.xMax - chica, caja.yMax - grosor, chica, grosor), Bronce, alpha);
            Rellenar(new Rect(caja.xMax - grosor, caja.yMax - chica, grosor, chica), Bronce, alpha);
        }

        private static void CabeceraNpc(Rect caja, bool submenu, string titulo, float alpha)
        {
            float s = MTGui.Scale;
            Rect retrato = new Rect(caja.x + Margen * s, caja.y + Margen * s, 76f * s, 94f * s);
            // Fondo oscuro y, encima, el retrato en 3D si la cámara está encendida.
            Rellenar(retrato, new Color(0f, 0f, 0f, 0.6f), alpha);
            GUI.color = new Color(1f, 1f, 1f, alpha);
            // Textura is null while the portrait camera is off, so only the dark box shows.
            if (RetratoNpc.Textura != null)
            {
                GUI.DrawTexture(retrato, RetratoNpc.Textura, ScaleMode.ScaleAndCrop, false);
            }
            Marco(retrato, Bronce, alpha);

            // El nombre arriba y el cargo debajo, a la derecha del retrato.
            float margenTexto = 108f;
            float columnaX = caja.x + margenTexto * s;
            float columnaW = caja.width - (margenTexto + Margen) * s;
            // The name stays on one line, shrinking from size 22 down to 15 when it is too wide.
            RotuloEnLinea(new Rect(columnaX, caja.y + 20f * s, columnaW, 34f * s), _nombre, 22, 15, Texto, alpha);

            // In a submenu the back title replaces the role line, and the experience bar is hidden
            // too.
            if (submenu)
            {
                // ‹ VOLVER, o el título del submenú.
                Titulo.text = "‹  " + (string.IsNullOrEmpty(titulo) ? _volver.text : titulo);
                Rotulo(Volver(caja), Titulo, 16, Oro, alpha, true, TextAnchor.MiddleLeft);
            }
            else if (_cargo != null || _insignia != null)
            {
                // El cargo y, si lo tiene, el oficio a su lado.
                float cargoX = columnaX;
                // The badge, when present, pushes the role text 28 units right.
                if (_insignia != null)
                {
                    MTGui.Icon(new Rect(cargoX, caja.y + 60f * s, 22f * s, 22f * s), _insignia, alpha);
                    cargoX += 28f * s;
                }
                if (_cargo != null)
                {
                    RotuloEnLinea(new Rect(cargoX, caja.y + 56f * s, caja.xMax - Margen * s - cargoX, 30f * s),
                        _cargo, 14, 11, Oro, alpha);
                }
            }

            // La barra de experiencia, bajo el cargo.
            if (!submenu && _ficha != null && _ficha.ExperienciaObjetivo > 0)
            {
                Rect barra = new Rect(columnaX, caja.y + 96f * s, columnaW, 5f * s);
                Rellenar(barra, new Color(0f, 0f, 0f, 0.55f), alpha);
                float frac = Mathf.Clamp01(
                    (float)Mathf.Max(0, _ficha.ExperienciaActual) / (float)_ficha.ExperienciaObjetivo);
                if (frac > 0f) { Rellenar(new Rect(barra.x, barra.y, barra.width * frac, barra.height), Oro, alpha); }
            }

            // One scaled pixel of separator under the header; the centre gradient fades it out at
            // both ends.
            Textura(new Rect(caja.x + Margen * s, caja.y + 128f * s, caja.width - 2f * Margen * s, s),
                _centro, Bronce, alpha);
        }

        private static void Fila(RuedaOpcion opcion, Rect fila, bool elegida, float alpha)
        {
            float s = MTGui.Scale;
            // Throws if this option was never passed through Guardar.
            Presentacion contenido = Contenido[opcion];
            // Options with children show an arrow instead of the E hint.
            bool tieneHijos = opcion.Hijos != null && opcion.Hijos.Count > 0;

            // Sólo la fila elegida se enciende; las demás quedan grabadas en su sitio.
            if (elegida)
            {
                Textura(fila, _horizontal, Brillo, alpha);
                Rellenar(new Rect(fila.x, fila.y, 3f * s, fila.height), Oro, alpha);
            }

            if (contenido.Icono != null)
            {
                // Icon opacity is 1 for the marked row, 0.8 for the others, and 0.4 when the
                // option is unavailable.
                MTGui.Icon(new Rect(fila.x + 16f * s, fila.center.y - 13f * s, 26f * s, 26f * s),
                    contenido.Icono, alpha * (opcion.Disponible ? (elegida ? 1f : 0.8f) : 0.4f));
            }

            Color tinta = !opcion.Disponible ? Secundario : (elegida ? Texto : Suave);
            Rotulo(new Rect(fila.x + 54f * s, fila.y, fila.width - 100f * s, fila.height),
                contenido.Nombre, 17, tinta, alpha, elegida, TextAnchor.MiddleLeft);

            if (tieneHijos)
            {
                Rotulo(new Rect(fila.xMax - 30f * s, fila.y, 20f * s, fila.height), Flecha, 22,
                    elegida ? Oro : Secundario, alpha, true, TextAnchor.MiddleCenter);
            }
            else if (elegida && opcion.Disponible)
            {
                // La fila marcada pide la E.
                Tecla(new Rect(fila.xMax - 36f * s, fila.center.y - 11f * s, 24f * s, 22f * s),
                    TeclaE, alpha);
            }
        }

        /// <summary>El pie: el detalle de la opción, y abajo las teclas para recorrer. El detalle
        /// lo escribe la opción; si no trae, se calla.</summary>
        private static void PieDetalle(Rect caja, float pieY, List<RuedaOpcion> opciones, int marcada, bool submenu, float alpha)
        {
            float s = MTGui.Scale;
            Textura(new Rect(caja.x + Margen * s, pieY, caja.width - 2f * Margen * s, s), _centro, Bronce, alpha);

            // A marked index out of range, such as -1, leaves the detail area empty. Unavailable
            // options show their detail in red.
            if (marcada >= 0 && marcada < opciones.Count)
            {
                RuedaOpcion opcion = opciones[marcada];
                Rotulo(new Rect(caja.x + Margen * s, pieY + 8f * s, caja.width - 2f * Margen * s, 62f * s),
                    Contenido[opcion].Detalle, 14,
                    opcion.Disponible ? Suave : MTGui.Rojo, alpha, false, TextAnchor.UpperLeft);
            }

            // Qué pulsar para cada cosa, con el nombre de qué hace.
            float y = caja.yMax - 32f * s;
            float x = caja.x + Margen * s;
            x = Ayuda(x, y, TeclaE, _elegir, alpha);
            x = Ayuda(x, y, TeclaFlechas, _navegar, alpha);
            if (submenu) { x = Ayuda(x, y, TeclaAtras, _atras, alpha); }
            Ayuda(x, y, TeclaEsc, _salir, alpha);
        }

        /// <summary>Una tecla con su acción; devuelve dónde acaba.</summary>
        private static float Ayuda(float x, float y, GUIContent tecla, GUIContent accion, float alpha)
        {
            float s = MTGui.Scale;
            Estilo(12, true);
            // Measured with bold size 12, the same style Tecla draws with. The key box is the text
            // width plus 12 units, but at least 22.
            float ancho = Mathf.Max(22f * s, _estilo.CalcSize(tecla).x + 12f * s);
            Tecla(new Rect(x, y, ancho, 20f * s), tecla, alpha);
            Estilo(13, false);
            float ancho2 = _estilo.CalcSize(accion).x;
            Rotulo(new Rect(x + ancho + 6f * s, y, ancho2 + 4f * s, 20f * s), accion, 13, Secundario,
                alpha, false, TextAnchor.MiddleLeft);
            // The next hint starts 16 units after this label, because the label itself began 6
            // units after the key.
            return x + ancho + ancho2 + 22f * s;
        }

        /// <summary>Una tecla chica.</summary>
        private static void Tecla(Rect r, GUIContent texto, float alpha)
        {
            Rellenar(r, new Color(0f, 0f, 0f, 0.55f), alpha);
            Marco(r, Bronce, alpha);
            Rotulo(r, texto, 12, Texto, alpha, true, TextAnchor.MiddleCenter);
        }

        // --- Degradados y rectángulos. ------------------------------------------------------

        private static Texture2D Degradado(int w, int h, System.Func<float, Color> color)
        {
            // Clamp keeps bilinear filtering from blending opposite edges.
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "MT_Degradado" };
            // Every call here passes 1 by 64 or 64 by 1, so n is 64 and the parameter runs from 0
            // to 1 in steps of 1/63.
            int n = Mathf.Max(w, h);
            for (int i = 0; i < n; i++)
            {
                Color c = color(i / (float)(n - 1));
                // Texture row 0 is the bottom, so vertical gradients are written from row 63 down,
                // putting the first sample at the top.
                if (w > 1) { tex.SetPixel(i, 0, c); } else { tex.SetPixel(0, n - 1 - i, c); }
            }
            // Uploads without mipmaps and drops the CPU copy, so the pixels can no longer be read
            // or changed afterwards.
            tex.Apply(false, true);
            return tex;
        }

        private static void Textura(Rect r, Texture2D tex, Color color, float alpha)
        {
            // Falls back to a flat fill if the texture is missing.
            if (tex == null) { Rellenar(r, color, alpha); return; }
            GUI.color = new Color(color.r, color.g, color.b, color.a * alpha);
            GUI.DrawTexture(r, tex, ScaleMode.StretchToFill, true);
        }

        /// <summary>Marco, con el grosor ya incluido en el rectángulo.</summary>
        private static void Marco(Rect r, Color color, float alpha)
        {
            // The frame is drawn inside the rectangle, one scaled pixel thick but never under 1.
            float g = Mathf.Max(1f, MTGui.Scale);
            Rellenar(new Rect(r.x, r.y, r.width, g), color, alpha);
            Rellenar(new Rect(r.x, r.yMax - g, r.width, g), color, alpha);
            Rellenar(new Rect(r.x, r.y, g, r.height), color, alpha);
            Rellenar(new Rect(r.xMax - g, r.y, g, r.height), color, alpha);
        }

        private static void Rellenar(Rect caja, Color color, float alpha)
        {
            // Tints Unity's white texture and leaves GUI.color changed for whatever draws next.
            GUI.color = new Color(color.r, color.g, color.b, color.a * alpha);
            GUI.DrawTexture(caja, Texture2D.whiteTexture);
        }

        private static void Estilo(int tamano, bool negrita)
        {
            if (_estilo == null)
            {
                _estilo = new GUIStyle(GUI.skin.label) { wordWrap = true, richText = false,
                    clipping = TextClipping.Clip, padding = new RectOffset() };
            }
            // Set on every call because the style is shared across all sizes and weights.
            _estilo.font = Fuentes.Averia();
            _estilo.fontSize = Mathf.RoundToInt(tamano * MTGui.Scale);
            _estilo.fontStyle = negrita ? FontStyle.Bold : FontStyle.Normal;
        }

        private static void Rotulo(Rect caja, GUIContent texto, int tamano, Color color, float alpha,
            bool negrita = false, TextAnchor alineacion = TextAnchor.MiddleLeft)
        {
            Estilo(tamano, negrita);
            _estilo.alignment = alineacion;
            // Opacity goes into the text colour, replacing the colour's own alpha. GUI.color is
            // reset to white so a previous fill tint does not darken the text.
            _estilo.normal.textColor = new Color(color.r, color.g, color.b, alpha);
            GUI.color = Color.white;
            GUI.Label(caja, texto, _estilo);
        }

        /// <summary>Un rótulo que NO se parte en dos: si no cabe, encoge hasta el tamaño mínimo.</summary>
        private static void RotuloEnLinea(Rect caja, GUIContent texto, int tamano, int minimo, Color color, float alpha)
        {
            Estilo(tamano, true);
            // Without wrapping, CalcSize measures a single line. The size drops one step at a time
            // until the text fits or the minimum is reached; text still too wide is clipped.
            _estilo.wordWrap = false;
            while (tamano > minimo && _estilo.CalcSize(texto).x > caja.width)
            {
                Estilo(--tamano, true);
            }
            Rotulo(caja, texto, tamano, color, alpha, true, TextAnchor.MiddleLeft);
            // Rotulo does not reset wrapping, so it is turned back on here for later labels.
            _estilo.wordWrap = true;
        }
    }
}
