/*
 * Builds a separate screen-space overlay canvas on the first Update and hangs its panels from a
 * bottom-centre dock, a top-left dock and the canvas root. Each frame it checks the game's UI
 * state to decide whether the canvas shows. Repaints are throttled by a countdown, which is reset
 * early when the Alt state or the core change counter moves. On a repaint it asks the core to fill
 * a shared state object and then paints from it, timing both steps. A three-way profile read from
 * config decides whether the game's own HUD is restored, partly hidden or fully hidden; the full
 * profile also moves the game's messages and unlock notices. Aplicar re-lays everything out only
 * when canvas size, scales, profile or the corner setting change.
 */
using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PRIRONOR.Hud
{
    /// <summary>
    /// HUD Muelle Nórdico: un canvas propio, con los elementos anclados a un muelle abajo en el centro.
    /// Visualiza; no decide nada del juego.
    /// </summary>
    internal sealed partial class VisualizadorHud : MonoBehaviour
    {
        /// <summary>
        /// Seconds of unscaled time between repaints; Update reloads the countdown with this after
        /// each paint, and a slow paint can raise it up to 1 s.
        /// </summary>
        private const float RefrescoCada = 0.10f;
        private const int Barras = 4;

        private const float Margen = 20f;
        private const float AnchoRecurso = 410f;
        private const float AltoRecurso = 58f;
        private const float PasoRecurso = 58f;
        private const float LadoComida = 48f;
        /// <summary>
        /// 58 * 2 = 116 units, the horizontal spacing between food slots when Aplicar lays them out
        /// three per row.
        /// </summary>
        private const float PasoComida = PasoRecurso * 2f;
        private const float LadoEstado = 46f;
        private const float PasoEstado = 60f;
        private const float Lado = 60f;
        private const float Hueco8 = 8f;
        private const float Separacion = 24f;
        private const float AlturaBarra = 125f;
        private const float AnchoHechizo = 420f;
        /// <summary>
        /// 125 * 1.12 = 140 units.
        /// </summary>
        private const float AltoHechizo = AlturaBarra * 1.12f;
        private const float PasoCasilla = 84f;
        private const float HuecoCasilla = 52f;
        private const float BajoMarco = 11f;
        private const float AltoMarco = 74f;
        private const float CajaObjeto = 40f;
        private const float BajoRotulo = 75f;
        private const float XCaja = 24f;
        private const float YCaja = -59f;
        private const float HuecoCaja = 34f;
        private const float KMarco = 1f;
        private bool _conMarco;
        private const float YRecursos = 14f;
        private const float AnchoLado = 118f;
        private Canvas _canvas;
        private RectTransform _muelle;
        private RectTransform _arribaIzq;
        /// <summary>
        /// 285 units in total; Aplicar pushes the top-left dock up so that only its lower 199 units
        /// stay on screen.
        /// </summary>
        private const float AltoArriba = 255f + 30f;
        private const float LadoMano = 84f;
        private const float HuecoMano = 14f;
        private const float LadoFila = 84f;
        private bool _esquinerasAplicadas;

        private int _cambiosVistos;
        private float _anchoCanvas, _altoCanvas;
        private RectTransform _izquierda, _derecha, _abajoIzq, _barra, _hechizo, _contador;
        private GameObject _paso, _manto, _grupoArtes, _grupoValheim, _grupoTodo;
        private GameObject _adornoIzq, _adornoDer;
        private const string NombreMarcoBarra = "MT_BarFrame";
        private const string NombreMarcoComida = "MT_FoodFrame", NombreMarcoEstado = "MT_StatusFrame";
        private const float HuecoMarcoBarra = 80f;
        private const float BordeMarcoX = 28f, BordeMarcoY = 12f, AltoEfecto = 30f, GrosorMarcoBarra = 0.55f, GrosorMarcoVida = 0.45f;
        private const string NombreMarcoVida = "MT_LifeFrame";
        private const float HuecoMarcoVida = 43f;
        private const int ParticulasPorFila = 10;
        private bool _barrasV1;
        private RectTransform _filaEsperas, _filaEstados;
        private GameObject _manos;
        private Image _mantoIcono;
        private Image _mantoCarga;
        private Image _mantoBrillo, _mantoReloj;
        private Text _mantoTecla;
        private Text _mantoTiempo;
        private Sprite _mantoSprite, _mantoApagarSprite, _mantoFatigaSprite;
        private Image _mantoFondo;
        private Image _pasoIcono;
        private Image _pasoEnfriamiento;
        private Image _hechizoIcono;
        private Image _hechizoProgreso;
        private GameObject _hechizoBarra, _hechizoDetalle;
        private Text _rotuloArtes;
        private Text _ayudaBarra;
        private Text _rotuloEstados;
        private GameObject _ayudaFondo;
        private string _rotuloBase;
        private Text _rotuloValheim, _rotuloTodo;
        private Text _hechizoNombre;
        private Text _hechizoEscuela;
        private Text _hechizoCoste;
        private Text _hechizoEstado;
        private Text _hechizoDano;
        private Text _hechizoDescripcion;
        private Text _hechizoTipoEspera;
        private Text _contadorTexto;
        private Text _pasoTecla;
        private Text _pasoTiempo;
        private float _refresco;
        private Sprite _slot;
        private Sprite _slotActiva, _slotApagada;
        private Sprite _espera;
        private Sprite _rellenoRecurso;
        private Sprite _marcoRecursos, _marcoComida;
        private Sprite _cargada;
        private Sprite _conflicto;
        private Sprite _grupoArtesSprite, _grupoValheimSprite;
        private Sprite _rotuloSprite;
        private Sprite _estadoSprite, _panelHechizo, _barraHechizo, _pocion, _placa, _pasoSprite, _pasoMkSprite;
        private bool _oculto;
        private MessageHud _mensajesMovidos;
        private Image _fondoHechizo;
        private Sprite _fondoHechizoArte, _detalleMarcoArte;
        private bool? _estiloValheim;
        private bool _libro;
        private float _avisoLento;
        private Image _hechizoModo;
        private Text _hechizoTecla, _libroDescripcion;
        private const float AnchoLibro = 480f, AltoLibro = 165f;
        private GameObject _preparada;
        private Image _preparadaIcono;
        private Text _preparadaTexto, _preparadaSub, _preparadaTitulo;
        private const float AnchoPreparada = 330f, AltoPreparada = 64f, AnchoMira = 150f, AltoMira = 6f;
        private string _preparadaNombre, _preparadaComo;
        private RectTransform _mira;
        private Image _miraRelleno;
        private Sprite _pasoAnilloAzul;

        private const float PiedraMult = 6f;
        private static Sprite _anilloBlanco;
        private bool _piedraBarra;
        private bool _ocultosSoloBarras;
        private GameObject _panelPiedra;

        private const float AltoTarjeta = 104f;
        private static FieldInfo[] _campos;
        private const string AtlasCasillas = "hud_hotbar_states";
        private const string AtlasTarjetas = "hud_utility_cards";
        private bool _altAntes;
        private string _descripcionMedida;
        private const string AtlasMagia = "hud_magic_panels";
        private const string AtlasPiedra = "hud_stone_frame_backplate";
        /// <summary>
        /// These atlas measurements are used as given; BpY0 also sets the spell panel's height
        /// above the dock in profile 0.
        /// </summary>
        private const float Ancho1536 = 1536f, Ancho2172 = 2172f, CasW = 322f, CasH = 310f;
        private const float CasHx = 58f, CasHy = 55f, CasHw = 206f, CasHh = 198f;
        private const string AtlasBarraPiedra = "hud_hotbar_stone";
        private const float BpX0 = 28f, BpY0 = 106f, BpW = 2002f, BpH = 578f, BpK = 0.36073178f;
        private const float BpHuecoX = 126f, BpHuecoW = 175f;
        private const float BpArribaAbajo = 373f, BpArribaH = 165f, BpAbajoAbajo = 606f, BpAbajoH = 162f;
        private const float BpPestanaX = 158f, BpPestanaW = 108f, BpPestanaArriba = 110f, BpPestanaAbajo = 185f;
        private const float BpAltX = 160f, BpAltW = 125f, BpAltArriba = 398f, BpAltAbajo = 432f;
        private Image _detalleFondo;
        private Image _detalleMarco;
        private const int VhSlots = 10;
        private const int VhPaso = 8;
        private const int VhManto = 9;
        private const float VhHuecoUtil = 18f;
        private HotkeyBar _vhBarra;
        private RectTransform _vhFila;
        private CanvasGroup _vhFilaGrupo, _vhBarraGrupo;
        private const float VhLadoModo = 28f, VhLadoToki = 22f;
        private const float VhSobraMarco = 0f;
        private float _vhContornoTeclaJuego;
        private TMP_Text _vhAyuda;
        private RectTransform _vhToki, _vhEitr;
        private GuiBar _vhTokiRapida, _vhTokiLenta;
        private TMP_Text _vhTokiTexto;
        private CanvasGroup _vhTokiGrupo;
        private float _vhTokiOculta, _vhTokiAlfa;
        private TMP_FontAsset _vhFuente;
        private Material _vhMaterial, _vhMaterialTiempo;
        private bool _vhFuenteBuscada, _vhFilaRotulada;
        private TMP_FontAsset _vhFuenteTecla;
        private bool _vhFuenteTeclaBuscada;
        private RectTransform _vhMensaje;
        private Vector2 _vhMensajeOriginal, _vhIconoOriginal;
        private RectTransform _vhIconoMensaje;

        /// <summary>
        /// Slot i starts at i * 84 units, so slot 3 sits at 252.
        /// </summary>
        private static float XCasilla(int i) => i * PasoCasilla;

        private static float AnchoBarra => 648f;

        /// <summary>
        /// -324 - 26 - 118 - 10 - 410 = -888 units from the dock centre, and the right group starts
        /// at 324 + 26 + 118 + 10 = 478.
        /// </summary>
        private static float XRecursosIzq => -AnchoBarra / 2f - 26f - AnchoLado - 10f - AnchoRecurso;
        private static float XRecursosDer => AnchoBarra / 2f + 26f + AnchoLado + 10f;

        private static float ExtraDerecha => Margen;
        /// <summary>
        /// 648 + 2 * 20 = 688 units.
        /// </summary>
        private static float AnchoArriba => AnchoBarra + 2f * ExtraDerecha;

        /// <summary>
        /// Runs once per frame. Visibility is decided every frame, but filling and painting happen
        /// only when the refresh countdown runs out.
        /// </summary>
        private void Update()
        {
            // The canvas is built lazily; everything below assumes _canvas exists.
            if (_canvas == null) Crear();
            // Frames longer than half a second are logged, along with the current weapon name, to
            // help trace hitches.
            if (Time.unscaledDeltaTime > 0.5f && Player.m_localPlayer != null)
                MTHudPlugin.Log.LogDebug($"Tirón de {Time.unscaledDeltaTime:0.00} s (arma: {Player.m_localPlayer.GetCurrentWeapon()?.m_shared.m_name ?? "-"})");
            // When the HUD is switched off in config, the canvas is disabled. The game-HUD calls
            // run only on the first such frame; _oculto stops them repeating.
            if (!MTHudPlugin.Mostrar.Value)
            {
                if (_canvas.enabled) _canvas.enabled = false;
                if (!_oculto)
                {
                    _oculto = true;
                    ActivarValheim(false);
                    RestaurarValheim();
                }
                return;
            }

            // On the frame the HUD comes back, the countdown is zeroed so the first visible frame
            // repaints at once.
            if (_oculto)
            {
                _oculto = false;
                _refresco = 0f;
            }

            Aplicar(MTHudPlugin.Escala.Value);
            var player = Player.m_localPlayer;
            // Shown only for a live local player while the game HUD is visible and not hidden by
            // the user, and while no menu, inventory or map is open.
            var visible = player != null && !player.IsDead() && global::Hud.instance != null
                          && global::Hud.instance.IsVisible() && !global::Hud.IsUserHidden()
                          && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen();
            if (_canvas.enabled != visible) _canvas.enabled = visible;
            if (!visible) return;

            // The full profile implies replacement, so the branch below has three cases: full,
            // replace only, or neither.
            var domina = MTHudPlugin.HudCompleta.Value;
            var reemplaza = domina || MTHudPlugin.ReemplazarValheim.Value;
            _refresco -= Time.unscaledDeltaTime;
            var alt = PRIRONOR.Core.Barra.BarraArtes.AltHeld();
            // A change of the Alt state plays a click when HayIntercambio reports true, and forces
            // a repaint so the swapped bar appears in the same frame.
            if (alt != _altAntes)
            {
                _altAntes = alt;
                if (HayIntercambio()) PRIRONOR.Core.Tono.Clic(alt);
                _refresco = 0f;
            }
            // Bar animation runs on every visible frame, before the throttle check, so it stays
            // smooth between repaints.
            AnimarBarras();
            if (PRIRONOR.Core.Interfaz.Hud.Cambios != _cambiosVistos)
            {
                _cambiosVistos = PRIRONOR.Core.Interfaz.Hud.Cambios;
                _refresco = 0f;   // lo que cambió se repinta ya, sin esperar al refresco
            }
            // Between repaints, only Destellos runs.
            if (_refresco > 0f) { Destellos(); return; }
            _refresco = RefrescoCada;

            if (domina)
            {
                // El tablero manda: apaga lo del juego y recoloca sus avisos y desbloqueos.
                OcultarValheim(false);
                MensajesBajoBrujula();
                DesbloqueosBajoBarra();
            }
            else if (reemplaza)
            {
                OcultarValheim(true);
            }
            else
            {
                RestaurarValheim();
            }

            // The stopwatch covers both the fill and the paint; the fill time is kept separately
            // for the warning.
            _reloj.Reset();
            _reloj.Start();
            PRIRONOR.Core.Interfaz.Hud.Llenar(player, _estado);   // el HUD solo mira y lee
            var tLlenado = _reloj.ElapsedMilliseconds;

            Pintar(domina, reemplaza);

            // El refresco se adapta a cuánto cuesta pintar; si pasa de 40 ms se avisa,
            // como mucho cada 5 s.
            if (_reloj.ElapsedMilliseconds > 40)
            {
                // The next wait grows with the paint cost. For example, 100 ms gives 0.1 + 0.4 =
                // 0.5 s, and 250 ms gives 1.1 s, capped to 1 s.
                _refresco = Mathf.Min(1f, RefrescoCada + _reloj.ElapsedMilliseconds * 0.004f);
                // The warning fires at most once every 5 s of unscaled time, however many slow
                // paints occur.
                if (Time.unscaledTime > _avisoLento)
                {
                    _avisoLento = Time.unscaledTime + 5f;
                    MTHudPlugin.Log.LogWarning($"HUD lento: llenar {tLlenado} ms, total {_reloj.ElapsedMilliseconds} ms");
                }
            }
        }

        /// <summary>
        /// The canvas was created with DontDestroyOnLoad and is not a child of this object. So it
        /// is destroyed explicitly here, after the game HUD has been restored.
        /// </summary>
        private void OnDestroy()
        {
            RestaurarValheim();
            if (_canvas != null) Destroy(_canvas.gameObject);
        }

        /// <summary>Lleva los avisos del juego arriba, centrados bajo la brújula.</summary>
        private void MensajesBajoBrujula()
        {
            // The move runs once per MessageHud instance; a different instance is moved again.
            var mensajes = MessageHud.instance;
            // _mensajesMovidos is set before the try, so a failure is not retried for the same
            // instance.
            if (mensajes == null || mensajes == _mensajesMovidos) return;
            _mensajesMovidos = mensajes;
            try
            {
                // The text is read through a reflected field and handled as a plain Component, so
                // the code works with whatever text component the field holds.
                var texto = CampoTextoMensaje?.GetValue(mensajes) as Component;
                if (texto == null) return;
                var canvas = texto.GetComponentInParent<Canvas>()?.rootCanvas;
                var rt = (RectTransform)texto.transform;
                // Reparenting with worldPositionStays false makes the anchors below relative to
                // the whole screen rather than the old parent.
                if (canvas != null) rt.SetParent(canvas.transform, false);
                // Anchored at the top centre, 900 units wide, 100 units down.
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 1f);
                rt.sizeDelta = new Vector2(900f, rt.sizeDelta.y);
                rt.anchoredPosition = new Vector2(0f, -100f);
                // The alignment is set by reflection, parsing "Top" against the property's own
                // enum type.
                var alinea = texto.GetType().GetProperty("alignment");
                alinea?.SetValue(texto, Enum.Parse(alinea.PropertyType, "Top"), null);
                var icono = CampoIconoMensaje?.GetValue(mensajes) as Image;
                if (icono != null)
                {
                    var rtIcono = icono.rectTransform;
                    if (canvas != null) rtIcono.SetParent(canvas.transform, false);
                    rtIcono.anchorMin = rtIcono.anchorMax = rtIcono.pivot = new Vector2(0.5f, 1f);
                    // El icono del mensaje queda a la izquierda del texto.
                    rtIcono.anchoredPosition = new Vector2(-480f, -100f);
                }
            }
            catch (Exception e)
            {
                // Errors are only logged.
                MTHudPlugin.Log?.LogWarning($"PRIRONOR HUD: no se pudieron mover los avisos: {e.Message}");
            }
        }

        /// <summary>Baja cada aviso de desbloqueo por debajo de la barra, apilados por su hueco.
        /// Los ya movidos se recuerdan hasta un máximo de 64.</summary>
        private void DesbloqueosBajoBarra()
        {
            // Each unlock frame is handled once, keyed by its instance ID; its index in the list
            // is used as its stacking slot.
            var mensajes = MessageHud.instance;
            var lista = mensajes != null ? Desbloqueos.De(mensajes) : null;
            if (lista == null || _barra == null) return;
            for (int i = 0; i < lista.Count; i++)
            {
                var marco = lista[i];
                if (marco == null || !_desbloqueosMovidos.Add(marco.GetInstanceID())) continue;
                (_panelPiedra != null && _panelPiedra.activeInHierarchy ? (RectTransform)_panelPiedra.transform : _barra).GetWorldCorners(_esquinas);
                BajarDesbloqueo(marco.transform as RectTransform, i, _esquinas[0].y);
            }
            // The set is emptied once it holds more than 64 IDs, which keeps it bounded; any frame
            // still listed then counts as unseen.
            if (_desbloqueosMovidos.Count > 64) _desbloqueosMovidos.Clear();
        }

        /// <summary>Baja el aviso hasta que su hueco quede por debajo del suelo de la barra.</summary>
        private void BajarDesbloqueo(RectTransform rt, int hueco, float suelo)
        {
            // A zero or negative vertical scale is skipped because the shift below divides by it.
            if (rt == null || rt.lossyScale.y <= 0f) return;
            rt.GetWorldCorners(_esquinas);
            // The per-slot space is converted to world units through the vertical scale; 110 is
            // used when there is no MessageHud.
            var espacio = (MessageHud.instance != null ? MessageHud.instance.m_maxUnlockMsgSpace : 110) * rt.lossyScale.y;
            // Corner 1 is top-left. Example: top at 300, slot 1 and space 110 give tope 410; with
            // the floor at 200 the frame moves down by 218 at scale 1. Its top then sits at 82,
            // and 82 + 110 = 192, 8 units under the floor.
            float tope = _esquinas[1].y + hueco * espacio;
            if (tope > suelo)
                rt.anchoredPosition -= new Vector2(0f, (tope - suelo + 8f) / rt.lossyScale.y);
        }

        // --- construcción del canvas ---

        private void Crear()
        {
            // Sprites are loaded before any node is built. Several fields share the same "casilla"
            // sprite.
            _slot = SpritesHud.Nordico("casilla");
            _slotActiva = SpritesHud.Nordico("casilla");
            _slotApagada = SpritesHud.Nordico("casilla");
            _espera = SpritesHud.Obtener("hud_cooldown_fill", 0f, false);
            _rellenoRecurso = SpritesHud.Obtener("hud_resource_fill", 0f, false);
            _marcoRecursos = SpritesHud.Obtener("hud_resource_ornate", 0f, true);
            _marcoComida = SpritesHud.Nordico("casilla");
            _cargada = SpritesHud.Obtener("hud_charged_mark", 0f, false);
            _conflicto = SpritesHud.Obtener("hud_conflict_mark", 0f, false);
            _grupoArtesSprite = SpritesHud.Obtener("hud_group_ornate", 0f, true);
            _grupoValheimSprite = SpritesHud.Obtener("hud_group_frame_valheim", CajaObjeto, true);
            _rotuloSprite = SpritesHud.Nordico("placa");
            _estadoSprite = SpritesHud.Nordico("casilla");
            _panelHechizo = SpritesHud.Obtener("hud_spell_nordic", 100f, false);
            _barraHechizo = SpritesHud.Obtener("hud_cast_bar_frame", 14f, true);
            // If the potion sprite is not found, the food frame sprite is used instead.
            _pocion = SpritesHud.Obtener("hud_potion_slot", 0f, true) ?? _marcoComida;
            _placa = SpritesHud.Obtener("hud_counter_plate", 24f, true);
            _pasoSprite = SpritesHud.Obtener("hud_step_icon", 0f, true);
            _pasoMkSprite = SpritesHud.Obtener("hud_step_mk_icon", 0f, true);
            _mantoSprite = SpritesHud.Obtener("hud_mantle_icon", 0f, true);
            _mantoApagarSprite = SpritesHud.Obtener("hud_manto_apagar", 0f, true);
            _mantoFatigaSprite = SpritesHud.Obtener("hud_manto_fatiga", 0f, true);

            var go = new GameObject("PRIRONOR HUD Canvas");
            DontDestroyOnLoad(go);     // el canvas sobrevive a los cambios de escena
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 50;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1760, 990);
            // Expand keeps the canvas rect at least 1760 by 990 in both dimensions, so the width
            // ratio that Aplicar uses is never below 1.
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            scaler.matchWidthOrHeight = 1f;
            var root = (RectTransform)go.transform;

            // Todo va colgado de un muelle abajo en el centro de la pantalla.
            _muelle = Rt(Nodo("HUD_NordicDock", root,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), Vector2.zero, Vector2.zero));
            // Each Crear call fills the fields that Aplicar later positions. The counter and the
            // aim marker hang from the root, not from the dock.
            CrearIzquierda(_muelle);
            CrearBarra(_muelle);
            CrearHechizo(_muelle);
            CrearPreparada(_muelle);
            CrearContador(root);
            CrearMira(root);
            CrearPaso(_muelle);
            _arribaIzq = Rt(Nodo("HUD_TopLeftDock", root, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(Margen, -20f), new Vector2(AnchoArriba, AltoArriba)));
            _arribaIzq.pivot = new Vector2(0f, 1f);
            _arribaIzq.anchoredPosition = new Vector2(Margen, -20f);
            // The bar is built inside the bottom dock and then moved into the top-left dock, so
            // CrearBarra must run before this line.
            _barra.SetParent(_arribaIzq, false);
            // If the canvas rect is still zero at this point, Aplicar returns early and Update
            // retries it every frame.
            Aplicar(MTHudPlugin.Escala.Value);
        }


        /// <summary>
        /// Returns 0 for neither option, 1 for replace only, and 2 for the full HUD; the full
        /// option takes precedence over replace.
        /// </summary>
        private static int Perfil()
            => !MTHudPlugin.HudCompleta.Value ? (MTHudPlugin.ReemplazarValheim.Value ? 1 : 0) : 2;



        /// <summary>
        /// The first call records the original art sprites; later calls act only when the style
        /// actually changes.
        /// </summary>
        private void EstiloHechizo(bool valheim)
        {
            if (_estiloValheim == valheim || _fondoHechizo == null) return;
            if (_estiloValheim == null)
            {
                _fondoHechizoArte = _fondoHechizo.sprite;
                _detalleMarcoArte = _detalleMarco != null ? _detalleMarco.sprite : null;
            }
            _estiloValheim = valheim;
            // With art present, the background keeps it untinted; otherwise a white sprite tinted
            // black at 0.55 alpha takes its place.
            bool artisticoDisponibile = _fondoHechizoArte != null;
            _fondoHechizo.sprite = artisticoDisponibile ? _fondoHechizoArte : SpritesHud.Blanco;
            _fondoHechizo.type = Image.Type.Simple;
            _fondoHechizo.color = artisticoDisponibile ? Color.white : new Color(0f, 0f, 0f, GrosorMarcoBarra);
            // In the game's style the detail frame is hidden and its background becomes
            // translucent black; otherwise it is a nearly opaque dark brown.
            if (_detalleMarco != null) _detalleMarco.enabled = !valheim;
            if (_detalleFondo != null)
                _detalleFondo.color = valheim ? new Color(0f, 0f, 0f, GrosorMarcoBarra) : new Color(0.06f, 0.045f, 0.03f, 0.92f);
        }

        // --- tamaño y posición ---

        private void Aplicar(float escala)
        {
            // A zero-size rect returns before the cache is written, so the next call tries again.
            var r = ((RectTransform)_canvas.transform).rect;
            if (r.width <= 0f || r.height <= 0f) return;
            float escalaBarraM = MTHudPlugin.EscalaBarra is { } sB ? sB.Value : 1f;
            float escalaEstadosM = MTHudPlugin.EscalaEstados is { } sE ? sE.Value : 1f;
            // The layout is rebuilt only when one of these six inputs differs from the values
            // stored below.
            if (_anchoCanvas == r.width && _altoCanvas == r.height && _escalaAplicada == escala
                && _escalaBarraAplicada == escalaBarraM && _escalaEstadosAplicada == escalaEstadosM
                && _reemplazoAplicado == Perfil() && _esquinerasAplicadas == MTHudPlugin.Esquineras.Value) return;
            _reemplazoAplicado = Perfil();
            _esquinerasAplicadas = MTHudPlugin.Esquineras.Value;
            _anchoCanvas = r.width;
            _altoCanvas = r.height;
            _escalaAplicada = escala;
            _escalaBarraAplicada = escalaBarraM;
            _escalaEstadosAplicada = escalaEstadosM;

            // The dock scale is the clamped config scale times 0.85, capped by the width ratio.
            // Example: scale 1 gives 0.85; scale 2 on a 1760-wide canvas gives min(1.7, 1) = 1.
            float g = Mathf.Min(Mathf.Clamp(escala, 0.5f, 2f) * 0.85f, r.width / 1760f);
            _muelle.localScale = new Vector3(g, g, 1f);
            // On a 1760-wide canvas the cap is 1.676, so g normally wins.
            float escalaContador = Mathf.Min(g, r.width / 1050f);
            // The status row scale is the counter scale times the status setting, clamped to the
            // range 0.6 to 2.5.
            float escalaEstados = escalaContador * Mathf.Clamp(_escalaEstadosAplicada, 0.6f, 2.5f);
            _filaEstados.localScale = new Vector3(escalaEstados, escalaEstados, 1f);
            _contador.localScale = new Vector3(escalaContador, escalaContador, 1f);
            var izq = Rt(_adornoIzq);
            var der = Rt(_adornoDer);
            izq.localScale = der.localScale = new Vector3(g, g, 1f);
            float anchoArriba = AnchoBarra + Margen + ExtraDerecha;
            // The top-left dock fills 36% of the width minus 12, times the bar setting clamped to
            // 0.5–1. Example: width 1760 gives (633.6 - 12) / 688 ≈ 0.904.
            float escalaArriba = (r.width * 0.36f - BordeMarcoY) / anchoArriba * Mathf.Clamp(_escalaBarraAplicada, 0.5f, 1f);
            _arribaIzq.localScale = new Vector3(escalaArriba, escalaArriba, 1f);
            float altoVisible = 199f;
            // Both margins are 20, so x stays at 10. y = (285 - 199) * s - 4, about 73.7 at s =
            // 0.904, which pushes the top 86 units off screen.
            _arribaIzq.anchoredPosition = new Vector2(10f - (ExtraDerecha - Margen) * escalaArriba,
                (AltoArriba - altoVisible) * escalaArriba - 4f);
            // Half the canvas width in dock-local units. Example: 1760 / 2 / 0.85 ≈ 1035.3, so
            // izqX is -1019.3 and derX is 609.3 with no corner pieces.
            float mitadX = r.width / 2f / g;
            float ladoRec = MTHudPlugin.Esquineras.Value ? 144.8f : 16f;
            float izqX = -mitadX + ladoRec;
            float derX = mitadX - ladoRec - AnchoRecurso;
            _izquierda.anchoredPosition = new Vector2(izqX, YRecursos);
            _derecha.anchoredPosition = new Vector2(derX, YRecursos);
            float nivelFila = 156f;
            // The step, mantle and hands cards start 30 units inside the left edge, 98 units apart
            // (84 + 14), at height 156.
            float xFila = izqX + AltoEfecto;
            Rt(_paso).anchoredPosition = new Vector2(xFila, nivelFila);
            Rt(_manto).anchoredPosition = new Vector2(xFila + LadoMano + HuecoMano, nivelFila);
            Rt(_manos).anchoredPosition = new Vector2(xFila + 2f * (LadoMano + HuecoMano), nivelFila);
            // The help background sits at 156 + 104 + 6 = 266, and the lower-left group at 292.
            Rt(_ayudaFondo).anchoredPosition = new Vector2(izqX + Margen, nivelFila + AltoTarjeta + 6f);
            _abajoIzq.anchoredPosition = new Vector2(izqX + Margen, nivelFila + AltoTarjeta + 32f);
            // The spell panel is pinned at the right resources' outer edge, 138 up; profile 0
            // lowers it to 106.
            _hechizo.anchoredPosition = new Vector2(derX + AnchoRecurso, 138f);
            if (Perfil() == 0)
            {
                _hechizo.anchoredPosition = new Vector2(derX + AnchoRecurso, BpY0);
            }
            // In profile 1 the lower-left group moves to the left column and the food slots stack
            // vertically 56 apart. Otherwise they form rows of three, 116 apart and 50 down; for
            // example, slot 4 lands at (116, -50).
            bool sinContornoBajo = Perfil() == 1;
            if (sinContornoBajo)
            {
                _abajoIzq.anchoredPosition = new Vector2(izqX - 8f, 154f);
            }
            for (int i = 0; i < _comidas.Length; i++)
            {
                Rt(_comidas[i]).anchoredPosition = sinContornoBajo
                    ? new Vector2(0f, i * 56f)
                    : new Vector2((i % 3) * PasoComida, -(i / 3) * 50f);
            }
        }

        /// <summary>
        /// Rows 0 and 2 count as right-hand rows.
        /// </summary>
        private static bool EsDerecha(int fila) => fila == 0 || fila == 2;
    }
}
