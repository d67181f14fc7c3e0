/*
 * Keeps the state arrays for this HUD's bars, foods, cooldowns, status effects, slots and hotbar,
 * and adjusts the game's own HUD pieces. PintarTokiValheim draws a toki bar under the game's eitr
 * bar. It sizes the bar against the eitr bar and fades it out once it has stayed full.
 * DecorarPiezasValheim adds or removes frame images on the game's bars, food icons and
 * status-effect icons. The frames are child objects looked up by name, created on first need and
 * then only re-enabled, resized or destroyed. FuenteHud looks up one legacy Font and caches it for
 * later calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using PRIRONOR.Core;
using PRIRONOR.Core.Interfaz;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Hud
{
    internal sealed partial class VisualizadorHud : MonoBehaviour
    {
        private readonly EstadoHud _estado = new EstadoHud();
        private readonly Stopwatch _reloj = new Stopwatch();
        private readonly List<GameObject> _ocultos = new List<GameObject>();

        /// <summary>
        /// Fixed rectangle at (25, 14), 360 wide and 30 high, in the units of whatever layout code
        /// reads it.
        /// </summary>
        private static readonly Rect Hueco = new Rect(25f, 14f, 360f, 30f);
        private static readonly Color TinteArtes = new Color(1f, 0.82f, 0.45f);
        private static readonly Color TeclaArteVacia = new Color(0.85f, 0.7f, 0.45f);
        private static readonly Color FondoArtes = new Color(1f, 0.72f, 0.3f, 0.14f);
        private static readonly Color BordeArtes = new Color(1f, 0.75f, 0.35f, 0.85f);
        private static readonly Color FondoValheim = new Color(0.7f, 0.7f, 0.7f, 0.08f);
        private static readonly Color BordeValheim = new Color(0.65f, 0.65f, 0.65f, 0.6f);
        private static readonly Color Oscuro = new Color(0.05f, 0.04f, 0.03f, 0.62f);
        /// <summary>
        /// These start at -1, which no positive scale equals, so the first comparison against a
        /// real scale always sees a change.
        /// </summary>
        private float _escalaBarraAplicada = -1f;
        private float _escalaEstadosAplicada = -1f;
        private float _escalaAplicada = -1f;
        /// <summary>
        /// Per-resource-bar arrays, all of length Barras and indexed the same way, so index i in
        /// each refers to the same bar.
        /// </summary>
        private readonly GameObject[] _filas = new GameObject[Barras];
        private readonly Image[] _rellenos = new Image[Barras];
        private readonly Image[] _brillos = new Image[Barras];
        private readonly Image[] _cresta = new Image[Barras];
        private readonly RectTransform[] _mascaras = new RectTransform[Barras];
        /// <summary>
        /// Jagged particle arrays: the outer length is Barras and each inner array stays null until
        /// it is allocated.
        /// </summary>
        private readonly Image[][] _particulas = new Image[Barras][];
        private readonly float[][] _vidaParticula = new float[Barras][];
        private readonly float[][] _duraParticula = new float[Barras][];
        private readonly Vector2[][] _origenParticula = new Vector2[Barras][];
        private readonly Vector2[][] _derivaParticula = new Vector2[Barras][];
        private readonly float[] _fraccion = new float[Barras];
        private readonly float[] _fraccionAntes = new float[Barras];
        private readonly float[] _emitir = new float[Barras];
        private readonly float[] _pulso = new float[Barras];
        private readonly bool[] _brilla = new bool[Barras];
        private readonly Text[] _cifras = new Text[Barras];
        private readonly Text[] _nombres = new Text[Barras];

        /// <summary>
        /// Fixed capacities: 8 food entries, 6 cooldowns, 14 status effects, 8 slots, a queue of 4
        /// and two hands.
        /// </summary>
        private readonly GameObject[] _comidas = new GameObject[8];
        private readonly Image[] _comidaIconos = new Image[8];
        private readonly Text[] _comidaTextos = new Text[8];
        private readonly Image[] _comidaTiempo = new Image[8];
        private readonly GameObject[] _esperas = new GameObject[6];
        private readonly Image[] _esperaIconos = new Image[6];
        private readonly Image[] _esperaRadial = new Image[6];
        private readonly Text[] _esperaTextos = new Text[6];
        private readonly GameObject[] _estados = new GameObject[14];
        private readonly Image[] _estadoMarcos = new Image[14];
        private readonly Image[] _estadoIconos = new Image[14];
        private readonly Text[] _estadoTextos = new Text[14];

        private readonly GameObject[] _casillas = new GameObject[8];
        private readonly Image[] _marcos = new Image[8];
        private readonly Image[] _iconos = new Image[8];
        private readonly Image[] _objetos = new Image[8];
        private readonly Image[] _objetosFondo = new Image[8];
        private readonly Text[] _altTexto = new Text[8];
        private readonly Image[] _esperasCasilla = new Image[8];
        private readonly Image[] _destellos = new Image[8];
        private readonly Image[] _cargadas = new Image[8];
        private readonly Image[] _conflictos = new Image[8];
        private readonly Text[] _teclas = new Text[8];
        private readonly Text[] _cantidades = new Text[8];
        private readonly Text[] _ratones = new Text[8];
        private readonly Image[] _equipGrande = new Image[8];
        private readonly Image[] _equipPeque = new Image[8];
        private readonly Image[] _noDisponible = new Image[8];
        private readonly Text[] _cantObjeto = new Text[8];

        private readonly GameObject[] _cola = new GameObject[4];
        private readonly Image[] _colaIconos = new Image[4];
        private readonly Text[] _colaTextos = new Text[4];
        private readonly Image[] _manoIcono = new Image[2];
        private readonly Image[] _manoDur = new Image[2];
        private readonly Text[] _manoVacia = new Text[2];
        private readonly Image[] _manoFondo = new Image[2];
        /// <summary>
        /// -1 means no layout has been applied yet.
        /// </summary>
        private int _ultimoLayout = -1;
        private readonly HashSet<int> _desbloqueosMovidos = new HashSet<int>();
        private readonly Vector3[] _esquinas = new Vector3[4];
        private int _reemplazoAplicado = -1;
        /// <summary>
        /// Harmony field accessor that reads GuiBar's m_width, the bar's configured full width,
        /// rather than the current size of its filled rect.
        /// </summary>
        private static readonly AccessTools.FieldRef<GuiBar, float>
            AnchoGuiBar = AccessTools.FieldRefAccess<GuiBar, float>("m_width");
        /// <summary>
        /// One entry per food, each starting at -1.
        /// </summary>
        private readonly int[] _comidaSeg = { -1, -1, -1, -1, -1, -1, -1, -1 };
        private int _preparadaN = -1;
        /// <summary>
        /// TextMeshPro rich-text labels at 75% size, indexed 0-7 for slots 1-8.
        /// </summary>
        private static readonly string[] AltN =
        {
            "<size=75%>Alt + 1</size>", "<size=75%>Alt + 2</size>", "<size=75%>Alt + 3</size>", "<size=75%>Alt + 4</size>",
            "<size=75%>Alt + 5</size>", "<size=75%>Alt + 6</size>", "<size=75%>Alt + 7</size>", "<size=75%>Alt + 8</size>"
        };
        private static readonly string[] NumN = { "1", "2", "3", "4", "5", "6", "7", "8" };
        private readonly bool[] _altGrande = new bool[8];
        private float _altoDetalleMedido = 112f;

        /// <summary>
        /// Hotbar arrays sized 10, while the _vhTeclaPuesta, _vhConArte and _altGrande arrays are
        /// sized 8.
        /// </summary>
        private readonly GameObject[] _vhCasilla = new GameObject[10];
        private readonly Image[] _vhIcono = new Image[10];
        private readonly Image[] _vhEspera = new Image[10];
        private readonly TMP_Text[] _vhTecla = new TMP_Text[10];
        private readonly TMP_Text[] _vhCant = new TMP_Text[10];
        private readonly GameObject[] _vhEquipado = new GameObject[10];
        private readonly Image[] _vhModo = new Image[10];
        private readonly Image[] _vhMarcaToki = new Image[10];
        private readonly Image[] _vhMarco = new Image[10];
        private readonly Image[] _vhCargada = new Image[10];
        private Color _vhColorTeclaJuego = Color.white;
        private float _vhEspacio = 70f;
        private readonly string[] _vhTeclaPuesta = new string[8];
        /// <summary>
        /// Keyed by an int; stores a Selectable's ColorBlock so it can be put back later.
        /// </summary>
        private readonly Dictionary<int, ColorBlock> _vhColoresOriginales = new Dictionary<int, ColorBlock>();
        private Color _vhColorNombre = Color.white;
        private Color _vhColorTiempo = new Color(1f, 0.6f, 0.2f);
        private readonly Dictionary<int, EstiloTexto> _vhEstiloOriginal = new Dictionary<int, EstiloTexto>();
        private readonly bool[] _vhConArte = new bool[8];
        /// <summary>
        /// Snapshot of a TMP text's font, material, colour, outline width and style, kept so the
        /// text can be returned to its earlier look.
        /// </summary>
        private struct EstiloTexto
        {
            public TMP_FontAsset Fuente;
            public Material Material;
            public Color Color;
            public float Contorno;
            public FontStyles Estilo;
        }
        private static readonly Color VhPergamino = new Color(0.86f, 0.76f, 0.58f, 0.92f);
        private static readonly Color VhTinta = new Color(0.2f, 0.12f, 0.06f);
        private static readonly Color VhMarcoNormal = new Color(0.2f, 0.12f, 0.06f, 0.85f);
        private static readonly Color VhMarcoPreparada = new Color(1f, 0.78f, 0.25f);
        private readonly Vector3[] _vhEsquinas = new Vector3[4];

        /// <summary>
        /// Parallel arrays: index 0-3 pairs each resource id with its localisation key.
        /// </summary>
        private static readonly string[] PiezaRecurso = { "vida", "estamina", "mana", "toki" };
        private static readonly string[] ClaveRecurso =
        {
            "hud_res_health", "hud_res_stamina", "hud_res_mana", "hud_res_toki"
        };
        /// <summary>
        /// Names of fields on the game's Hud object, as strings.
        /// </summary>
        private static readonly string[] CamposValheim =
        {
            "m_healthPanel", "m_staminaBar2Root", "m_eitrBarRoot", "m_foodBarRoot", "m_statusEffectListRoot"
        };
        private static readonly Color Tinta = new Color(0.22f, 0.13f, 0.06f);
        private static readonly Vector4 BordeTarjeta = new Vector4(80f, 80f, 80f, 80f);
        private static readonly Color VhPergaminoEquipado = new Color(1f, 0.84f, 0.42f, 1f);
        private static readonly Color OroElegido = new Color(1f, 0.8f, 0.27f, 1f);
        private static readonly Color ColorMarcoEstado = new Color(0.93f, 0.82f, 0.6f);

        /// <summary>
        /// Sprite border in Unity's Vector4 order: x left, y bottom, z right, w top. MarcoBarra
        /// uses the same order to pad the frame.
        /// </summary>
        private static readonly Vector4 BordeMarcoBarra = new Vector4(89f, 39f, 90f, 38f);
        private static readonly Vector4 BordeMarcoVida = new Vector4(59f, 115f, 58f, 107f);
        private static readonly Color TokiColor = new Color(1f, 0.52f, 0.1f);
        private static readonly Color TokiLento = new Color(1f, 0.82f, 0.5f, 0.85f);
        private static readonly Color ColorLinea = new Color(0.2f, 0.12f, 0.06f, 0.85f);
        /// <summary>
        /// Runs once per refresh. It returns early unless both the toki root and the eitr root
        /// exist, and when ReemplazarValheim is on it only hides the toki bar. Each step below
        /// depends on the toki BarraHud from _estado.
        /// </summary>
        private void PintarTokiValheim()
        {
            if (_vhToki == null || _vhEitr == null) return;
            if (MTHudPlugin.ReemplazarValheim.Value)
            {
                if (_vhToki.gameObject.activeSelf) _vhToki.gameObject.SetActive(false);
                return;
            }
            BarraHud toki;
            BarraHudToki(out toki);
            // Como la eitr: si el toki esta lleno se oculta solo.
            bool existe = toki != null && toki.Visible;
            // The hide timer resets while toki is more than 0.5 below its maximum or glowing.
            // Otherwise it grows by RefrescoCada each call, and the bar counts as wanted until the
            // timer reaches 1.
            if (existe && (toki.Valor < toki.Maximo - 0.5f || toki.Brilla)) _vhTokiOculta = 0f;
            else _vhTokiOculta += RefrescoCada;
            bool debeVerse = existe && _vhTokiOculta < 1f;
            // Alpha moves at most 0.35 per call, so a fade from 0 goes 0.35, 0.7, 1.0 over three
            // refreshes. The object is disabled only once alpha falls to 0.01 or below.
            _vhTokiAlfa = Mathf.MoveTowards(_vhTokiAlfa, debeVerse ? 1f : 0f, 0.35f);
            bool seVe = _vhTokiAlfa > 0.01f;
            if (_vhToki.gameObject.activeSelf != seVe) _vhToki.gameObject.SetActive(seVe);
            if (!seVe || toki == null) return;
            _vhTokiGrupo.alpha = _vhTokiAlfa;

            Player jugador = Player.m_localPlayer;
            float maxEitr = jugador != null ? jugador.GetMaxEitr() : 0f;
            GuiBar eitr = global::Hud.instance != null ? global::Hud.instance.m_eitrBarFast : null;
            float anchoEitr = eitr != null ? AnchoGuiBar(eitr) : 0f;
            // Sin eitr de referencia, 25 de toki ocupan 32 px.
            float ancho = maxEitr > 1f && anchoEitr > 1f
                ? anchoEitr * Mathf.Clamp(toki.Maximo / maxEitr, 0.3f, 1.5f)
                : toki.Maximo / 25f * 32f;
            // The holgura is the part of the eitr root that is not bar, such as labels or padding.
            // It is added to the toki root so both roots line up. VhHuecoUtil is used when no eitr
            // width is known.
            float holg = anchoEitr > 1f ? _vhEitr.rect.width - anchoEitr : VhHuecoUtil;
            _vhToki.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, ancho + Mathf.Max(0f, holg));
            _vhTokiRapida?.SetWidth(ancho);
            _vhTokiLenta?.SetWidth(ancho);
            // Se coloca justo debajo de la eitr.
            _vhToki.anchoredPosition = _vhEitr.anchoredPosition - new Vector2(0f, _vhEitr.rect.height + 4f);

            // The Max(0.01) guard keeps a zero maximum from dividing by zero; the fraction then
            // clamps to 0 or 1.
            float fraccion = Mathf.Clamp01(toki.Valor / Mathf.Max(0.01f, toki.Maximo));
            _vhTokiRapida?.SetValue(fraccion);
            _vhTokiLenta?.SetValue(fraccion);
            // While glowing, PingPong over twice the unscaled time makes the white blend weight
            // swing between 0.2 and 0.4, independent of the game's time scale.
            Color c = toki.Brilla ? Color.Lerp(TokiColor, Color.white, 0.2f + 0.2f * Mathf.PingPong(Time.unscaledTime * 2f, 1f)) : TokiColor;
            _vhTokiRapida?.SetColor(c);
            // Rounded up, so 12.3 toki shows as 13.
            PonerTmp(_vhTokiTexto, Mathf.CeilToInt(toki.Valor).ToString());
        }

        /// <summary>
        /// Returns the first bar in _estado.Barras whose Id is "toki", or null if there is none.
        /// </summary>
        private void BarraHudToki(out BarraHud dato)
        {
            dato = null;
            for (int i = 0; i < _estado.Barras.Count; i++)
                if (_estado.Barras[i].Id == "toki") { dato = _estado.Barras[i]; return; }
        }

        /// <summary>
        /// Returns at once when the game's Hud instance is missing.
        /// </summary>
        private void DecorarPiezasValheim(bool poner)
        {
            global::Hud h = global::Hud.instance;
            if (h == null) return;
            // The three Valheim bars and the toki bar are passed false whatever poner is, so any
            // bar frames they hold are hidden.
            MarcoVida(h.m_healthBarFast, false);
            MarcoBarra(h.m_staminaBar2Fast, false);
            MarcoBarra(h.m_eitrBarFast, false);
            MarcoBarra(_vhTokiRapida, false);

            // Comida: marco redondeado alrededor de cada icono.
            Sprite bordeRedondo = SpritesHud.BordeRedondeado;
            // Only food frames follow poner. RefrescoCada is passed as the margin fraction of each
            // icon's size.
            if (h.m_foodIcons != null)
                for (int i = 0; i < h.m_foodIcons.Length; i++)
                    if (h.m_foodIcons[i] != null)
                        MarcoAlrededor(h.m_foodIcons[i].transform, NombreMarcoComida, bordeRedondo, RefrescoCada, ColorLinea, poner);

            // Efectos: la casilla trae su propio arte; se quitan el marco de la caja y el del icono.
            Sprite bordeRebano = SpritesHud.BordeRedondeado;
            RectTransform lista = h.m_statusEffectListRoot;
            if (lista != null)
                for (int i = 0; i < lista.childCount; i++)
                {
                    Transform caja = lista.GetChild(i);
                    // Any frame left directly on the status box is deactivated before Destroy.
                    // Destroy is deferred to the end of the frame, and deactivating first keeps it
                    // from drawing for the rest of this frame.
                    Transform viejo = caja.Find(NombreMarcoEstado);
                    if (viejo != null)
                    {
                        if (viejo.gameObject.activeSelf) viejo.gameObject.SetActive(false);
                        UnityEngine.Object.Destroy(viejo.gameObject);
                    }
                    Transform icono = IconoDeEstado(caja);
                    // The icon frame is always passed false, so an existing one is removed and
                    // none is created.
                    if (icono != null) MarcoAlrededor(icono, NombreMarcoEstado, bordeRebano, RefrescoCada, ColorLinea, false);
                }
        }

        /// <summary>
        /// Places a sliced frame around a horizontal GuiBar. The frame is reused as a child named
        /// NombreMarcoBarra and hidden whenever poner is false or the bar is not long enough.
        /// </summary>
        private static void MarcoBarra(GuiBar barra, bool poner)
        {
            if (barra == null || barra.m_bar == null) return;
            Transform padre = barra.transform;
            Transform marco = padre.Find(NombreMarcoBarra);
            RectTransform llena = barra.m_bar;
            float alto = llena.rect.height;
            float largo = AnchoGuiBar(barra);
            // A bar counts as a bar only when its full width is more than three times its height.
            // For example, 200x20 passes and 50x20 does not.
            bool esBarra = largo > alto * 3f;
            if (!poner || !esBarra)
            {
                if (marco != null && marco.gameObject.activeSelf) marco.gameObject.SetActive(false);
                return;
            }
            // Nothing is created when the sprite is missing or the bar is at most 1 unit high. Any
            // existing frame is left as it was.
            Sprite marcoArte = SpritesHud.ObtenerConBorde("hud_marco_recurso_vikingo", BordeMarcoBarra);
            if (marcoArte == null || alto <= 1f) return;

            Image img;
            if (marco == null)
            {
                img = HijaImagen(padre, NombreMarcoBarra, marcoArte, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
                img.preserveAspect = false; img.type = Image.Type.Sliced;
                ((RectTransform)img.transform).pivot = Vector2.zero;
                marco = img.transform;
            }
            else img = marco.GetComponent<Image>();
            if (!marco.gameObject.activeSelf) marco.gameObject.SetActive(true);
            // Moving the frame to the last sibling draws it above the fill and the other children.
            if (marco.GetSiblingIndex() != padre.childCount - 1) marco.SetAsLastSibling();
            // Border thickness scales with bar height, so the sprite borders grow or shrink with
            // the bar.
            float escala = alto / HuecoMarcoBarra * GrosorMarcoBarra;
            // Lower-left corner of the fill found from its pivot: x 10, pivot 0.5 and width 200
            // give a left edge of -90.
            float borde0 = llena.localPosition.x - llena.pivot.x * llena.rect.width;
            float base0 = llena.localPosition.y - llena.pivot.y * alto;
            RectTransform rt = (RectTransform)marco;
            Vector3 posN = new Vector3(borde0 - BordeMarcoBarra.x * escala, base0 - BordeMarcoBarra.y * escala, 0f);
            Vector2 tamN = new Vector2(largo + (BordeMarcoBarra.x + BordeMarcoBarra.z) * escala, alto + (BordeMarcoBarra.y + BordeMarcoBarra.w) * escala);
            // Values are compared before assigning so that unchanged frames do not dirty the UI
            // layout on every call.
            if (rt.localPosition != posN) rt.localPosition = posN;
            if (rt.sizeDelta != tamN) rt.sizeDelta = tamN;
            // Set to the inverse of escala so the sliced corners are drawn at the same scale as
            // the padding added around the bar.
            float ppu = 1f / Mathf.Max(0.01f, escala);
            if (img != null && !Mathf.Approximately(img.pixelsPerUnitMultiplier, ppu)) img.pixelsPerUnitMultiplier = ppu;
        }

        /// <summary>
        /// Frame for a health bar turned on its side. The sprite is only used when the bar's right
        /// axis is mostly vertical (|right.y| &gt; 0.7, about 90 degrees of rotation).
        /// </summary>
        private static void MarcoVida(GuiBar barra, bool poner)
        {
            if (barra == null || barra.m_bar == null) return;
            Transform padre = barra.transform;
            Transform marco = padre.Find(NombreMarcoVida);
            Sprite marcoArte = Mathf.Abs(padre.right.y) > 0.7f
                ? SpritesHud.ObtenerConBorde("hud_marco_vida_vikingo", BordeMarcoVida)
                : null;
            // When poner is true but the bar is not rotated, it falls back to the straight
            // MarcoBarra frame.
            if (!poner || marcoArte == null)
            {
                if (marco != null && marco.gameObject.activeSelf) marco.gameObject.SetActive(false);
                if (poner) MarcoBarra(barra, true);
                return;
            }
            RectTransform llena = barra.m_bar;
            float alto = llena.rect.height;
            float largo = AnchoGuiBar(barra);
            if (alto <= 1f || largo <= 1f) return;

            Image img;
            if (marco == null)
            {
                img = HijaImagen(padre, NombreMarcoVida, marcoArte, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
                img.preserveAspect = false; img.type = Image.Type.Sliced;
                RectTransform rtI = (RectTransform)img.transform;
                rtI.pivot = new Vector2(0.5f, 0.5f);
                // A centre pivot plus a -90 degree turn cancels the bar's rotation, so the
                // vertical art lines up with the bar.
                rtI.localRotation = Quaternion.Euler(0f, 0f, -90f);
                marco = img.transform;
            }
            else img = marco.GetComponent<Image>();
            if (!marco.gameObject.activeSelf) marco.gameObject.SetActive(true);
            if (marco.GetSiblingIndex() != padre.childCount - 1) marco.SetAsLastSibling();
            float escala = alto / HuecoMarcoVida * GrosorMarcoVida;
            float borde0 = llena.localPosition.x - llena.pivot.x * llena.rect.width;
            float base0 = llena.localPosition.y - llena.pivot.y * alto;
            RectTransform rt = (RectTransform)marco;
            // The centre of the fill: its lower-left corner plus half its width and height.
            Vector3 posN = new Vector3(borde0 + largo / 2f, base0 + alto / 2f, 0f);
            // Width and height are swapped because the frame is rotated: its width covers the
            // bar's height and its length covers the bar's width.
            Vector2 tamN = new Vector2(alto + (BordeMarcoVida.x + BordeMarcoVida.z) * escala, largo + (BordeMarcoVida.y + BordeMarcoVida.w) * escala);
            if (rt.localPosition != posN) rt.localPosition = posN;
            if (rt.sizeDelta != tamN) rt.sizeDelta = tamN;
            float ppu = 1f / Mathf.Max(0.01f, escala);
            if (img != null && !Mathf.Approximately(img.pixelsPerUnitMultiplier, ppu)) img.pixelsPerUnitMultiplier = ppu;
            Transform barrilla = padre.Find(NombreMarcoBarra);
            // Hides any straight frame left from a fallback so the two frames never show together.
            if (barrilla != null && barrilla.gameObject.activeSelf) barrilla.gameObject.SetActive(false);
        }

        // Busca el icono del estado: "Icon"/"icon" o la primera imagen que no sea nuestra.
        private static Transform IconoDeEstado(Transform estado)
        {
            Transform directo = estado.Find("Icon") ?? estado.Find("icon");
            if (directo != null) return directo;
            for (int i = 0; i < estado.childCount; i++)
            {
                Transform hijo = estado.GetChild(i);
                // Children whose names start with "MT_" are skipped so that images this HUD added
                // are never taken for the game's icon.
                if (hijo.name.StartsWith("MT_")) continue;
                if (hijo.GetComponent<Image>() != null) return hijo;
            }
            return null;
        }

        /// <summary>
        /// Adds or removes a framed child on an icon. The child is removed (deactivated, then
        /// destroyed) when poner is false or no sprite is given. Otherwise it is created once and
        /// re-enabled on later calls.
        /// </summary>
        private static void MarcoAlrededor(Transform icono, string nombre, Sprite sprite, float sobra,
                                          Color color, bool poner)
        {
            Transform marco = icono.Find(nombre);
            if (!poner || sprite == null)
            {
                if (marco != null)
                {
                    if (marco.gameObject.activeSelf) marco.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(marco.gameObject);
                }
                return;
            }
            if (marco == null)
            {
                // Anchors stretch the frame over the icon, and the offsets push it out by sobra
                // times the icon's size. For example, a 32 px icon with sobra 0.1 gets 3.2 px on
                // each side. The offsets are set only when the frame is created.
                Rect r = ((RectTransform)icono).rect;
                float extraX = r.width * sobra;
                float extraY = r.height * sobra;
                Image img = HijaImagen(icono, nombre, sprite,
                    Vector2.zero, Vector2.one,
                    new Vector2(-extraX, -extraY), new Vector2(extraX, extraY));
                img.preserveAspect = false;
                img.color = color;
                // Sliced mode is used only if the sprite has borders; otherwise it draws as a
                // simple stretched image.
                if (sprite.border != Vector4.zero) img.type = Image.Type.Sliced;
                marco = img.transform;
            }
            if (!marco.gameObject.activeSelf) marco.gameObject.SetActive(true);
        }

        private static readonly AccessTools_Desbloqueos Desbloqueos = new AccessTools_Desbloqueos();
        /// <summary>
        /// GetField with no binding flags finds only public instance or static fields and returns
        /// null otherwise.
        /// </summary>
        private static readonly FieldInfo CampoTextoMensaje = typeof(MessageHud).GetField("m_messageText");
        private static readonly FieldInfo CampoIconoMensaje = typeof(MessageHud).GetField("m_messageIcon");
        /// <summary>
        /// Wraps a Harmony accessor for MessageHud's m_unlockMessages list. De returns null instead
        /// of throwing if reading the field fails.
        /// </summary>
        private sealed class AccessTools_Desbloqueos
        {
            private readonly AccessTools.FieldRef<MessageHud, List<GameObject>> _campo =
                AccessTools.FieldRefAccess<MessageHud, List<GameObject>>("m_unlockMessages");
            public List<GameObject> De(MessageHud mh)
            {
                try { return _campo(mh); } catch (Exception) { return null; }
            }
        }
    }

    /// <summary>La letra del texto central del juego, buscada una vez y guardada.</summary>
    internal static class FuenteHud
    {
        /// <summary>
        /// Cache shared by all callers. It stays null until a lookup succeeds.
        /// </summary>
        private static Font _fuente;

        /// <summary>
        /// Returns the cached font when there is one. Otherwise it tries the game font when
        /// Fuentes.Latinas is true, then the built-in LegacyRuntime.ttf, then Arial.ttf. Each
        /// failure is logged under its own key. If every lookup fails it returns null, and the next
        /// call searches again.
        /// </summary>
        public static Font Obtener()
        {
            if (_fuente != null) return _fuente;
            _fuente = Fuentes.Latinas
                ? Fuentes.Primera("AveriaSerifLibre-Bold")
                : null;
            if (_fuente == null)
            {
                try { _fuente = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
                catch (Exception e) { AvisoUnaVez.Log("VisualizadorHud.Fuente:1134", e); }
                if (_fuente == null)
                {
                    try { _fuente = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
                    catch (Exception e) { AvisoUnaVez.Log("VisualizadorHud.Fuente:1135", e); }
                }
            }
            return _fuente;
        }
    }
}
