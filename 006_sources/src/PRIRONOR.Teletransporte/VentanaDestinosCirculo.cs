/*
 * Runs the destination picker for teleport travel and keeps all its state in static fields. Abrir
 * takes a snapshot of the player's position, the destination list, one fee per destination and the
 * coin count, then picks a first selection and builds the filtered view. Update and OnGUI close
 * the window when conditions change, and OnGUI redraws the header, search box, list and detail
 * panel each frame. Travel can start from the panel button, a double click on a row or the number
 * keys, and each of these paths goes through EjecutarViaje. Cerrar does nothing when the window is
 * already closed.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using PRIRONOR.Core;
using PRIRONOR.Core.UI;
using UnityEngine;
using I18n = PRIRONOR.Core.I18n;
using MapaMundo = PRIRONOR.Core.Mapa.MapaMundo;
using Monedas = PRIRONOR.Core.Economia.Monedas;
using Viaje = PRIRONOR.Core.Viaje;

namespace PRIRONOR.Teletransporte
{
    /// <summary>
    /// Ventana de destinos de teletransporte. Se abre desde un Círculo de Teletransporte (el viaje puede
    /// costar monedas) o desde un pergamino (el viaje consume el pergamino). A la izquierda, la lista de
    /// destinos con buscador; a la derecha, la ficha del destino elegido.
    ///
    /// El marco de la ventana es la imagen "UI/circulos_losa_v2.png"; el contenido se coloca dentro de su
    /// hueco central.
    /// </summary>
    public class VentanaDestinosCirculo : MonoBehaviour
    {
        /// <summary>Cómo se ha abierto la ventana. Decide si se cobra el viaje o se gasta un pergamino.</summary>
        public enum ModoApertura
        {
            /// <summary>Abierta desde un Círculo de Teletransporte.</summary>
            Circulo,
            /// <summary>Abierta desde un pergamino de teletransporte.</summary>
            Pergamino
        }

        // ---- Construccion ----------------------------------------------------
        private const float Ancho = 1080f;
        /// <summary>
        /// Height over width. Together with Ancho it gives the 1080 by 720 reference size that
        /// OnGUI scales against.
        /// </summary>
        private const float Proporcion = 0.6666667f;
        /// <summary>
        /// Row height before scaling. Lista steps rows 82 apart, which leaves a 6-unit gap between
        /// them.
        /// </summary>
        private const float AltoFila = 76f;
        /// <summary>
        /// Name given to the search field so that OnGUI and Buscador can tell when it has keyboard
        /// focus.
        /// </summary>
        private const string CampoBuscar = "mt_circulos_buscar";

        private static Texture2D _marco;
        private static Texture2D _losa;

        /// <summary>
        /// Material de piedra de los botones de la ventana, hecho con la losa "UI/destino_losa_v2.png".
        /// </summary>
        internal static MaterialBoton Piedra;

        private static string _filtro = "";
        /// <summary>
        /// Index into _destinos, not into _visibles. -1 means nothing is selected.
        /// </summary>
        private static int _sel = -1;
        private static Vector2 _scrollPos;
        private static List<DestinoCirculo> _destinos = new List<DestinoCirculo>();
        /// <summary>
        /// Holds one fee per entry of _destinos at the same index, null entries included. Tarifa
        /// reads it with a bounds check.
        /// </summary>
        private static readonly List<int> _tarifas = new List<int>();
        /// <summary>
        /// Indices into _destinos of the entries that pass the filter, in list order. Row positions
        /// and number keys refer to this list.
        /// </summary>
        private static readonly List<int> _visibles = new List<int>();
        private static GUIStyle _buscarStyle;
        private static bool _abierta;
        private static ModoApertura _modo = ModoApertura.Circulo;
        /// <summary>
        /// Set only when the window is opened from a scroll. EjecutarViaje removes the scroll from
        /// here, and Cerrar clears both fields.
        /// </summary>
        private static ItemDrop.ItemData _scrollItem;
        private static Inventory _scrollInv;
        /// <summary>
        /// Player position when the window opened. Fees are computed from it, and in circle mode
        /// Update closes the window once the player moves away from it.
        /// </summary>
        private static Vector3 _origenApertura;
        /// <summary>
        /// Makes sure the Escape handler is registered with VentanasEsc only once across repeated
        /// openings.
        /// </summary>
        private static bool _registradaEsc;
        /// <summary>
        /// Coins counted when the window opens. Motivo and the price labels compare fees against
        /// this value, and it is not recounted while the window stays open.
        /// </summary>
        private static int _oro;
        private static readonly Color FilaFondo = new Color(0f, 0f, 0f, 0.30f);
        private static readonly Color FilaEncima = new Color(0.45f, 0.85f, 1f, 0.12f);
        private static readonly Color FilaElegida = new Color(0.45f, 0.85f, 1f, 0.22f);
        private static readonly Color Runa = new Color(0.45f, 0.85f, 1f, 1f);
        private static readonly Color Verde = new Color(0.62f, 0.83f, 0.54f);

        public static bool Abierta => _abierta;

        public static void Abrir(ModoApertura modo, ItemDrop.ItemData scrollItem = null, Inventory scrollInv = null)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            if (!_registradaEsc)
            {
                _registradaEsc = true;
                VentanasEsc.Registrar(() => Abierta, Cerrar);
            }

            _modo = modo;
            _scrollItem = scrollItem;
            _scrollInv = scrollInv;
            _origenApertura = player.transform.position;
            _scrollPos = Vector2.zero;
            _destinos = RedCirculos.ObtenerDestinos(player, null, 6f);
            CalcularTarifas(player);
            _filtro = "";
            // With the filter empty, Filtrar keeps this choice unless it points at a null entry.
            // In that case the selection moves to the first visible entry.
            _sel = PrimeroViajable(player.transform.position);
            Filtrar();
            _abierta = true;
            MediadorFocoUI.TomarFoco("VentanaDestinosCirculo", Cerrar);
        }

        /// <summary>
        /// Fills _tarifas with one value per destination so the indices stay aligned. Fees are
        /// requested only in circle mode and only when a toll service exists. Negative results are
        /// clamped to zero, and an exception is logged and leaves that fee at zero.
        /// </summary>
        private static void CalcularTarifas(Player p)
        {
            _tarifas.Clear();
            Viaje.IPeajeCirculos peaje = Viaje.Circulos.Peaje;
            for (int i = 0; i < _destinos.Count; i++)
            {
                DestinoCirculo d = _destinos[i];
                int tarifa = 0;
                if (_modo == ModoApertura.Circulo && peaje != null && d != null)
                {
                    try
                    {
                        tarifa = Mathf.Max(0, peaje.Tarifa(p, _origenApertura, d.Posicion, d.Dueno, d.Vendedor));
                    }
                    catch (System.Exception e)
                    {
                        AvisoUnaVez.Log("VentanaDestinosCirculo.Tarifa", e);
                    }
                }
                _tarifas.Add(tarifa);
            }
            _oro = Monedas.Contar(p.GetInventory());
        }

        /// <summary>
        /// Returns the first destination that has no blocking reason. If none qualifies, it still
        /// returns 0 for a non-empty list so something is selected; an empty list gives -1.
        /// </summary>
        private static int PrimeroViajable(Vector3 desde)
        {
            for (int i = 0; i < _destinos.Count; i++)
            {
                if (_destinos[i] != null && Motivo(_destinos[i], Tarifa(i), desde) == null)
                {
                    return i;
                }
            }

            return _destinos.Count > 0 ? 0 : -1;
        }

        public static void Cerrar()
        {
            // This check makes repeated calls from Escape, OnDisable, Update and travel harmless.
            // _tarifas and _visibles are rebuilt by the next Abrir, and nothing reads them while
            // the window is closed.
            if (!_abierta)
            {
                return;
            }

            _abierta = false;
            _scrollItem = null;
            _scrollInv = null;
            _destinos.Clear();
            MediadorFocoUI.LiberarFoco("VentanaDestinosCirculo");
            BloqueoClic.Bloquear(0.35f);
        }

        private void OnDisable() => Cerrar();

        private void Update()
        {
            if (!_abierta)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // Any of these states closes the window at once: no player, a dead player, or the
            // inventory, menu or console being shown.
            if (player == null || player.IsDead() || InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible())
            {
                Cerrar();
                return;
            }

            // Abierta desde un círculo, alejarse más de 6 m del sitio donde se abrió cierra la ventana;
            // el pergamino se puede usar en cualquier parte.
            if (_modo == ModoApertura.Circulo && Vector3.Distance(player.transform.position, _origenApertura) > 6f)
            {
                Cerrar();
            }
        }

        /// <summary>
        /// The textures and the shared Piedra material used by FichaDestino's buttons are loaded
        /// here, before any drawing.
        /// </summary>
        private void Awake()
        {
            _marco = Iconos.Textura("UI/circulos_losa_v2.png");
            _losa = Iconos.Textura("UI/destino_losa_v2.png");
            Piedra = MaterialBoton.Piedra(_losa);
        }

        private void OnGUI()
        {
            if (!_abierta)
            {
                return;
            }

            Event ev = Event.current;
            // The event is consumed so that later GUI code in this frame does not also act on
            // Escape.
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
            {
                Cerrar();
                VentanasEsc.EscUsado();
                ev.Use();
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Cerrar();
                return;
            }

            // Number shortcuts are skipped while the search field has focus, so typed digits go
            // into the filter. A successful shortcut has already closed the window, so drawing
            // stops here.
            if (GUI.GetNameOfFocusedControl() != CampoBuscar && AtajoNumero(ev, player))
            {
                return;
            }

            // Depth and colour are restored in finally, which also runs on every early return
            // inside the try.
            int profundidad = GUI.depth;
            Color colorPrevio = GUI.color;
            try
            {
                GUI.depth = -50;
                // s is the smallest of the UI scale and the fit of the 1080 by 720 reference
                // inside the screen, with a 12-pixel margin on each side. Example: a 1280 by 720
                // screen gives min(1256/1080, 696/720) = min(1.163, 0.967), so s is at most 0.967
                // and the panel is about 1044 by 696.
                float s = Mathf.Min(MTGui.Scale, (Screen.width - 24f) / Ancho, (Screen.height - 24f) / 720f);
                float w = Ancho * s;
                float h = w * Proporcion;
                Rect panel = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);

                if (_marco != null)
                {
                    GUI.DrawTexture(panel, _marco, ScaleMode.StretchToFill, true);
                }
                else
                {
                    MTGui.Panel(panel);
                }

                // Contenido dentro del hueco central del marco.
                const float inX = 0.08f;
                // The margins are symmetric: 8% + 84% + 8% across and 10% + 80% + 10% down.
                const float inY = 0.10f;
                const float inAncho = 0.84f;
                const float inAlto = 0.80f;
                Rect col = new Rect(panel.x + panel.width * inX, panel.y + panel.height * inY,
                    panel.width * inAncho, panel.height * inAlto);

                // The close button sits at the top-right of the content area. When clicked, it
                // returns before anything else is drawn.
                Rect cerrar = new Rect(col.xMax - 30f * s, col.y, 30f * s, 30f * s);
                if (BotonesJuego.Dibujar(cerrar, "✕", false, Piedra))
                {
                    Cerrar();
                    return;
                }

                Cabecera(col, s, player);

                // 104 units above the list are kept for the header and search box, and 30 below it
                // for the help line. The right panel starts 44 units higher, beside the search
                // box, and a 1-unit divider sits 13 units right of the list.
                float topeLista = col.y + 104f * s;
                float altoLista = col.height - 104f * s - 30f * s;
                Rect izquierda = new Rect(col.x, topeLista, col.width * 0.54f, altoLista);
                Rect derecha = new Rect(izquierda.xMax + 28f * s, topeLista - 44f * s,
                    col.xMax - izquierda.xMax - 28f * s, altoLista + 44f * s);
                Relleno(new Rect(izquierda.xMax + 13f * s, topeLista - 44f * s, 1f * s, altoLista + 44f * s),
                    new Color(0.62f, 0.67f, 0.66f, 0.35f));

                Buscador(new Rect(izquierda.x, topeLista - 40f * s, izquierda.width, 32f * s), s);
                Lista(izquierda, s, player, ev);

                // The selection is checked against the bounds and for null before the detail panel
                // is drawn.
                if (_sel >= 0 && _sel < _destinos.Count && _destinos[_sel] != null)
                {
                    DestinoCirculo destino = _destinos[_sel];
                    int tarifa = Tarifa(_sel);
                    if (FichaDestino.Dibujar(derecha, s, destino, tarifa, _modo == ModoApertura.Pergamino,
                            Motivo(destino, tarifa, player.transform.position), player.transform.position, player, out bool verMapa))
                    {
                        // Returning right after travel or the map avoids drawing the rest of the
                        // frame with the window already closed.
                        EjecutarViaje(destino, tarifa, player);
                        return;
                    }
                    else if (verMapa)
                    {
                        // Se cierra antes de mostrar el mapa.
                        Vector3 sitio = destino.Posicion;
                        Cerrar();
                        MapaMundo.Mostrar(sitio);
                        return;
                    }
                }
                else
                {
                    // This hint tells apart a list with no destinations from one where nothing is
                    // selected.
                    MTGui.LabelWrap(derecha,
                        I18n.Tr.Get(_destinos.Count == 0 ? "tele_circulo_no_destinations" : "tele_ficha_elige"),
                        15, MTGui.Gris, TextAnchor.MiddleCenter);
                }
                MTGui.Label(new Rect(col.x, col.yMax - 24f * s, col.width, 22f * s),
                    I18n.Tr.Get("tele_circulo_ui_close_help"), 13, MTGui.Gris, TextAnchor.MiddleCenter);
            }
            finally
            {
                GUI.depth = profundidad;
                GUI.color = colorPrevio;
            }
        }

        private static void Cabecera(Rect c, float s, Player p)
        {
            MTGui.Label(new Rect(c.x, c.y, c.width - 40f * s, 32f * s), I18n.Tr.Get("tele_circulo_ui_title"),
                24, MTGui.Oro, TextAnchor.MiddleLeft, true);

            // In circle mode, the coin count taken at opening is shown at the right of the
            // subtitle row. In scroll mode it is left out and the subtitle takes the rune colour.
            bool scroll = _modo == ModoApertura.Pergamino;
            MTGui.Label(new Rect(c.x, c.y + 34f * s, c.width * 0.7f, 22f * s),
                I18n.Tr.Get(scroll ? "tele_circulo_ui_sub_scroll" : "tele_circulo_ui_sub_circle"),
                14, scroll ? Runa : MTGui.Gris);

            if (!scroll)
            {
                Sprite moneda = Monedas.Icono;
                float lado = 24f * s;
                // The count narrows by the coin slot only when a coin sprite exists. Otherwise the
                // number ends flush right.
                MTGui.Label(new Rect(c.x + c.width * 0.7f, c.y + 34f * s, c.width * 0.3f - (moneda != null ? lado + 6f * s : 0f), 24f * s),
                    _oro.ToString(), 16, MTGui.Oro, TextAnchor.MiddleRight, true);
                if (moneda != null)
                {
                    UiPergamino.Moneda(new Rect(c.xMax - lado * 0.85f, c.y + 34f * s + lado * 0.15f, lado * 0.7f, lado * 0.7f));
                }
            }
        }

        private static void Buscador(Rect r, float s)
        {
            // SetNextControlName must come directly before TextField so the name attaches to that
            // field.
            GUI.SetNextControlName(CampoBuscar);
            // The style is built once from the current skin, which is only usable during OnGUI.
            // Its font and size are refreshed every frame to follow the scale.
            if (_buscarStyle == null)
            {
                _buscarStyle = new GUIStyle(GUI.skin.textField)
                {
                    alignment = TextAnchor.MiddleLeft,
                    padding = new RectOffset(8, 8, 3, 3)
                };
            }
            _buscarStyle.font = MTGui.Style(16, MTGui.Texto, TextAnchor.MiddleLeft).font;
            _buscarStyle.fontSize = Mathf.RoundToInt(16f * s);

            string antes = _filtro;
            // Input is capped at 32 characters, and Filtrar runs only when the text changed.
            _filtro = GUI.TextField(r, _filtro, 32, _buscarStyle);
            if (_filtro != antes)
            {
                Filtrar();
            }

            // The placeholder is drawn over the field only while the field is empty and unfocused.
            if (_filtro.Length == 0 && GUI.GetNameOfFocusedControl() != CampoBuscar)
            {
                MTGui.Label(new Rect(r.x + 8f * s, r.y, r.width - 16f * s, r.height),
                    I18n.Tr.Get("tele_ficha_buscar"), 14, MTGui.Gris, TextAnchor.MiddleLeft);
            }
        }

        /// <summary>
        /// Rebuilds _visibles from the trimmed, lower-cased filter and matches it as a substring of
        /// the name or the biome name. Null entries are always dropped. The selection is kept while
        /// it stays visible; otherwise it moves to the first visible entry, or to -1.
        /// </summary>
        private static void Filtrar()
        {
            _visibles.Clear();
            string f = _filtro.Trim().ToLowerInvariant();
            for (int i = 0; i < _destinos.Count; i++)
            {
                DestinoCirculo d = _destinos[i];
                if (d == null)
                {
                    continue;
                }
                if (f.Length > 0 && (d.Nombre ?? "").ToLowerInvariant().IndexOf(f) < 0
                    && RedCirculos.ObtenerNombreBioma(d.Bioma).ToLowerInvariant().IndexOf(f) < 0)
                {
                    continue;
                }
                _visibles.Add(i);
            }
            if (_visibles.IndexOf(_sel) < 0)
            {
                _sel = _visibles.Count > 0 ? _visibles[0] : -1;
            }
        }

        /// <summary>
        /// Draws only the rows inside the scroll viewport, and handles clicks on them.
        /// </summary>
        private static void Lista(Rect zona, float s, Player p, Event ev)
        {
            if (_visibles.Count == 0)
            {
                EstadoListaVacia.Dibujar(zona,
                    I18n.Tr.Get(_destinos.Count == 0 ? "tele_circulo_no_destinations" : "tele_ficha_sin_resultados"),
                    s / 1.5f, null, IconosListaVacia.Destinos);
                return;
            }

            float altoFila = 82f * s;
            // The content is at least as tall as the view and 18 units narrower. Each row steps 82
            // units down. Example: 10 visible rows at s = 1 make the content 820 tall.
            Rect contenido = new Rect(0f, 0f, zona.width - 18f * s, Mathf.Max(zona.height, _visibles.Count * altoFila));
            _scrollPos = GUI.BeginScrollView(zona, _scrollPos, contenido);
            for (int posicion = 0; posicion < _visibles.Count; posicion++)
            {
                int i = _visibles[posicion];
                Rect fila = new Rect(0f, posicion * altoFila, contenido.width, AltoFila * s);
                // Rows lying completely above or below the viewport are skipped. Row coordinates
                // are in content space, so they are compared with the scroll offset.
                if (fila.yMax < _scrollPos.y || fila.y > _scrollPos.y + zona.height)
                {
                    continue;
                }
                FilaDestino(fila, posicion, _destinos[i], Tarifa(i), p.transform.position, s, i == _sel);
                if (ev.type == EventType.MouseDown && fila.Contains(ev.mousePosition))
                {
                    _sel = i;
                    // A double click on a travelable row travels at once, and a single click only
                    // selects. The scroll view must be ended before EjecutarViaje and the early
                    // return, otherwise the Begin and End calls would not pair up.
                    if (ev.clickCount == 2 && Motivo(_destinos[i], Tarifa(i), p.transform.position) == null)
                    {
                        ev.Use();
                        GUI.EndScrollView();
                        EjecutarViaje(_destinos[i], Tarifa(i), p);
                        return;
                    }
                    ev.Use();
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Any out-of-range index, including -1, counts as free.
        /// </summary>
        private static int Tarifa(int i) => i >= 0 && i < _tarifas.Count ? _tarifas[i] : 0;

        /// <summary>
        /// Returns the text that blocks travel, or null when travel is allowed; d must not be null.
        /// A destination closer than 7 units horizontally counts as the current location whatever
        /// the fee. Otherwise a fee above the coins counted at opening gives the shortfall.
        /// Example: a fee of 50 with 30 coins reports 20.
        /// </summary>
        private static string Motivo(DestinoCirculo d, int tarifa, Vector3 posActual)
        {
            Vector3 delta = d.Posicion - posActual;
            delta.y = 0f;
            if (delta.magnitude < 7f)
            {
                return I18n.Tr.Get("tele_circulo_ui_current");
            }
            if (tarifa > _oro)
            {
                return I18n.Tr.Get("tele_tarifa_falta", tarifa - _oro);
            }

            return null;
        }

        private static void FilaDestino(Rect f, int posicion, DestinoCirculo d, int tarifa, Vector3 posActual, float s, bool elegida)
        {
            // Drawing order matters: the stone frame, then the tint, then the selected border and
            // left bar, then the icon and text. Blocked rows get a half-transparent icon and a
            // grey name.
            string bloqueo = Motivo(d, tarifa, posActual);
            bool encima = f.Contains(Event.current.mousePosition);
            MarcosJuego.NuevePiezas(f, _losa, 0.035f, 0.10f, 5f * s);
            Relleno(f, elegida ? FilaElegida : encima ? FilaEncima : FilaFondo);
            if (elegida)
            {
                Borde(f, Runa, 1.5f * s);
                Relleno(new Rect(f.x, f.y, 4f * s, f.height), Runa);
            }

            float icono = 38f * s;
            Rect rIcono = new Rect(f.x + 10f * s, f.center.y - icono / 2f, icono, icono);
            MTGui.Icon(rIcono, Iconos.Get("mapa_circulo") ?? Iconos.Get("portal_gremio"), bloqueo != null ? 0.5f : 1f);

            // Only the first nine visible rows get a number chip, matching keys 1 to 9 in
            // AtajoNumero.
            if (posicion < 9)
            {
                Rect chip = new Rect(rIcono.xMax - 15f * s, rIcono.yMax - 15f * s, 17f * s, 17f * s);
                Relleno(chip, new Color(0f, 0f, 0f, 0.75f));
                MTGui.Label(chip, (posicion + 1).ToString(), 11, Runa, TextAnchor.MiddleCenter, true);
            }

            float x = rIcono.xMax + 10f * s;
            float derechaW = 90f * s;
            float anchoNombre = f.xMax - derechaW - 10f * s - x;
            MTGui.LabelWrap(new Rect(x, f.y + 10f * s, anchoNombre, 36f * s),
                d.Nombre, 16, bloqueo != null ? MTGui.Gris : MTGui.Texto, TextAnchor.MiddleLeft, true);
            Vector2 entre = new Vector2(d.Posicion.x - posActual.x, d.Posicion.z - posActual.z);
            float dist = entre.magnitude;
            // Same horizontal distance format as the detail panel: 1000 and above is shown in km
            // with one decimal.
            string metros = dist >= 1000f ? string.Format("{0:F1} km", dist / 1000f) : string.Format("{0:0} m", dist);
            MTGui.Label(new Rect(x, f.y + 48f * s, anchoNombre, 20f * s),
                RedCirculos.ObtenerNombreBioma(d.Bioma) + "  •  " + metros, 14, RedCirculos.ColorBioma(d.Bioma));

            Rect rCoste = new Rect(f.xMax - derechaW - 8f * s, f.y, derechaW, f.height);
            Sprite moneda = Monedas.Icono;
            // Scroll mode always has zero fees, so it lands here too. The free text is blanked on
            // a row blocked for a reason other than price, such as the current location.
            if (_modo == ModoApertura.Pergamino || tarifa <= 0)
            {
                MTGui.Label(rCoste, bloqueo != null && tarifa <= _oro ? "" : I18n.Tr.Get("tele_gratis"),
                    13, _modo == ModoApertura.Pergamino ? Runa : Verde, TextAnchor.MiddleRight, true);
            }
            else
            {
                float lado = 22f * s;
                // The fee shows in orange when it exceeds the coins counted at opening, and in
                // gold otherwise.
                MTGui.Label(new Rect(rCoste.x, rCoste.y, rCoste.width - lado - 4f * s, rCoste.height),
                    tarifa.ToString(), 15, tarifa > _oro ? MTGui.Naranja : MTGui.Oro, TextAnchor.MiddleRight, true);
                if (moneda != null)
                {
                    UiPergamino.Moneda(new Rect(rCoste.xMax - lado * 0.85f, rCoste.y + (rCoste.height - lado * 0.7f) * 0.5f, lado * 0.7f, lado * 0.7f));
                }
            }
        }

        /// <summary>
        /// Maps the keys to positions in _visibles, so shortcuts follow the filtered order. It
        /// returns false without using the key when the position is out of range or the destination
        /// is blocked. It returns true only after travel starts.
        /// </summary>
        private static bool AtajoNumero(Event ev, Player p)
        {
            if (ev.type != EventType.KeyDown || ev.keyCode < KeyCode.Alpha1 || ev.keyCode > KeyCode.Alpha9)
            {
                return false;
            }
            // Example: Alpha3 gives position 2, the third visible row.
            int posicion = ev.keyCode - KeyCode.Alpha1;
            if (posicion >= _visibles.Count)
            {
                return false;
            }
            int i = _visibles[posicion];
            if (_destinos[i] == null || Motivo(_destinos[i], Tarifa(i), p.transform.position) != null)
            {
                return false;
            }
            ev.Use();
            EjecutarViaje(_destinos[i], Tarifa(i), p);
            return true;
        }

        /// <summary>
        /// Tints the white texture with c, then restores GUI.color so the caller's colour is
        /// unaffected.
        /// </summary>
        private static void Relleno(Rect r, Color c)
        {
            Color previo = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = previo;
        }

        /// <summary>
        /// Draws four strips of width grosor inside r, so the border does not enlarge the rect.
        /// </summary>
        private static void Borde(Rect r, Color c, float grosor)
        {
            Relleno(new Rect(r.x, r.y, r.width, grosor), c);
            Relleno(new Rect(r.x, r.yMax - grosor, r.width, grosor), c);
            Relleno(new Rect(r.x, r.y, grosor, r.height), c);
            Relleno(new Rect(r.xMax - grosor, r.y, grosor, r.height), c);
        }

        private static void EjecutarViaje(DestinoCirculo destino, int tarifa, Player p)
        {
            if (destino == null || p == null)
            {
                return;
            }

            // The fee is charged first. If the toll service is missing or refuses, the shortfall
            // is recounted from the live inventory and shown, and the window stays open.
            if (tarifa > 0)
            {
                Viaje.IPeajeCirculos peaje = Viaje.Circulos.Peaje;
                if (peaje == null || !peaje.Cobrar(p, tarifa, destino.Posicion))
                {
                    p.Message(MessageHud.MessageType.Center, I18n.Tr.Get("tele_tarifa_falta", tarifa - Monedas.Contar(p.GetInventory())));
                    return;
                }
            }

            // Fees are zero in scroll mode, so nothing was charged above. The scroll passed to
            // Abrir is removed if its inventory still holds it; otherwise the first item
            // PergaminoTeletransporte.Es accepts is removed. If no scroll is found, the window
            // closes without travel.
            if (_modo == ModoApertura.Pergamino)
            {
                Inventory inv = _scrollInv ?? p.GetInventory();
                ItemDrop.ItemData item = _scrollItem;
                if (item != null && inv != null && inv.ContainsItem(item))
                {
                    inv.RemoveOneItem(item);
                }
                else
                {
                    ItemDrop.ItemData encontrado = inv?.GetAllItems().Find(PergaminoTeletransporte.Es);
                    if (encontrado != null)
                    {
                        inv.RemoveOneItem(encontrado);
                    }
                    else
                    {
                        p.Message(MessageHud.MessageType.Center, I18n.Tr.Get("tele_pergamino_no_item"));
                        Cerrar();
                        return;
                    }
                }
            }

            // The window closes before the player is moved, so its focus and state are released
            // first.
            Cerrar();
            // ViajeGrupo.Viajar lleva también a los compañeros que siguen al jugador.
            ViajeGrupo.Viajar(p, destino.GetSpawnPoint(), destino.Rotacion);
        }
    }
}
