/*
 * Builds and lays out the mod's own HUD pieces on Unity UI and hides or restores the game's own
 * HUD objects. ColocarBarraPiedra places the stone hotbar art and moves eight existing slot
 * widgets into its logical grid through Bp and BpTam. OcultarValheim reads game HUD objects by
 * field name through reflection and keeps them in _ocultos so RestaurarValheim can switch them
 * back on. CrearValheim and CrearFilaValheim clone the game's hotkey-bar element prefab into a
 * ten-slot skill row. The rest are factories and change-only setters that create anchored
 * RectTransform nodes and avoid reassigning unchanged UI values.
 */
using System.Reflection;
using BepInEx.Configuration;
using PRIRONOR.Core.Barra;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace PRIRONOR.Hud
{
    internal sealed partial class VisualizadorHud : MonoBehaviour
    {
        // Valheim compacto: el interior ya es transparente, así que el único marco
        // visible es el del propio fondo.

        private void ColocarBarraPiedra()
        {
            // The stone art becomes the first sibling under _barra, so it draws behind every slot
            // widget that is placed afterwards.
            var piedra = Imagen("HUD_StoneHotbar", _barra, Bp(28f, 684f), BpTam(BpW, BpH), BarraPiedra, Color.white);
            piedra.raycastTarget = false;
            piedra.transform.SetAsFirstSibling();
            _panelPiedra = piedra.gameObject;
            // Both rectangles are already converted to real units: the upper slot holds the icon
            // and mouse label, and the lower slot holds the item and its count.
            Vector2 arriba = Bp(BpHuecoX, BpArribaAbajo), tamArriba = BpTam(BpHuecoW, 165f);
            Vector2 abajo = Bp(BpHuecoX, BpAbajoAbajo), tamAbajo = BpTam(BpHuecoW, BpAbajoH);
            // Every slot shares the same two rectangles, so all eight widgets of each kind stack
            // on one spot. Each array needs at least eight entries.
            for (int i = 0; i < 8; i++)
            {
                _objetosFondo[i].color = Color.clear;
                // The item icon is inset by 6 units from the slot's corner and shrunk by
                // BordeMarcoY on each axis, so it sits inside the frame art.
                Colocar(_objetos[i].rectTransform, abajo + new Vector2(6f, 6f), tamAbajo - new Vector2(BordeMarcoY, BordeMarcoY));
                ColocarMarcoCasilla(_equipPeque[i].rectTransform, abajo, tamAbajo.y);
                Colocar(_cantObjeto[i].rectTransform, abajo + new Vector2(3f, 3f), new Vector2(tamAbajo.x - 6f, 13f));
                _cantObjeto[i].fontSize = 11;
                Colocar(_altTexto[i].rectTransform, Bp(BpAltX, BpAltAbajo), BpTam(125f, HuecoCaja));
                _altTexto[i].fontSize = 10;
                Colocar(_teclas[i].rectTransform, Bp(BpPestanaX, BpPestanaAbajo), BpTam(BpPestanaW, BajoRotulo));
                _teclas[i].alignment = TextAnchor.MiddleCenter;
                Colocar(_ratones[i].rectTransform, Bp(BpHuecoX, BpY0), new Vector2(tamArriba.x, 16f));
                Colocar(_iconos[i].rectTransform, arriba + new Vector2(6f, 6f), tamArriba - new Vector2(BordeMarcoY, BordeMarcoY));
            }
        }

        /// <summary>
        /// Each flash's alpha is GrosorMarcoBarra times BarraArtes.Destello(i). The colour is only
        /// written when it moves by more than 0.001, so a steady value does not dirty the graphic
        /// on every call.
        /// </summary>
        private void Destellos()
        {
            for (int i = 0; i < _destellos.Length; i++)
            {
                float a = BarraArtes.Destello(i);
                Color c = _destellos[i].color;
                if (Mathf.Abs(c.a - GrosorMarcoBarra * a) > 0.001f) { c.a = GrosorMarcoBarra * a; _destellos[i].color = c; }
            }
        }

        /// <summary>
        /// Hides the game's HUD objects. With soloBarras only the first three reflected fields are
        /// hidden. Otherwise every listed field and every HotkeyBar under the HUD is hidden. The
        /// list is gathered once and then reused, and deactivation is applied again on every call
        /// in case the game turned an object back on.
        /// </summary>
        private void OcultarValheim(bool soloBarras)
        {
            global::Hud hud = global::Hud.instance;
            if (hud == null)
                return;
            // Switching between modes restores the old set first, so objects from the wider mode
            // do not stay hidden after a switch to bars only.
            if (_ocultos.Count > 0 && _ocultosSoloBarras != soloBarras)
                RestaurarValheim();
            _ocultosSoloBarras = soloBarras;
            if (_ocultos.Count == 0)
            {
                // Vale lo que traiga la versión siguiente, viejo o nuevo nombre.
                if (_campos == null)
                {
                    // The FieldInfo lookups are resolved once and cached. A name the Hud type
                    // lacks gives a null entry, which is skipped later by the ?. on GetValue.
                    _campos = new FieldInfo[CamposValheim.Length];
                    const BindingFlags V = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    for (int i = 0; i < CamposValheim.Length; i++)
                        _campos[i] = typeof(global::Hud).GetField(CamposValheim[i], V);
                }
                // Bars-only mode reads just the first three entries of CamposValheim, so that
                // array needs at least three names.
                for (int i = 0; i < (soloBarras ? 3 : _campos.Length); i++)
                {
                    object v = _campos[i]?.GetValue(hud);
                    // A field may hold a component or a GameObject directly. Any other value, or
                    // null, gives g == null and is ignored.
                    GameObject g = v is Component c ? c.gameObject : v as GameObject;
                    if (g != null && !_ocultos.Contains(g))
                        _ocultos.Add(g);
                }
                if (!soloBarras)
                    foreach (HotkeyBar hb in hud.GetComponentsInChildren<HotkeyBar>(true))
                        if (!_ocultos.Contains(hb.gameObject))
                            _ocultos.Add(hb.gameObject);
                // If nothing was found, the list stays empty, so the next call runs the reflection
                // gathering again.
                if (_ocultos.Count == 0)
                    return;
            }
            // Destroyed entries are skipped, and objects that are already inactive are left alone.
            for (int i = 0; i < _ocultos.Count; i++)
                if (_ocultos[i] != null && _ocultos[i].activeSelf)
                    _ocultos[i].SetActive(false);
        }

        /// <summary>
        /// Turns every surviving entry on, whatever its state was before it was hidden, then
        /// empties the list so the next OcultarValheim gathers from scratch.
        /// </summary>
        private void RestaurarValheim()
        {
            for (int i = 0; i < _ocultos.Count; i++)
                if (_ocultos[i] != null)
                    _ocultos[i].SetActive(true);
            _ocultos.Clear();
        }

        /// <summary>
        /// A null entry or KeyCode.None gives an empty label. Mouse3 and Mouse4 are shown as "M4"
        /// and "M5" because Unity counts mouse buttons from Mouse0. Any other key shows its enum
        /// name, for example KeyCode.Q gives "Q".
        /// </summary>
        private static string Raton(ConfigEntry<KeyCode> k) => k == null || k.Value == KeyCode.None ? ""
            : k.Value == KeyCode.Mouse3 ? "M4" : k.Value == KeyCode.Mouse4 ? "M5" : k.Value.ToString();

        /// <summary>
        /// The cast throws if the object's transform is not a RectTransform, so it must only be
        /// used on UI nodes.
        /// </summary>
        private static RectTransform Rt(GameObject o) => (RectTransform)o.transform;
        private static RectTransform Rt(Component c) => (RectTransform)c.transform;

        /// <summary>
        /// Radial360 with fillOrigin 2 starts at the top, and with fillClockwise false it sweeps
        /// counter-clockwise.
        /// </summary>
        private static void Radial(Image i)
        {
            i.type = Image.Type.Filled;
            i.fillMethod = Image.FillMethod.Radial360;
            i.fillOrigin = 2;
            i.fillClockwise = false;
        }

        /// <summary>
        /// Draws four strips of thickness g inside the rectangle, and the corners overlap. For
        /// example, pos (0,0), tam (100,40) and g 2 put the top strip at y 38 and the right strip
        /// at x 98.
        /// </summary>
        private static void Borde(Transform padre, Vector2 pos, Vector2 tam, float g, Color c)
        {
            Imagen("HUD_EdgeB", padre, pos, new Vector2(tam.x, g), SpritesHud.Blanco, c);
            Imagen("HUD_EdgeT", padre, new Vector2(pos.x, pos.y + tam.y - g), new Vector2(tam.x, g), SpritesHud.Blanco, c);
            Imagen("HUD_EdgeL", padre, pos, new Vector2(g, tam.y), SpritesHud.Blanco, c);
            Imagen("HUD_EdgeR", padre, new Vector2(pos.x + tam.x - g, pos.y), new Vector2(g, tam.y), SpritesHud.Blanco, c);
        }

        /// <summary>
        /// Null-safe, and SetActive is only called when the state actually changes.
        /// </summary>
        private static void Activar(GameObject go, bool ver)
        {
            if (go != null && go.activeSelf != ver)
                go.SetActive(ver);
        }

        /// <summary>
        /// A null sprite gets a clear colour, because a UI Image without a sprite would otherwise
        /// draw a solid rectangle. Sprite and colour are only assigned when they differ, which
        /// avoids needless graphic rebuilds.
        /// </summary>
        private static void Poner(Image imagen, Sprite sprite, Color color)
        {
            if (imagen.sprite != sprite)
                imagen.sprite = sprite;
            Color c = sprite == null ? Color.clear : color;
            if (imagen.color != c)
                imagen.color = c;
        }

        /// <summary>
        /// Null becomes an empty string. The reference test is a cheap check for the same instance
        /// before the full string comparison.
        /// </summary>
        private static void Poner(Text t, string texto)
        {
            if (texto == null)
                texto = "";
            if ((object)t.text != (object)texto && t.text != texto)
                t.text = texto;
        }

        /// <summary>
        /// The pivot is zero, so pos sets the node's bottom-left corner relative to its anchors.
        /// SetParent with false keeps the local values that are set next.
        /// </summary>
        private static GameObject Nodo(string nombre, Transform padre, Vector2 aMin, Vector2 aMax, Vector2 pos, Vector2 tam)
        {
            GameObject go = new GameObject(nombre, typeof(RectTransform));
            go.transform.SetParent(padre, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = aMin;
            rt.anchorMax = aMax;
            rt.pivot = Vector2.zero;
            rt.anchoredPosition = pos;
            rt.sizeDelta = tam;
            return go;
        }

        /// <summary>
        /// Both anchors are at the parent's bottom-left corner, so pos is an offset from that
        /// corner and tam is an absolute size.
        /// </summary>
        private static Image Imagen(string nombre, Transform padre, Vector2 pos, Vector2 tam, Sprite sprite, Color color)
        {
            Image img = Nodo(nombre, padre, Vector2.zero, Vector2.zero, pos, tam).AddComponent<Image>();
            img.raycastTarget = false;  // no se come los clics
            img.sprite = sprite;
            img.color = color;
            return img;
        }

        /// <summary>
        /// Overflow on both axes means text never wraps or clips and can spill past tam. The Shadow
        /// adds a dark copy offset 1.5 units right and down.
        /// </summary>
        private static Text Texto(string nombre, Transform padre, Vector2 pos, Vector2 tam, TextAnchor alineado, int tamFuente, Color color)
        {
            GameObject go = Nodo(nombre, padre, Vector2.zero, Vector2.zero, pos, tam);
            UnityEngine.UI.Text t = go.AddComponent<Text>();
            t.raycastTarget = false;
            t.font = FuenteHud.Obtener();
            t.fontSize = tamFuente;
            t.fontStyle = FontStyle.Bold;
            t.alignment = alineado;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.color = color;
            Shadow sh = go.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.85f);
            sh.effectDistance = new Vector2(1.5f, -1.5f);
            return t;
        }

        /// <summary>
        /// Each property asks SpritesHud.Pieza for a pixel rectangle of AtlasCasillas on every
        /// access. HayCasillas uses the first piece as the test that the atlas is available.
        /// </summary>
        private static Sprite CasArte => SpritesHud.Pieza(AtlasCasillas, Ancho1536, 38f, 38f, CasW, CasH);
        private static Sprite CasArteSel => SpritesHud.Pieza(AtlasCasillas, Ancho1536, 416f, 38f, 326f, 314f);
        private static Sprite CasObjeto => SpritesHud.Pieza(AtlasCasillas, Ancho1536, 802f, 38f, 324f, CasH);
        private static Sprite CasObjetoSel => SpritesHud.Pieza(AtlasCasillas, Ancho1536, 1184f, 38f, CasW, CasH);
        private static Sprite CasApagada => SpritesHud.Pieza(AtlasCasillas, Ancho1536, 416f, 394f, 328f, 308f);
        private static Sprite EsquinasEquipado => SpritesHud.Pieza(AtlasCasillas, Ancho1536, 1190f, 396f, 312f, CasH);
        private static Sprite PlacaAlt => SpritesHud.Pieza(AtlasCasillas, Ancho1536, 394f, 792f, 390f, 134f);
        private static Sprite MarcaNoDisponible => SpritesHud.Pieza(AtlasCasillas, Ancho1536, 1276f, 796f, 136f, 134f);
        private static bool HayCasillas => CasArte != null;

        // El marco de la casilla del equipamiento enmarca el hueco con el mismo agarre que el hotbar.
        private static void ColocarMarcoCasilla(RectTransform r, Vector2 huecoPos, float huecoLado)
        {
            float k = huecoLado / CasHw;
            r.anchoredPosition = huecoPos - new Vector2(58f * k, 57f * k);
            r.sizeDelta = new Vector2(CasW * k, CasH * k);
        }

        /// <summary>
        /// When art is shown, unavailability wins over readiness. Without art, only the equipped
        /// flag picks the selected item frame.
        /// </summary>
        private static Sprite MarcoCasilla(bool muestraArte, bool disponible, bool preparada, bool equipado)
        {
            if (muestraArte)
                return !disponible ? CasApagada : preparada ? CasArteSel : CasArte;
            return equipado ? CasObjetoSel : CasObjeto;
        }

        // --- Barra inferior Valheim: 28x684 en 1536x864, y todo se coloca en lógicos y se pasa a reales. ---

        private static Sprite BarraPiedra => SpritesHud.Obtener(AtlasBarraPiedra, 0f, true);
        /// <summary>
        /// Maps logical coordinates, whose y grows downward, to real ones. Bp(BpHuecoX,
        /// BpArribaAbajo) gives (4,4), and a larger logical y gives a smaller real y.
        /// </summary>
        private static Vector2 Bp(float x, float y) => new Vector2(4f + (x - BpHuecoX) * BpK, 4f + (BpArribaAbajo - y) * BpK);
        /// <summary>
        /// Only scales by BpK, with no offset or flip, because sizes do not depend on the origin.
        /// </summary>
        private static Vector2 BpTam(float w, float h) => new Vector2(w * BpK, h * BpK);

        // --- Tarjetas de la rueda ---

        private static Sprite Tarjeta => SpritesHud.Pieza(AtlasTarjetas, Ancho1536, 28f, 54f, 348f, 506f, BordeTarjeta);
        private static Sprite TarjetaManto => SpritesHud.Pieza(AtlasTarjetas, Ancho1536, 408f, 54f, 344f, 508f, BordeTarjeta);
        private static Sprite TarjetaMano => SpritesHud.Pieza(AtlasTarjetas, Ancho1536, 790f, 54f, 344f, 508f, BordeTarjeta);
        private static Sprite AnilloFondo => SpritesHud.Pieza(AtlasTarjetas, Ancho1536, 14f, 582f, 360f, 368f);
        private static Sprite AnilloAzul => SpritesHud.Pieza(AtlasTarjetas, Ancho1536, BpAltArriba, 582f, 360f, 368f);
        private static Sprite AnilloNaranja => SpritesHud.Pieza(AtlasTarjetas, Ancho1536, 782f, 582f, 364f, 368f);
        /// <summary>
        /// The slice borders 42 and 21 match the fill offset that CargaTarjeta uses inside this
        /// 360-wide rail.
        /// </summary>
        private static Sprite CarrilCarga => SpritesHud.Pieza(AtlasTarjetas, Ancho1536, 1162f, 634f, 360f, 76f, new Vector4(42f, 24f, 42f, 21f));
        private static Sprite RellenoCarga => SpritesHud.Pieza(AtlasTarjetas, Ancho1536, 1230f, 744f, 220f, BordeMarcoY);
        /// <summary>
        /// Both the card and ring backgrounds must load before the card visuals are usable.
        /// </summary>
        private static bool HayTarjetas => Tarjeta != null && AnilloFondo != null;

        /// <summary>
        /// Sliced with a multiplier of 4.2, so the border slices are drawn at 1/4.2 of their pixel
        /// size while the centre stretches to ancho by AltoTarjeta.
        /// </summary>
        private static Image FondoTarjeta(string nombre, Transform padre, float ancho, Sprite sprite)
        {
            Image img = Imagen(nombre, padre, Vector2.zero, new Vector2(ancho, AltoTarjeta), sprite, Color.white);
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = 4.2f;
            return img;
        }

        /// <summary>
        /// Puts a background ring and a coloured ring on the same square centred on centro. The
        /// coloured ring is created second, so it draws on top. It is returned so that callers can
        /// drive its fillAmount, which sweeps clockwise from the top.
        /// </summary>
        private static Image Anillo(string nombre, Transform padre, Vector2 centro, float lado, Sprite color)
        {
            Imagen(nombre + "Back", padre, centro - new Vector2(lado, lado) / 2f, new Vector2(lado, lado), AnilloFondo, Color.white).preserveAspect = true;
            Image img = Imagen(nombre, padre, centro - new Vector2(lado, lado) / 2f, new Vector2(lado, lado), color, Color.white);
            img.preserveAspect = true;
            img.type = Image.Type.Filled;
            img.fillMethod = Image.FillMethod.Radial360;
            img.fillOrigin = 2;                                  // arriba
            img.fillClockwise = true;                            // y gira a la derecha
            return img;
        }

        /// <summary>
        /// The rail keeps the 360:76 ratio of its art, and the fill is laid out in the same
        /// 360-wide units scaled by k. For example, ancho 180 gives alto 38 and k 0.5, with the
        /// fill at pos plus (21, 10.5) and size 136.5 by 15.5.
        /// </summary>
        private static Image CargaTarjeta(string nombre, Transform padre, Vector2 pos, float ancho)
        {
            float alto = ancho * 76f / 360f;
            Image raiz = Imagen(nombre + "Rail", padre, pos, new Vector2(ancho, alto), CarrilCarga, Color.white);
            raiz.type = Image.Type.Sliced;
            // Setting the multiplier to 360/ancho scales the rail's slice borders together with
            // its width.
            raiz.pixelsPerUnitMultiplier = 360f / ancho;
            float k = ancho / 360f;
            Image img = Imagen(nombre, padre, pos + new Vector2(42f * k, 21f * k), new Vector2(273f * k, 31f * k), RellenoCarga, Color.white);
            img.type = Image.Type.Filled;
            img.fillMethod = Image.FillMethod.Horizontal;
            return img;
        }

        private static Sprite PanelResumen => SpritesHud.Pieza(AtlasMagia, Ancho1536, VhHuecoUtil, 122f, 736f, 332f, new Vector4(72f, 72f, 72f, 72f));
        private static Sprite PanelMarco => SpritesHud.Pieza(AtlasMagia, Ancho1536, VhHuecoUtil, 598f, 738f, 336f, new Vector4(72f, 72f, 72f, 72f));
        private static Sprite CarrilProgreso => SpritesHud.Pieza(AtlasMagia, Ancho1536, 800f, 712f, 706f, 62f, new Vector4(60f, Margen, 60f, Margen));
        private static Sprite RellenoProgreso => SpritesHud.Pieza(AtlasMagia, Ancho1536, 866f, 812f, BpH, BordeMarcoY);
        private static Sprite PiedraMarco => SpritesHud.Pieza(AtlasPiedra, Ancho2172, 0f, 235f, 1080f, 245f, new Vector4(132f, 65f, 132f, 73f));
        private static Sprite PiedraFondo => SpritesHud.Pieza(AtlasPiedra, Ancho2172, 1100f, 280f, 1065f, BpHuecoW, new Vector4(CajaObjeto, CajaObjeto, CajaObjeto, CajaObjeto));
        /// <summary>
        /// Resizes the spell detail panel to fit its description text, and skips all work when the
        /// description equals the one last measured.
        /// </summary>
        private void AjustarDetalle(string descripcion)
        {
            if (descripcion == _descripcionMedida)
                return;
            _descripcionMedida = descripcion;
            float w = 376f;
            TextGenerationSettings cfg = _hechizoDescripcion.GetGenerationSettings(new Vector2(w, 0f));
            // The preferred height is measured at the fixed width of 376, and dividing by
            // pixelsPerUnit turns generator pixels into layout units.
            float alto = _hechizoDescripcion.cachedTextGeneratorForLayout.GetPreferredHeight(descripcion ?? "", cfg) / _hechizoDescripcion.pixelsPerUnit;
            // The panel height is kept between 96 and 360 whatever the text length, so very long
            // descriptions overflow the panel rather than growing it further.
            float total = Mathf.Clamp(HuecoCasilla + alto + VhHuecoUtil, 96f, 360f);
            _altoDetalleMedido = total;

            Colocar(Rt(_hechizoDetalle), new Vector2(0f, 144f), new Vector2(AnchoHechizo, total));
            if (_detalleFondo != null) _detalleFondo.rectTransform.sizeDelta = new Vector2(404f, total - 16f);
            if (_detalleMarco != null) _detalleMarco.rectTransform.sizeDelta = new Vector2(AnchoHechizo, total);
            // With zero pivots, positions count from the bottom, so total minus CajaObjeto keeps
            // the damage and cooldown labels pinned near the top as the height changes.
            Colocar(_hechizoDano.rectTransform, new Vector2(VhLadoToki, total - CajaObjeto), new Vector2(CasHh, Margen));
            Colocar(_hechizoTipoEspera.rectTransform, new Vector2(278f, total - CajaObjeto), new Vector2(120f, Margen));
            Colocar(_hechizoDescripcion.rectTransform, new Vector2(VhLadoToki, VhHuecoUtil), new Vector2(w, total - 66f));
        }

        // --- PERIFÉRICO Valheim: referenciamos sus casillas y le colocamos lo nuestro. ---

        private bool CrearValheim()
        {
            global::Hud hud = global::Hud.instance;
            if (hud == null)
                return false;
            if (_vhBarra == null)
                _vhBarra = hud.GetComponentInChildren<HotkeyBar>(true);
            if (_vhBarra == null || _vhBarra.m_elementPrefab == null)
                return false;
            if (_vhFila == null)
                CrearFilaValheim();
            // The touki element is created only when the game exposes an eitr bar root.
            if (_vhToki == null && hud.m_eitrBarRoot != null)
                CrearTokiValheim(hud);
            return _vhFila != null;
        }

        // Fila espejo de la hotkey bar: sus elementos del prefab serán las casillas de
        // las habilidades.
        private void CrearFilaValheim()
        {
            RectTransform raiz = (RectTransform)_vhBarra.transform;
            _vhEspacio = _vhBarra.m_elementSpace;
            GameObject go = new GameObject("MT_SkillRow", typeof(RectTransform), typeof(CanvasGroup));
            _vhFila = (RectTransform)go.transform;
            _vhFila.SetParent(raiz.parent, false);
            _vhFila.anchorMin = raiz.anchorMin;
            _vhFila.anchorMax = raiz.anchorMax;
            _vhFila.pivot = raiz.pivot;
            _vhFila.sizeDelta = raiz.sizeDelta;
            _vhFila.localScale = raiz.localScale;
            _vhFilaGrupo = go.GetComponent<CanvasGroup>();
            _vhFilaGrupo.blocksRaycasts = false;
            _vhFilaGrupo.interactable = false;

            _vhBarraGrupo = _vhBarra.GetComponent<CanvasGroup>() ?? _vhBarra.gameObject.AddComponent<CanvasGroup>();
            for (int i = 0; i < 10; i++)
            {
                GameObject el = Instantiate(_vhBarra.m_elementPrefab, _vhFila);
                el.name = "MT_Skill_" + (i + 1);
                // Slots are spaced by the game's element spacing, with an extra VhHuecoUtil gap
                // before the last two. For example, slot index 8 sits at 8 × _vhEspacio +
                // VhHuecoUtil.
                el.transform.localPosition = new Vector3(i * _vhEspacio + (i >= 8 ? VhHuecoUtil : 0f), 0f, 0f);
                Button boton = el.GetComponent<Button>();
                if (boton != null)
                {
                    Graphic objetivo = boton.targetGraphic;
                    // The Button is removed so that the clones never react to input, and its
                    // target graphic is tinted at once to VhPergamino so no hover or press tint
                    // remains.
                    DestroyImmediate(boton);
                    if (objetivo != null)
                    {
                        objetivo.CrossFadeColor(VhPergamino, 0f, true, true);
                        objetivo.raycastTarget = false;
                    }
                }
                _vhCasilla[i] = el;
                // Child parts are found by the prefab's child names. A missing child leaves a null
                // slot entry, which later steps check before use.
                _vhIcono[i] = el.transform.Find("icon")?.GetComponent<Image>();
                _vhTecla[i] = el.transform.Find("binding")?.GetComponent<TMP_Text>();
                _vhCant[i] = el.transform.Find("amount")?.GetComponent<TMP_Text>();
                _vhEquipado[i] = el.transform.Find("equiped")?.gameObject;
                Apagar(el.transform.Find("durability"));
                Apagar(el.transform.Find("queued"));
                Apagar(el.transform.Find("selected"));
                if (_vhIcono[i] != null)
                {
                    // The dark cooldown overlay copies the icon's rect and is placed right after
                    // it, so it draws over the icon. It starts at fillAmount 0, which means no
                    // darkening.
                    GameObject oscura = new GameObject("MT_Cooldown", typeof(RectTransform), typeof(Image));
                    RectTransform rt = (RectTransform)oscura.transform;
                    rt.SetParent(_vhIcono[i].transform.parent, false);
                    RectTransform ic = _vhIcono[i].rectTransform;
                    rt.anchorMin = ic.anchorMin;
                    rt.anchorMax = ic.anchorMax;
                    rt.pivot = ic.pivot;
                    rt.anchoredPosition = ic.anchoredPosition;
                    rt.sizeDelta = ic.sizeDelta;
                    rt.SetSiblingIndex(_vhIcono[i].transform.GetSiblingIndex() + 1);
                    Image lluvia = oscura.GetComponent<Image>();
                    lluvia.sprite = SpritesHud.Blanco;
                    lluvia.color = new Color(0f, 0f, 0f, 0.62f);
                    lluvia.raycastTarget = false;
                    lluvia.type = Image.Type.Filled;
                    lluvia.fillMethod = Image.FillMethod.Radial360;
                    lluvia.fillOrigin = 2;   // arriba
                    lluvia.fillClockwise = false;
                    lluvia.fillAmount = 0f;
                    _vhEspera[i] = lluvia;
                }
                if (_vhTecla[i] != null)
                {
                    if (i == 0)
                    {
                        // The first slot's key colour and outline are saved, so the help label can
                        // match the game's own style.
                        _vhColorTeclaJuego = _vhTecla[i].color;
                        _vhContornoTeclaJuego = _vhTecla[i].outlineWidth;
                    }
                    _vhTecla[i].text = "";
                }
                if (_vhCant[i] != null)
                    _vhCant[i].text = "";
                Sprite borde = SpritesHud.BordeRedondeado;
                if (borde != null && _vhIcono[i] != null)
                {
                    Image marco = HijaImagen(el.transform, "MT_Frame", borde, Vector2.zero, Vector2.one,
                        new Vector2(0f, 0f), new Vector2(0f, 0f));
                    marco.preserveAspect = false;
                    marco.type = Image.Type.Sliced;
                    marco.color = VhMarcoNormal;
                    // Sibling index 0 puts the rounded frame behind every other part of the slot.
                    marco.transform.SetSiblingIndex(0);   // detrás del icono
                    _vhMarco[i] = marco;
                }
                _vhModo[i] = HijaImagen(el.transform, "MT_CastMode", null, Vector2.zero, Vector2.zero, new Vector2(1f, 1f), new Vector2(29f, 29f));
                _vhMarcaToki[i] = HijaImagen(el.transform, "MT_ToukiMark", null, Vector2.one, Vector2.one, new Vector2(-23f, -23f), new Vector2(-1f, -1f));
                // The cast-mode, touki and charged markers are created hidden and are shown only
                // when later code enables them.
                _vhModo[i].gameObject.SetActive(false);
                _vhMarcaToki[i].gameObject.SetActive(false);
                _vhCargada[i] = HijaImagen(el.transform, "MT_Charged", SpritesHud.Obtener("hud_charged_mark", 0f, true),
                    new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-10f, -12f), new Vector2(10f, 8f));
                _vhCargada[i].gameObject.SetActive(false);
            }
            // Clon de una tecla con la tipografía habitual.
            if (_vhTecla[0] != null)
            {
                // Cloning the first key label keeps the game's font for the help text. It is
                // anchored top-left, spans eight slots and does not wrap.
                GameObject clon = Instantiate(_vhTecla[0].gameObject, _vhFila);
                clon.name = "MT_SkillRowHelp";
                _vhAyuda = clon.GetComponent<TMP_Text>();
                _vhAyuda.color = _vhColorTeclaJuego;
                _vhAyuda.outlineWidth = _vhContornoTeclaJuego;
                _vhAyuda.fontStyle &= ~FontStyles.Bold;
                RectTransform rt = (RectTransform)clon.transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
                rt.sizeDelta = new Vector2(8f * _vhEspacio, Margen);
                _vhAyuda.alignment = TextAlignmentOptions.TopLeft;
                _vhAyuda.enableWordWrapping = false;
                _vhAyuda.text = "";
            }
        }

        /// <summary>
        /// Null-safe helper used for prefab children that may not exist.
        /// </summary>
        private static void Apagar(Transform t) { if (t != null) t.gameObject.SetActive(false); }
    }
}
