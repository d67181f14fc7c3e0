/*
 * Runs an on-screen panel whose state lives entirely in static fields, so every instance of the
 * component shares it. Update watches the toggle key and the game's other screens to open or close
 * the panel. OnGUI draws either the full panel or, while the free camera is active, only a help
 * strip. Abrir is the single path for opening and closing: it takes and releases cursor focus
 * through MediadorFocoUI, leaves the camera on close and reloads the blueprint list on open. Every
 * control that changes a setting calls AplicarVista, which pushes radius, height band, selection
 * and placement mode into the live VistaPlano preview. The save tab captures pieces around the
 * player and writes them with Planos, while the place tab lists, renames, deletes and places saved
 * blueprints.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.UI;
using UnityEngine;

namespace PRIRONOR.Core.Planos
{
    /// <summary>
    /// Editor y colocación de planos (blueprints). Guarda la zona que rodea al personaje
    /// (seleccionable por radio, con previsualización) y coloca los planos guardados
    /// junto al jugador. La colocación sólo se permite con trucos activos.
    /// </summary>
    public class VentanaPlanos : MonoBehaviour
    {
        /// <summary>
        /// Shared open flag read by Update and OnGUI; change it only through Abrir so that focus,
        /// camera and preview stay in step with it.
        /// </summary>
        public static bool Abierta;

        /// <summary>
        /// Tab index: 0 is the save tab and 1 the place tab; AplicarVista turns on placement
        /// preview only on tab 1 with a selection.
        /// </summary>
        private static int _pestana;
        private static string _nombre = "cabana";
        /// <summary>
        /// Capture radius and the height band below and above the player; the sliders in
        /// PestanaGuardar keep them whole numbers in 2–60, 0–20 and 1–40.
        /// </summary>
        private static float _radio = 12f;
        private static float _abajo = 4f;
        private static float _arriba = 12f;
        /// <summary>
        /// When _escudo is true, Colocar passes owner id 0 and the flag itself; when false it
        /// passes the local player's id. _inteligente goes to both the preview and Colocar.
        /// </summary>
        private static bool _area = true;
        private static bool _escudo = true;
        private static bool _inteligente = true;

        /// <summary>
        /// Names from Planos.Disponibles; RefrescarLista keeps _elegido either null or one of these
        /// names.
        /// </summary>
        private static readonly List<string> Lista = new List<string>();
        private static string _elegido;
        private static string _nuevoNombre = "";
        /// <summary>
        /// Pieces of the selected blueprint, loaded once in Elegir together with _piezasElegido and
        /// _radioElegido, so the GUI does not reload the file every frame.
        /// </summary>
        private static List<PiezaPlano> _planoElegido;
        /// <summary>
        /// Unscaled-time deadline for the second delete click; the button is armed while
        /// Time.unscaledTime is below it, and 0 means not armed.
        /// </summary>
        private static float _confirmarBorrar;
        /// <summary>
        /// Last status message shown above the bottom toggle; an empty string means nothing is
        /// drawn.
        /// </summary>
        private static string _estado = "";
        private static bool _estadoBien;
        private static int _piezasElegido;
        private static float _radioElegido;
        private static Vector2 _scroll;

        /// <summary>
        /// Styles built by Estilos for the current screen scale, except _ayudaCamara, which
        /// AyudaCamara builds.
        /// </summary>
        private static GUIStyle _titulo, _texto, _grande, _boton, _botonGrande, _pequeno, _ayudaCamara;
        /// <summary>
        /// Reflected handle to the static m_cheat field of Terminal; Trucos reads it with a null
        /// target.
        /// </summary>
        private static readonly System.Reflection.FieldInfo CampoTrucos =
            AccessTools.Field(typeof(Terminal), "m_cheat");

        /// <summary>
        /// The early return makes repeated calls with the same value do nothing, so the several
        /// close paths (Escape, the ✕ button, the focus callback, OnDisable, Update) run the
        /// teardown once. The focus request passes Abrir(false) so the mediator can close the
        /// panel.
        /// </summary>
        public static void Abrir(bool abrir)
        {
            if (Abierta == abrir) return;
            Abierta = abrir;
            if (!abrir)
            {
                // Salir de la cámara antes de liberar el foco del cursor
                CamaraPlanos.Salir();
            }
            if (abrir)
                MediadorFocoUI.SolicitarFoco("VentanaPlanos", true, () => Abrir(false));
            else
                MediadorFocoUI.LiberarFoco("VentanaPlanos");
            // Preview flag that mirrors the open state.
            VistaPlano.SinAvisos = abrir;
            // On open, the list is refreshed before AplicarVista so the preview receives the
            // current blueprint; on close, clicks are blocked for 0.35 s instead.
            if (abrir)
            {
                RefrescarLista();
                AplicarVista();
            }
            else BloqueoClic.Bloquear(0.35f);
        }

        /// <summary>
        /// Returns false when the field is missing or reading it throws, which keeps the place
        /// button disabled.
        /// </summary>
        private static bool Trucos()
        {
            try { return CampoTrucos != null && (bool)CampoTrucos.GetValue(null); }
            catch { return false; }
        }

        /// <summary>
        /// Drops a selection whose name is no longer on disk, for example after a delete or rename,
        /// then selects the first entry if nothing is selected. With an empty list, _elegido stays
        /// null.
        /// </summary>
        private static void RefrescarLista()
        {
            Lista.Clear();
            Lista.AddRange(Planos.Disponibles());
            if (_elegido != null && !Lista.Contains(_elegido))
            {
                _elegido = null;
                _planoElegido = null;
            }
            if (_elegido == null && Lista.Count > 0)
                Elegir(Lista[0]);
        }

        /// <summary>
        /// A failed load (null) yields 0 pieces and radius 0. The rename text and delete
        /// confirmation are reset so they never carry over to another blueprint.
        /// </summary>
        private static void Elegir(string n)
        {
            _elegido = n;
            _planoElegido = Planos.Cargar(n);
            _nuevoNombre = n;
            _confirmarBorrar = 0f;
            _piezasElegido = _planoElegido != null ? _planoElegido.Count : 0;
            _radioElegido = _planoElegido != null ? PlanoRules.Radio(_planoElegido) : 0f;
            AplicarVista();
        }

        /// <summary>
        /// With the area switched off the preview is hidden and nothing else is set. Otherwise the
        /// preview is shown at _radio and configured; RadioColocar is at least 2, so a radius of
        /// 0.5, or 0 with no plan loaded, becomes 2.
        /// </summary>
        private static void AplicarVista()
        {
            if (!_area) { VistaPlano.Ocultar(); return; }
            VistaPlano.Mostrar(_radio);
            var v = VistaPlano.Activa;
            v.Abajo = _abajo;
            v.Arriba = _arriba;
            v.Colocar = _pestana == 1 && _elegido != null;
            v.RadioColocar = Mathf.Max(2f, _radioElegido);
            v.Plano = _planoElegido;
            v.Inteligente = _inteligente;
        }

        /// <summary>
        /// While open, the panel closes when the player is missing or dead, another game screen
        /// opens, or the toggle key is pressed; Tab switches the free camera. While closed, the
        /// toggle opens the panel only when no other screen, chat or text input has focus.
        /// </summary>
        private void Update()
        {
            Player jugador = Player.m_localPlayer;
            bool toggle = MTKeys.Planos != null && MTKeys.Planos.Value != KeyCode.None && MTKeys.Down(MTKeys.Planos);
            if (Abierta)
            {
                if (jugador == null || jugador.IsDead() || InventoryGui.IsVisible() || Minimap.IsOpen()
                    || Console.IsVisible() || Menu.IsVisible())
                { Abrir(false); return; }
                if (toggle) { Abrir(false); return; }
                if (Input.GetKeyDown(KeyCode.Tab)) Camara(!CamaraPlanos.Activa);
                var viva = VistaPlano.Activa;
                // While the panel is open, the preview radius is forced back to _radio every
                // frame.
                if (viva != null && !Mathf.Approximately(viva.Radio, _radio)) viva.Radio = _radio;
                return;
            }
            if (!toggle || jugador == null || jugador.IsDead() || Console.IsVisible() || Menu.IsVisible()
                || InventoryGui.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || TextInput.IsVisible())
                return;
            // Adopts the preview's radius before opening, so the slider starts where the preview
            // already is.
            if (VistaPlano.Activa != null) _radio = VistaPlano.Activa.Radio;
            Abrir(true);
        }

        private void OnDisable()
        {
            // Si el mod se apaga con la ventana abierta, se cierra para liberar el foco
            if (Abierta) Abrir(false);
        }

        /// <summary>
        /// Entering the free camera gives the cursor focus back; leaving it requests focus again
        /// with the same close callback used by Abrir.
        /// </summary>
        private static void Camara(bool libre)
        {
            if (libre)
            {
                CamaraPlanos.Entrar();
                MediadorFocoUI.LiberarFoco("VentanaPlanos");
            }
            else
            {
                CamaraPlanos.Salir();
                // Al volver de la cámara libre se recupera el foco del cursor
                MediadorFocoUI.SolicitarFoco("VentanaPlanos", true, () => Abrir(false));
            }
        }

        /// <summary>
        /// px scales a base size and rounds it. The cache check uses the title size: at e = 1 it is
        /// 22, and at 1440 px height (e ≈ 1.333) it is 29, so styles are rebuilt only when the
        /// scale changes that value.
        /// </summary>
        private static void Estilos(float e)
        {
            // Si los estilos ya están a esta escala no hay que regenerarlos
            int px(float f) => Mathf.RoundToInt(f * e);
            if (_titulo != null && _titulo.fontSize == px(22)) return;
            Color claro = new Color(1f, 0.93f, 0.78f);
            _titulo = new GUIStyle(GUI.skin.label) { fontSize = px(22), fontStyle = FontStyle.Bold };
            _titulo.normal.textColor = new Color(1f, 0.8f, 0.4f);
            _texto = new GUIStyle(GUI.skin.label) { fontSize = px(15), wordWrap = true };
            _texto.normal.textColor = claro;
            _pequeno = new GUIStyle(_texto) { fontSize = px(13) };
            _pequeno.normal.textColor = new Color(0.8f, 0.75f, 0.65f);
            _grande = new GUIStyle(_texto) { fontSize = px(26), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _boton = new GUIStyle(GUI.skin.button) { fontSize = px(15) };
            _botonGrande = new GUIStyle(GUI.skin.button) { fontSize = px(18), fontStyle = FontStyle.Bold };
        }

        /// <summary>
        /// Escape is consumed and reported to VentanasEsc before closing. The scale e is
        /// Screen.height/1080 clamped to 0.7–2, so 720 px gives 0.667, raised to 0.7, and 2160 px
        /// gives 2.
        /// </summary>
        private void OnGUI()
        {
            if (!Abierta) return;
            Event ev = Event.current;
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
            {
                ev.Use(); VentanasEsc.EscUsado(); Abrir(false); return;
            }
            float e = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2f);
            Estilos(e);
            if (CamaraPlanos.Activa) { AyudaCamara(e); return; }
            float w = 400f * e, h = 780f * e, pad = 16f * e, fila = 32f * e;
            // Anchored to the right edge with a 24·e margin and centred vertically; at e = 1 the
            // panel is 400 × 780.
            Rect r = new Rect(Screen.width - w - 24f * e, (Screen.height - h) * 0.5f, w, h);
            // Depth and colour are restored in finally, so the early return after the ✕ button
            // does not leave them changed.
            int prevDepth = GUI.depth; Color prevColor = GUI.color;
            try
            {
                GUI.depth = -50;
                GUI.color = new Color(0.12f, 0.08f, 0.05f, 0.92f);
                GUI.DrawTexture(r, Texture2D.whiteTexture);
                GUI.color = new Color(1f, 0.8f, 0.4f, 0.8f);
                GUI.DrawTexture(new Rect(r.x, r.y, r.width, 3f * e), Texture2D.whiteTexture);
                GUI.color = Color.white;
                float x = r.x + pad, y = r.y + pad, cw = w - 2f * pad;
                GUI.Label(new Rect(x, y, cw - fila, fila), Tr.Get("core_plano_ui_titulo"), _titulo);
                if (GUI.Button(new Rect(r.xMax - pad - fila, y, fila, fila), "✕", _boton)) { Abrir(false); return; }
                y += fila + 8f * e;
                if (GUI.Button(new Rect(x, y, cw, fila), Tr.Get("core_plano_ui_camara"), _boton)) Camara(true);
                y += fila + 8f * e;
                float mitad = (cw - 6f * e) / 2f;
                string[] cabeceras = { Tr.Get("core_plano_ui_guardar"), Tr.Get("core_plano_ui_colocar") };
                // Clicking the tab that is already active does nothing. Switching clears the
                // status message, and switching to the place tab reloads the list.
                for (int p = 0; p < 2; p++)
                {
                    Rect t = new Rect(x + p * (mitad + 6f * e), y, mitad, fila);
                    GUI.color = _pestana == p ? new Color(1f, 0.85f, 0.5f) : new Color(0.7f, 0.65f, 0.6f);
                    if (GUI.Button(t, cabeceras[p], _boton) && _pestana != p)
                    {
                        _pestana = p; _estado = "";
                        if (p == 1) RefrescarLista();
                        AplicarVista();
                    }
                    GUI.color = Color.white;
                }
                y += fila + 14f * e;
                // Vertical position of the status line: three rows plus 10·e above the bottom
                // padding. PestanaColocar fits its list above it.
                float abajo = r.yMax - pad - 3f * fila - 10f * e;
                if (_pestana == 0) PestanaGuardar(x, ref y, cw, fila, e);
                else PestanaColocar(x, ref y, cw, fila, e, abajo);
                if (_estado.Length > 0)
                {
                    // _texto is shared by other labels, so its colour is tinted only for this
                    // label and then reset to the default light colour.
                    _texto.normal.textColor = _estadoBien ? new Color(0.55f, 1f, 0.55f) : new Color(1f, 0.5f, 0.45f);
                    GUI.Label(new Rect(x, abajo, cw, fila * 1.4f), (_estadoBien ? "✔ " : "✖ ") + _estado, _texto);
                    _texto.normal.textColor = new Color(1f, 0.93f, 0.78f);
                }
                bool area = GUI.Toggle(new Rect(x, r.yMax - pad - fila * 1.6f, cw, fila * 0.8f), _area, " " + Tr.Get("core_plano_ui_area"), _boton);
                if (area != _area) { _area = area; AplicarVista(); }
                GUI.Label(new Rect(x, r.yMax - pad - fila * 0.75f, cw, fila), Tr.Get("core_plano_ui_ayuda", MTKeys.Planos.Value), _pequeno);
            }
            finally { GUI.depth = prevDepth; GUI.color = prevColor; }
        }

        /// <summary>
        /// Advances y through ref so OnGUI knows where the tab ended. Slider values are rounded to
        /// whole units, and any change is pushed to the preview at once.
        /// </summary>
        private static void PestanaGuardar(float x, ref float y, float cw, float fila, float e)
        {
            GUI.Label(new Rect(x, y, cw, fila), Tr.Get("core_plano_ui_nombre"), _texto); y += fila * 0.8f;
            _nombre = GUI.TextField(new Rect(x, y, cw, fila), _nombre ?? "", 40, _boton);
            y += fila + 10f * e;
            GUI.Label(new Rect(x, y, cw, fila), Tr.Get("core_plano_ui_radio", _radio), _texto); y += fila * 0.8f;
            float nr = Mathf.Round(GUI.HorizontalSlider(new Rect(x, y + 6f * e, cw, fila), _radio, 2f, 60f));
            if (!Mathf.Approximately(nr, _radio)) { _radio = nr; AplicarVista(); }
            y += fila * 0.9f;
            float medio = (cw - 8f * e) / 2f;
            GUI.Label(new Rect(x, y, medio, fila), Tr.Get("core_plano_ui_abajo", _abajo), _texto);
            GUI.Label(new Rect(x + medio + 8f * e, y, medio, fila), Tr.Get("core_plano_ui_arriba", _arriba), _texto);
            y += fila * 0.8f;
            float na = Mathf.Round(GUI.HorizontalSlider(new Rect(x, y + 6f * e, medio, fila), _abajo, 0f, 20f));
            float nb = Mathf.Round(GUI.HorizontalSlider(new Rect(x + medio + 8f * e, y + 6f * e, medio, fila), _arriba, 1f, 40f));
            if (!Mathf.Approximately(na, _abajo) || !Mathf.Approximately(nb, _arriba)) { _abajo = na; _arriba = nb; AplicarVista(); }
            y += fila;
            GUI.Label(new Rect(x, y, cw, fila), Tr.Get("core_plano_ui_caja"), _pequeno); y += fila * 0.9f;
            // -1 means there is no preview (area switched off) and shows a dash; 0 pieces is shown
            // in red.
            int cuenta = VistaPlano.Activa != null ? VistaPlano.Activa.Cuenta : -1;
            _grande.normal.textColor = cuenta > 0 ? new Color(0.55f, 1f, 0.6f) : new Color(1f, 0.55f, 0.45f);
            GUI.Label(new Rect(x, y, cw, fila * 1.4f), cuenta < 0 ? "—" : Tr.Get("core_plano_ui_piezas", cuenta), _grande); y += fila * 1.4f;
            GUI.Label(new Rect(x, y, cw, fila * 2f), Tr.Get("core_plano_ui_consejo"), _pequeno); y += fila * 1.8f;
            // Warns when the sanitised name matches an existing .blueprint file in Planos.Carpeta;
            // an empty sanitised name skips the check.
            string archivo = PlanoRules.NombreArchivo(_nombre);
            if (archivo.Length > 0 && System.IO.File.Exists(System.IO.Path.Combine(Planos.Carpeta, archivo + ".blueprint")))
            {
                _pequeno.normal.textColor = new Color(1f, 0.8f, 0.4f);
                GUI.Label(new Rect(x, y, cw, fila), "⚠ " + Tr.Get("core_plano_ui_sobrescribe"), _pequeno);
                _pequeno.normal.textColor = new Color(0.8f, 0.75f, 0.65f);
            }
            y += fila;
            if (GUI.Button(new Rect(x, y, cw, fila * 1.4f), Tr.Get("core_plano_ui_guardar_btn"), _botonGrande)) Guardar();
            y += fila * 1.4f;
        }

        /// <summary>
        /// With no blueprints, an empty-state drawing fills the space down to the status line and
        /// nothing else is drawn.
        /// </summary>
        private static void PestanaColocar(float x, ref float y, float cw, float fila, float e, float abajo)
        {
            if (Lista.Count == 0)
            {
                EstadoListaVacia.Dibujar(
                    new Rect(x, y, cw, Mathf.Max(0f, abajo - y)),
                    Tr.Get("core_plano_ui_ninguno"), e / 1.5f, null, IconosListaVacia.Planos);
                return;
            }
            // The list gets whatever height remains after 8.6 rows are reserved for the controls
            // below it.
            float alto = abajo - y - fila * 8.6f;
            Rect vista = new Rect(x, y, cw, alto);
            // Content is 20·e narrower than the view, and its height grows by one row plus a 4·e
            // gap per entry.
            Rect contenido = new Rect(0f, 0f, cw - 20f * e, Lista.Count * (fila + 4f * e));
            _scroll = GUI.BeginScrollView(vista, _scroll, contenido);
            for (int i = 0; i < Lista.Count; i++)
            {
                bool sel = Lista[i] == _elegido;
                GUI.color = sel ? new Color(1f, 0.85f, 0.5f) : new Color(0.8f, 0.75f, 0.7f);
                // Clicking the entry that is already selected does not reload it.
                if (GUI.Button(new Rect(0f, i * (fila + 4f * e), contenido.width, fila), (sel ? "▶ " : "") + Lista[i], _boton) && !sel)
                    Elegir(Lista[i]);
            }
            GUI.color = Color.white;
            GUI.EndScrollView();
            y += alto + 6f * e;
            // Rename, delete and placement controls appear only with a selection.
            if (_elegido == null) return;
            // Each of the two buttons takes 24% of the width; the text field gets the rest minus
            // the gaps.
            float tercio = cw * 0.24f;
            _nuevoNombre = GUI.TextField(new Rect(x, y, cw - 2f * tercio - 8f * e, fila * 0.9f), _nuevoNombre ?? "", 40, _boton);
            if (GUI.Button(new Rect(x + cw - 2f * tercio - 4f * e, y, tercio, fila * 0.9f), Tr.Get("core_plano_ui_renombrar"), _boton)) Renombrar();
            // Delete takes two clicks: the first arms it for 3 s in Borrar, and a second click
            // inside that window deletes the file.
            bool confirmar = Time.unscaledTime < _confirmarBorrar;
            GUI.color = confirmar ? new Color(1f, 0.45f, 0.4f) : Color.white;
            if (GUI.Button(new Rect(x + cw - tercio, y, tercio, fila * 0.9f), Tr.Get(confirmar ? "core_plano_ui_borrar_seguro" : "core_plano_ui_borrar"), _boton)) Borrar(confirmar);
            GUI.color = Color.white;
            y += fila * 1.1f;
            GUI.Label(new Rect(x, y, cw, fila), Tr.Get("core_plano_ui_info", _piezasElegido, _radioElegido), _texto); y += fila * 0.8f;
            GUI.Label(new Rect(x, y, cw, fila * 1.6f), Tr.Get("core_plano_ui_fantasma"), _pequeno); y += fila * 1.4f;
            // Ajustes de giro y altura antes de colocar el plano
            var viva = VistaPlano.Activa;
            // Rotation and height are read from the live preview; with no preview they show 0 and
            // the buttons do nothing.
            float giro = viva != null ? viva.GiroExtra : 0f;
            float tb = fila * 1.3f;
            if (GUI.Button(new Rect(x, y, tb, fila), "⟲", _boton) && viva != null) viva.GiroExtra = PlanoRules.Girar(giro, -1);
            GUI.Label(new Rect(x + tb, y, cw - 2f * tb, fila), Tr.Get("core_plano_ui_girar", giro), _texto);
            if (GUI.Button(new Rect(x + cw - tb, y, tb, fila), "⟳", _boton) && viva != null) viva.GiroExtra = PlanoRules.Girar(giro, 1);
            y += fila + 4f * e;
            float sube = viva != null ? viva.Subir : 0f;
            if (GUI.Button(new Rect(x, y, tb, fila), "▼", _boton) && viva != null) viva.CambiarSubir(-1);
            // The format prints 0.5 as "+0.50", -0.25 as "-0.25" and zero as "0".
            GUI.Label(new Rect(x + tb, y, cw - 2f * tb, fila), Tr.Get("core_plano_ui_altura", sube.ToString("+0.00;-0.00;0")), _texto);
            if (GUI.Button(new Rect(x + cw - tb, y, tb, fila), "▲", _boton) && viva != null) viva.CambiarSubir(1);
            y += fila + 4f * e;
            // Switching smart base also updates the preview; the shield switch only affects
            // Colocar, so it does not call AplicarVista.
            if (Casilla(new Rect(x, y, cw, fila * 0.9f), _inteligente, Tr.Get("core_plano_ui_base")))
            { _inteligente = !_inteligente; AplicarVista(); }
            y += fila;
            if (Casilla(new Rect(x, y, cw, fila * 0.9f), _escudo, Tr.Get("core_plano_ui_escudo"))) _escudo = !_escudo;
            y += fila * 1.1f;
            // La colocación sólo se permite con trucos activos
            bool truco = Trucos();
            // Without cheats the button is greyed and its label switches to the cheats message.
            GUI.enabled = truco;
            if (GUI.Button(new Rect(x, y, cw, fila * 1.4f), Tr.Get(truco ? "core_plano_ui_colocar_btn" : "core_plano_ui_trucos"), _botonGrande)) Colocar();
            GUI.enabled = true;
        }

        /// <summary>
        /// The name is checked before capture. Pieces are captured around the player's position and
        /// yaw, and an empty capture is rejected. A null path from Planos.Guardar is reported with
        /// the same no-name message. On success, the file is selected by its saved name without
        /// extension, which can differ from the typed name.
        /// </summary>
        private static void Guardar()
        {
            Player jugador = Player.m_localPlayer;
            if (jugador == null) return;
            if (PlanoRules.NombreArchivo(_nombre).Length == 0) { Aviso(Tr.Get("core_plano_ui_sin_nombre"), false); return; }
            var piezas = Planos.Capturar(jugador.transform.position, jugador.transform.eulerAngles.y, _radio, _abajo, _arriba);
            if (piezas.Count == 0) { Aviso(Tr.Get("core_plano_ui_vacio"), false); return; }
            string ruta = Planos.Guardar(_nombre, piezas, jugador.GetPlayerName());
            if (ruta == null) { Aviso(Tr.Get("core_plano_ui_sin_nombre"), false); return; }
            Aviso(Tr.Get("core_plano_ui_guardado", piezas.Count, System.IO.Path.GetFileName(ruta)), true);
            Elegir(System.IO.Path.GetFileNameWithoutExtension(ruta));
        }

        /// <summary>
        /// The destination comes from Planos.Destino using the plan's radius and the preview's
        /// extra rotation, and returns the yaw in ry. After a placement that puts down at least one
        /// piece, the area preview is switched off.
        /// </summary>
        private static void Colocar()
        {
            Player jugador = Player.m_localPlayer;
            var plano = _planoElegido;
            if (jugador == null || plano == null || plano.Count == 0) { Aviso(Tr.Get("core_plano_ui_ninguno"), false); return; }
            float ry;
            var vista = VistaPlano.Activa;
            Vector3 dest = Planos.Destino(jugador, PlanoRules.Radio(plano), out ry, vista != null ? vista.GiroExtra : 0f);
            int caen;
            long quien = _escudo ? 0L : jugador.GetPlayerID();
            int puestas = Planos.Colocar(plano, dest, ry, quien, _escudo, _inteligente, vista != null ? vista.Subir : 0f, out caen);
            Aviso(Tr.Get("core_plano_ui_puesto", puestas, caen), puestas > 0);
            if (puestas > 0) { _area = false; AplicarVista(); }
        }

        /// <summary>
        /// A null result from Planos.Renombrar means failure. RefrescarLista drops the old name
        /// before Elegir selects the new one.
        /// </summary>
        private static void Renombrar()
        {
            if (_elegido == null) return;
            string viejo = _elegido;
            string nuevo = Planos.Renombrar(_elegido, _nuevoNombre);
            if (nuevo == null) { Aviso(Tr.Get("core_plano_ui_no_renombrar"), false); return; }
            RefrescarLista();
            Elegir(nuevo);
            Aviso(Tr.Get("core_plano_ui_renombrado", viejo, nuevo), true);
        }

        /// <summary>
        /// An unconfirmed click only arms the 3 s window. A confirmed click clears the deadline
        /// even if deletion fails. On success the selection is cleared before refreshing, so the
        /// first remaining blueprint becomes selected.
        /// </summary>
        private static void Borrar(bool confirmado)
        {
            if (_elegido == null) return;
            if (!confirmado) { _confirmarBorrar = Time.unscaledTime + 3f; return; }
            _confirmarBorrar = 0f;
            string viejo = _elegido;
            if (!Planos.Borrar(viejo)) { Aviso(Tr.Get("core_plano_ui_no_borrar"), false); return; }
            _elegido = null; _planoElegido = null;
            RefrescarLista();
            AplicarVista();
            Aviso(Tr.Get("core_plano_ui_borrado", viejo), true);
        }

        /// <summary>
        /// Stores the status message and whether it is shown as success (green ✔) or failure (red
        /// ✖).
        /// </summary>
        private static void Aviso(string t, bool bien) { _estado = t; _estadoBien = bien; }

        /// <summary>
        /// Returns only whether the button was clicked; the caller flips its own flag. The previous
        /// GUI colour is restored.
        /// </summary>
        private static bool Casilla(Rect r, bool activa, string texto)
        {
            Color prev = GUI.color;
            GUI.color = activa ? new Color(0.6f, 1f, 0.6f) : new Color(0.75f, 0.7f, 0.65f);
            bool pulsado = GUI.Button(r, (activa ? "✔  " : "✖  ") + texto, _boton);
            GUI.color = prev;
            return pulsado;
        }

        /// <summary>
        /// Draws a centred strip 960·e wide near the top. _ayudaCamara is rebuilt when _texto's
        /// font size changes, that is, when the screen scale changes.
        /// </summary>
        private static void AyudaCamara(float e)
        {
            Rect r = new Rect((Screen.width - 960f * e) / 2f, 18f * e, 960f * e, 40f * e);
            Color prev = GUI.color;
            GUI.color = new Color(0.12f, 0.08f, 0.05f, 0.85f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
            if (_ayudaCamara == null || _ayudaCamara.fontSize != _texto.fontSize)
                _ayudaCamara = new GUIStyle(_texto) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
            GUI.Label(r, Tr.Get("core_plano_ui_camara_ayuda", MTKeys.Planos.Value), _ayudaCamara);
        }
    }
}
