using System.Collections.Generic;
using PRIRONOR.Core;
using PRIRONOR.Core.Barra;
using PRIRONOR.Core.Interfaz;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Hud
{
    internal sealed partial class VisualizadorHud : MonoBehaviour
    {
        // --- Sprites de Valheim ----------------------------------------------

        // Imagen hija de un padre: anclada dentro de él, sin raycast.
        // Todos los sprites de realce (marco, resaltado) nacen igual.
        private static Image HijaImagen(Transform padre, string nombre, Sprite sprite, Vector2 anclaMin, Vector2 anclaMax, Vector2 desdeMin, Vector2 desdeMax)
        {
            GameObject go = new GameObject(nombre, typeof(RectTransform), typeof(Image));
            RectTransform rt = (RectTransform)go.transform;
            // worldPositionStays = false, so the anchors and offsets set next are relative to the
            // parent.
            rt.SetParent(padre, false);
            rt.anchorMin = anclaMin;
            rt.anchorMax = anclaMax;
            rt.offsetMin = desdeMin;
            rt.offsetMax = desdeMax;
            Image img = go.GetComponent<Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            img.raycastTarget = false;
            return img;
        }

        // Lo equipado se marca: marco dorado, resaltado y color de pergamino
        // propio en lo que el jugador lleva puesto; el resto, el marco normal.
        private void MarcarEquipadosValheim()
        {
            Transform padre = _vhBarra.transform;
            for (int i = 0; i < padre.childCount; i++)
            {
                Transform casilla = padre.GetChild(i);
                Transform frame = casilla.Find("MT_Frame");
                // Only slots that DecorarBarraValheim framed and left on are touched. The rest
                // keep Valheim's own look.
                if (frame == null || !frame.gameObject.activeSelf) continue; // casilla sin decorar
                Transform eq = casilla.Find("equiped");
                bool equipada = eq != null && eq.gameObject.activeSelf;

                // El marco de cada pieza: dorado si está equipada.
                Image mf = frame.GetComponent<Image>();
                Color colorM = equipada ? VhMarcoPreparada : VhMarcoNormal;
                // Colours are written only when they differ, so a repaint every frame does not
                // dirty the graphics.
                if (mf != null && mf.color != colorM) mf.color = colorM;

                Elegido(casilla, equipada);

                // El pergamino del botón: su color según esté equipada o no.
                Button bt = casilla.GetComponent<Button>();
                if (bt != null && bt.targetGraphic != null)
                {
                    Color c = equipada ? VhPergaminoEquipado : VhPergamino;
                    // The ColorBlock tint is combined with the graphic's own colour. Keeping the
                    // graphic white makes the parchment colour show exactly.
                    if (bt.targetGraphic.color != Color.white) bt.targetGraphic.color = Color.white;
                    ColorBlock col = bt.colors;
                    // Only normalColor is compared because the three colours are always set
                    // together here.
                    if (col.normalColor != c)
                    {
                        col.normalColor = c;
                        col.highlightedColor = c;
                        col.selectedColor = c;
                        bt.colors = col;
                    }
                }
            }
        }
        private void PonerColorMarco(int i, bool dorado)
        {
            Image frame = _vhMarco[i];
            if (frame == null) return;
            Color c = dorado ? VhMarcoPreparada : VhMarcoNormal;
            if (frame.color != c) frame.color = c;
            // The frame's parent is the slot, so the highlight is added to the slot itself.
            Elegido(frame.transform.parent, dorado);
        }

        // Resaltado de la casilla elegida: uno por pieza, hijo de la pieza.
        // Se crea al encenderse por primera vez y se pone encima del icono.
        private static void Elegido(Transform casilla, bool on)
        {
            if (casilla == null) return;
            Transform sel = casilla.Find("MT_Selected");
            if (sel == null)
            {
                // When turning off, or when there is no sprite, nothing is created. MT_Selected
                // exists only after its first time on.
                if (!on || SpritesHud.BordeElegido == null) return;   // ni enciende ni crea
                // Un poco más grande que la casilla.
                Image img = HijaImagen(casilla, "MT_Selected", SpritesHud.BordeElegido,
                    Vector2.zero, Vector2.one, new Vector2(-6f, -6f), new Vector2(6f, 6f));
                img.preserveAspect = false;
                // HijaImagen turns preserveAspect on. It is switched off here so the sliced border
                // stretches to the slot.
                img.type = Image.Type.Sliced;
                img.color = OroElegido;
                sel = img.transform;
            }
            if (sel.gameObject.activeSelf != on)
            {
                sel.gameObject.SetActive(on);
                // Being the last sibling draws it after, and so above, the icon.
                if (on) sel.SetAsLastSibling(); // encima del icono
            }
        }
        private static void PonerMarca(Image img, Sprite s)
        {
            if (img == null) return;
            Activar(img.gameObject, s != null);
            // With no sprite the image is hidden and keeps its previous sprite.
            if (s != null && img.sprite != s) img.sprite = s;
        }

        // Ruta del transform bajo la raíz, con '/'. Enlaza hijos de barras gemelas
        // (la original y su clon) que comparten ruta.
        private static string Ruta(Transform t, Transform raiz)
        {
            string r = t.name;
            // The loop stops below raiz so the root's own name is left out. That gives a path
            // Transform.Find can resolve on the clone, whose root has another name.
            while (t.parent != null && t.parent != raiz)
            {
                t = t.parent;
                r = t.name + "/" + r;
            }
            return r;
        }

        // Barra del Toki: clon de la barra del Eitr de Valheim, al lado de ella.
        // Se le quitan los Animator, se enlazan sus barras rápida y lenta y su
        // texto por la misma ruta que en la original, y se pintan con los
        // colores del Toki.
        private void CrearTokiValheim(global::Hud hud)
        {
            _vhEitr = hud.m_eitrBarRoot;
            // Instantiating with the Eitr bar's parent places the clone beside it in the same
            // layout.
            GameObject go = UnityEngine.Object.Instantiate(_vhEitr.gameObject, _vhEitr.parent);
            go.name = "MT_ToukiBar";
            // Animators copied from the Eitr bar would keep driving the clone and override the
            // scale and alpha set next. DestroyImmediate removes them at once.
            foreach (Animator an in go.GetComponentsInChildren<Animator>(true))
                UnityEngine.Object.DestroyImmediate(an);
            _vhToki = (RectTransform)go.transform;
            // The clone copies the original's current scale and alphas, which may be
            // mid-animation. Both are reset to fully shown.
            _vhToki.localScale = Vector3.one;
            foreach (CanvasGroup g in go.GetComponentsInChildren<CanvasGroup>(true)) g.alpha = 1f;
            _vhTokiGrupo = go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
            // The Toki bar must not catch clicks meant for the game.
            _vhTokiGrupo.blocksRaycasts = false;
            // Nace apagada.
            _vhTokiGrupo.alpha = 0f;

            // Las barras y el valor: el clon se enlaza por su ruta dentro de la
            // barra de Valheim.
            if (hud.m_eitrBarFast != null)
                _vhTokiRapida = go.transform.Find(Ruta(hud.m_eitrBarFast.transform, _vhEitr))?.GetComponent<global::GuiBar>();
            if (hud.m_eitrBarSlow != null)
                _vhTokiLenta = go.transform.Find(Ruta(hud.m_eitrBarSlow.transform, _vhEitr))?.GetComponent<global::GuiBar>();
            if (hud.m_eitrText != null)
                _vhTokiTexto = go.transform.Find(Ruta(hud.m_eitrText.transform, _vhEitr))?.GetComponent<TMP_Text>();

            _vhTokiRapida?.SetColor(TokiColor);
            _vhTokiLenta?.SetColor(TokiLento);

            foreach (Image im in go.GetComponentsInChildren<Image>(true)) im.raycastTarget = false;
        }

        private void ActivarValheim(bool ver)
        {
            // La fila se enciende o se apaga; al apagarse, la barra del Toki se
            // oculta y la barra de Valheim vuelve a su aspecto original.
            if (_vhFila != null) _vhFila.gameObject.SetActive(ver);
            // Turning on does not show the Toki bar here; only the off path touches it.
            if (_vhToki != null && !ver) _vhToki.gameObject.SetActive(false);
            if (_vhBarraGrupo != null && !ver) _vhBarraGrupo.alpha = 1f;
            // Turning off restores the decorated bar, the pieces and the key labels to Valheim's
            // originals.
            if (!ver) { DecorarBarraValheim(false); DecorarPiezasValheim(false); RestaurarTeclasValheim(); }

            // Los mensajes vuelven a su sitio original.
            if (!ver)
            {
                if (_vhMensaje != null) _vhMensaje.anchoredPosition = _vhMensajeOriginal;
                if (_vhIconoMensaje != null) _vhIconoMensaje.anchoredPosition = _vhIconoOriginal;
            }
        }

        // Las teclas de la barra vuelven a sus números.
        private void RestaurarTeclasValheim()
        {
            if (_vhBarra == null) return;
            // The recorded labels for the eight slots are cleared, then every slot is written back
            // to its number.
            for (int i = 0; i < 8; i++) _vhTeclaPuesta[i] = null;
            PonerTeclasValheim(null);
        }

        // La barra de Valheim decorada: un marco detrás de cada pieza, el color
        // de pergamino en su botón y la tipografía del HUD en la tecla y la
        // cantidad. Con poner = false se devuelve todo a lo original.
        private void DecorarBarraValheim(bool poner)
        {
            if (_vhBarra == null) return;
            Sprite sBorde = SpritesHud.BordeRedondeado;
            Transform padre = _vhBarra.transform;
            for (int i = 0; i < padre.childCount; i++)
            {
                Transform casilla = padre.GetChild(i);
                // Children without an "icon" child are not item slots and are left alone.
                if (casilla.Find("icon") == null) continue; // no es una pieza
                // El marco, hijo de la pieza real, detrás del icono. Si ya está,
                // sólo se enciende o se apaga.
                Transform frame = casilla.Find("MT_Frame");
                if (poner && frame == null && sBorde != null)
                {
                    Image img = HijaImagen(casilla, "MT_Frame", sBorde,
                        Vector2.zero, Vector2.one, new Vector2(-0f, -0f), new Vector2(0f, 0f));
                    img.preserveAspect = false;
                    img.type = Image.Type.Sliced;
                    img.color = VhMarcoNormal;
                    // Sibling index 0 draws the frame behind the icon.
                    img.transform.SetSiblingIndex(0);
                    frame = img.transform;
                }
                if (frame != null && frame.gameObject.activeSelf != poner) frame.gameObject.SetActive(poner);

                // El pergamino del botón: un color para normal, resaltado y
                // seleccionado. Los colores originales se guardan para volver.
                Button bt = casilla.GetComponent<Button>();
                if (bt != null)
                {
                    int id = bt.GetInstanceID();
                    // Original colours are saved only once per button instance. Repeated
                    // decorating neither overwrites them with parchment nor reapplies.
                    if (poner && !_vhColoresOriginales.ContainsKey(id))
                    {
                        _vhColoresOriginales[id] = bt.colors;
                        ColorBlock cb = bt.colors;
                        cb.normalColor = VhPergamino;
                        cb.highlightedColor = VhPergamino;
                        cb.selectedColor = VhPergamino;
                        cb.colorMultiplier = 1f;
                        bt.colors = cb;
                    }
                    else if (!poner && _vhColoresOriginales.TryGetValue(id, out ColorBlock orig))
                    {
                        bt.colors = orig;
                        // The saved entry is removed so the next decoration saves fresh originals.
                        _vhColoresOriginales.Remove(id);
                    }
                }

                // Tecla (= binding) y cantidad: tipografía y tono del HUD.
                Rotular(casilla.Find("binding")?.GetComponent<TMP_Text>(), poner, false, true);
                Rotular(casilla.Find("amount")?.GetComponent<TMP_Text>(), poner, false, false);
            }
        }

        // Fuente, material y colores de los textos de los estados del juego
        // (nombre y tiempo), sacados de su plantilla una sola vez.
        private bool FuenteEstados()
        {
            // After one search the cached result is returned, even if it failed. While the Hud or
            // its template is missing, the search is not marked done and is retried later.
            if (_vhFuenteBuscada) return _vhFuente != null;
            RectTransform plantilla = global::Hud.instance != null ? global::Hud.instance.m_statusEffectTemplate : null;
            if (plantilla == null) return false;
            _vhFuenteBuscada = true;
            TMP_Text nombre = null;
            TMP_Text tiempo = null;
            foreach (TMP_Text t in plantilla.GetComponentsInChildren<TMP_Text>(true))
            {
                string n = t.name.ToLowerInvariant();
                // The first text named like a timer becomes the time, and continue keeps it from
                // also becoming the name.
                if (tiempo == null && (n.Contains("time") || n.Contains("timer")))
                {
                    tiempo = t;
                    continue;
                }
                if (nombre == null && n.Contains("name")) nombre = t;
            }
            // If only one of the two is found, it serves for both. With neither there is no font.
            if (nombre == null) nombre = tiempo;
            if (tiempo == null) tiempo = nombre;
            if (nombre == null) return false;
            _vhFuente = nombre.font;
            _vhMaterial = nombre.fontSharedMaterial;
            _vhColorNombre = nombre.color;
            _vhMaterialTiempo = tiempo.fontSharedMaterial;
            _vhColorTiempo = tiempo.color;
            return _vhFuente != null;
        }

        // La fuente de las teclas, buscada una sola vez entre las cargadas.
        private TMP_FontAsset FuenteTecla()
        {
            if (_vhFuenteTeclaBuscada) return _vhFuenteTecla;
            _vhFuenteTeclaBuscada = true;
            // FindObjectsOfTypeAll also finds loaded assets that are not in the scene. If nothing
            // matches, the key font stays null for good and key labels use the HUD font.
            foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (f != null && f.name.StartsWith("AveriaSerifLibre-Bold"))
                {
                    _vhFuenteTecla = f;
                    break;
                }
            }
            return _vhFuenteTecla;
        }

        // Aplica al texto la tipografía del HUD (o la de las teclas, en negrita y
        // blanco) guardando su estilo original; con poner = false lo restaura.
        private void Rotular(TMP_Text t, bool poner, bool cantidad, bool tecla = false)
        {
            if (t == null) return;
            int id = t.GetInstanceID();
            if (poner)
            {
                // Without the status font nothing changes and no original is recorded.
                if (!FuenteEstados()) return;
                // Only the first call records the style, so repeated calls keep the true original
                // and not an already styled one.
                if (!_vhEstiloOriginal.ContainsKey(id))
                    _vhEstiloOriginal[id] = new EstiloTexto { Fuente = t.font, Material = t.fontSharedMaterial, Color = t.color, Contorno = t.outlineWidth, Estilo = t.fontStyle };
                TMP_FontAsset ft = tecla ? FuenteTecla() : null;
                if (ft != null)
                {
                    if (t.font != ft)
                    {
                        t.font = ft;
                        t.fontSharedMaterial = ft.material;
                    }
                    if (t.color != Color.white) t.color = Color.white;
                    // Bold is added to the existing style. The saved Estilo brings the old style
                    // back.
                    t.fontStyle |= FontStyles.Bold;
                    return;
                }
                Material mat = cantidad ? _vhMaterialTiempo : _vhMaterial;
                if (t.font != _vhFuente) t.font = _vhFuente;
                if (mat != null && t.fontSharedMaterial != mat) t.fontSharedMaterial = mat;
                Color col = cantidad ? _vhColorTiempo : _vhColorNombre;
                if (t.color != col) t.color = col;
                t.fontStyle &= ~FontStyles.Bold;
                return;
            }
            // Only texts with a recorded style are restored. Removing the entry lets a later
            // decoration record again.
            if (_vhEstiloOriginal.TryGetValue(id, out EstiloTexto orig))
            {
                t.font = orig.Fuente;
                t.fontSharedMaterial = orig.Material;
                t.color = orig.Color;
                t.outlineWidth = orig.Contorno;
                t.fontStyle = orig.Estilo;
                _vhEstiloOriginal.Remove(id);
            }
        }

        private void PonerTeclasValheim(bool[] conArte)
        {
            Transform padre = _vhBarra.transform;
            for (int i = 0; i < padre.childCount; i++)
            {
                Transform casilla = padre.GetChild(i);
                // The slot comes from x position over spacing. For example, x = 140 with spacing
                // 70 gives slot 2. Max(1) keeps a zero spacing from dividing by zero. Children
                // outside 0..7 are skipped.
                int slot = Mathf.RoundToInt(casilla.localPosition.x / Mathf.Max(1f, _vhEspacio));
                if (slot < 0 || slot >= 8) continue;
                TMP_Text rotulo = casilla.Find("binding")?.GetComponent<TMP_Text>();
                // With a gamepad active the labels are left as the game set them.
                if (rotulo == null || ZInput.IsGamepadActive()) continue;
                // Slots holding an art get the Alt label unless PoderesConAlt is set. Everything
                // else gets its number.
                string s = conArte != null && conArte[slot] && !BarraArtes.PoderesConAlt ? AltN[slot] : NumN[slot];
                // Wrapping off lets a longer label overflow on one line instead of breaking.
                if (rotulo.enableWordWrapping) { rotulo.enableWordWrapping = false; rotulo.overflowMode = TextOverflowModes.Overflow; }
                if (rotulo.text != s) rotulo.text = s;
            }
        }

        // --- Pintado ---------------------------------------------------------

        private void PintarValheim()
        {
            if (!CrearValheim()) return;
            _vhFila.gameObject.SetActive(true);

            // La fila, debajo de la barra de Valheim.
            RectTransform barra = (RectTransform)_vhBarra.transform;
            // The row sits one slot spacing plus 14 below the Valheim bar.
            _vhFila.anchoredPosition = barra.anchoredPosition - new Vector2(0f, _vhEspacio + 14f);
            MarcarEquipadosValheim();

            bool conFila = _estado.BarraArtesVisible && !_estado.Libre;
            bool modoA = BarraArtes.ModoObjeto(); // modo A: la barra de artes se atenúa; el juego al frente
            bool altA = BarraArtes.PoderesConAlt;

            bool conArte = false;
            for (int i = 0; i < 8; i++)
            {
                CasillaHud c = _estado.Casillas[i];
                bool mg = conFila && c.EsArte && c.Icono != null;
                _vhConArte[i] = mg;
                conArte |= mg;
                Activar(_vhCasilla[i], mg);
                if (mg)
                {
                    if (_vhIcono[i] != null)
                    {
                        Activar(_vhIcono[i].gameObject, mg);
                        if (mg)
                        {
                            if (_vhIcono[i].sprite != c.Icono) _vhIcono[i].sprite = c.Icono;
                            // No disponible: el icono se atenúa.
                            Color col = c.Disponible ? Color.white : new Color(0.5f, 0.5f, 0.5f, 0.8f);
                            if (_vhIcono[i].color != col) _vhIcono[i].color = col;
                        }
                    }
                    if (_vhEspera[i] != null) _vhEspera[i].fillAmount = mg ? c.Espera : 0f;
                    // The equipped marker is only used for slots with no frame. Framed slots show
                    // equipped through the frame colour.
                    if (_vhEquipado[i] != null) Activar(_vhEquipado[i], mg && c.Cargada && _vhMarco[i] == null);
                    PonerColorMarco(i, c.Cargada);
                    if (_vhCargada[i] != null) Activar(_vhCargada[i].gameObject, false);
                    PonerMarca(_vhModo[i], c.Modo);
                    PonerMarca(_vhMarcaToki[i], c.Toki);
                    PonerTmp(_vhTecla[i], altA ? AltN[i] : c.Tecla);
                    if (_vhTecla[i] != null) _vhTecla[i].alpha = mg ? 1f : GrosorMarcoVida;
                    // A mouse button is shown in the amount text. A keyboard key stays in the key
                    // label.
                    PonerTmp(_vhCant[i], c.Raton && mg ? (c.Boton == 1 ? Raton(MTKeys.BotonBarra1) : Raton(MTKeys.BotonBarra2)) : ""); // ratón, teclado sigue en la tecla
                }
            }

            bool pasoS = _estado.PasoVisible;
            Activar(_vhCasilla[8], pasoS);
            if (pasoS)
            {
                bool listo = _estado.PasoEspera <= 0f;
                PonerIcono(8, _pasoIcono != null ? _pasoIcono.sprite : null, listo ? Color.white : new Color(0.7f, 0.7f, 0.7f, 0.9f));
                if (_vhEspera[8] != null) _vhEspera[8].fillAmount = listo ? 0f : _estado.PasoEspera;
                // The key defaults to F when the setting is missing. KeyCode.None shows no label.
                KeyCode tp = MTKeys.Paso != null ? MTKeys.Paso.Value : KeyCode.F;
                PonerTmp(_vhTecla[8], tp == KeyCode.None ? "" : tp.ToString());
                PonerTmp(_vhCant[8], "");
            }

            // El Manto, en la última casilla cuando está visible.
            bool mantoS = _estado.MantoVisible;
            Activar(_vhCasilla[9], mantoS);
            if (mantoS)
            {
                // Icono propio del estado si lo hay; si no, el de apagar cuando
                // está activo, el de fatiga cuando espera, o el normal.
                bool activo = _estado.MantoActivo;
                bool fuera = activo && _mantoApagarSprite != null;
                bool fatiga = !activo && _estado.MantoEspera > 0f && _mantoFatigaSprite != null;
                Sprite icon = (_estado.MantoIcono != null) ? _estado.MantoIcono
                    : fuera ? _mantoApagarSprite : fatiga ? _mantoFatigaSprite : _mantoSprite;
                PonerIcono(9, icon, activo ? Color.white : new Color(0.7f, 0.7f, 0.7f, 0.9f));
                if (_vhEspera[9] != null) _vhEspera[9].fillAmount = _estado.MantoEspera;
                if (_vhEquipado[9] != null) Activar(_vhEquipado[9], activo && _vhMarco[9] == null);
                PonerColorMarco(9, activo);
                string mt = !string.IsNullOrEmpty(_estado.MantoTeclaTexto) ? _estado.MantoTeclaTexto
                    : (MTKeys.Manto != null && MTKeys.Manto.Value != KeyCode.None) ? MTKeys.Manto.Value.ToString() : "B";
                PonerTmp(_vhTecla[9], mt);
                PonerTmp(_vhCant[9], "");
            }

            // Paso and Manto follow the eight slots after a gap. Manto takes Paso's place when
            // Paso is hidden. For example, spacing 70 and gap 20 give fx = 580, and Manto at 650
            // when Paso shows.
            float fx = 8f * _vhEspacio + VhHuecoUtil;
            // The bar's position is converted into row space so the extra slots line up vertically
            // with the Valheim bar.
            float cy = _vhFila.InverseTransformPoint(barra.position).y;
            if (pasoS)
            {
                _vhCasilla[8].transform.localPosition = new Vector3(fx, cy, 0f);
                fx += _vhEspacio;
            }
            if (mantoS) _vhCasilla[9].transform.localPosition = new Vector3(fx, cy, 0f);
            DecorarBarraValheim(true);
            // If the status font is not yet available, this is retried on every paint until it
            // succeeds.
            if (!_vhFilaRotulada && FuenteEstados())
            {
                // Una sola vez: la tipografía del HUD en las teclas y las
                // cantidades de la fila.
                _vhFilaRotulada = true;
                // Indices 8 and 9 (Paso, Manto) style the amount like the status timer.
                for (int i = 0; i < 10; i++) { Rotular(_vhTecla[i], true, false, true); Rotular(_vhCant[i], true, i >= 8, false); }
            }
            DecorarPiezasValheim(true);
            PonerTeclasValheim(conArte ? _vhConArte : null);
            // 0.4 dims the art row in mode A. Otherwise 0.85 dims the Valheim bar. With no art
            // shown both stay at 1.
            float ma = conArte && modoA ? 0.4f : 1f;    // modo A: la fila atenuada, el juego manda
            float am = conArte && !modoA ? 0.85f : 1f;   // si no: la barra de Valheim atenuada
            if (_vhBarraGrupo != null) _vhBarraGrupo.alpha = am;
            for (int i = 0; i < 8; i++) if (_vhCasilla[i] != null) SetAlfa(_vhCasilla[i], ma);

            if (_vhAyuda != null)
            {
                // La pista al pie de la fila: rueda · paquete · teclas alternativas.
                Activar(_vhAyuda.gameObject, conFila);
                ((RectTransform)_vhAyuda.transform).anchoredPosition = new Vector2(0f, -_vhEspacio + 2f);
                string rotulo = _estado.PackTexto ?? _rotuloBase;
                string rueda = MTKeys.Rueda != null ? MTKeys.Rueda.Value.ToString() : "Q";
                string tail = PRIRONOR.Core.I18n.Tr.Get(altA ? "hud_alt_skills" : "hud_alt_items");
                // Mode A shows only the alternate-keys hint.
                PonerTmp(_vhAyuda, modoA ? tail : rueda + " · " + rotulo + "   ·   " + tail);
            }

            PintarTokiValheim();
            // Messages move down whenever anything in the row is shown, not only the art row.
            MensajesBajoFila(conFila || pasoS || mantoS);
        }

        // El texto y el icono de los mensajes del juego van bajo la fila cuando
        // se pinta, y en su sitio original cuando no. El desplazamiento se
        // aplica siempre sobre el sitio original, no sobre el de la vez anterior.
        private void MensajesBajoFila(bool fila)
        {
            MessageHud mh = MessageHud.instance;
            Component txt = mh != null ? CampoTextoMensaje?.GetValue(mh) as Component : null;
            if (txt == null) return; // MessageHud todavía no despertó
            RectTransform rt = (RectTransform)txt.transform;
            Image icono = CampoIconoMensaje?.GetValue(mh) as Image;
            RectTransform rtIcono = icono != null ? ((Graphic)icono).rectTransform : null;
            // A new message transform, for example after MessageHud is recreated, gets its own
            // originals recorded before anything is moved.
            if (rt != _vhMensaje)
            {
                _vhMensaje = rt;
                _vhMensajeOriginal = rt.anchoredPosition;
                _vhIconoMensaje = rtIcono;
                if (rtIcono != null) _vhIconoOriginal = rtIcono.anchoredPosition;
            }
            // Resetting first makes the offset apply to the original position. Otherwise each
            // frame would push the message further down.
            rt.anchoredPosition = _vhMensajeOriginal;
            if (rtIcono != null) rtIcono.anchoredPosition = _vhIconoOriginal;
            if (!fila) return;
            // Si el borde superior del mensaje queda por encima del suelo de la
            // fila, se baja lo necesario más un margen.
            float suelo = SueloFila();
            rt.GetWorldCorners(_vhEsquinas); // [1] esquina sup-izda
            float arriba = _vhEsquinas[1].y;
            if (rtIcono != null)
            {
                rtIcono.GetWorldCorners(_vhEsquinas);
                arriba = Mathf.Max(arriba, _vhEsquinas[1].y);
            }
            if (arriba > suelo && rt.lossyScale.y > 0f)
            {
                // The world overlap plus 6 is divided by lossyScale.y to get anchored units. For
                // example, top 500, floor 480 and scale 2 give px = 26, a 13-unit move. The scale
                // check avoids dividing by zero.
                float px = arriba - suelo + 6f;
                rt.anchoredPosition = _vhMensajeOriginal - new Vector2(0f, px / rt.lossyScale.y);
                if (rtIcono != null && rtIcono.lossyScale.y > 0f)
                    rtIcono.anchoredPosition = _vhIconoOriginal - new Vector2(0f, px / rtIcono.lossyScale.y);
            }
            DesbloqueosBajo(suelo);
        }

        // El suelo de la fila, en coordenadas de mundo: el borde inferior de la
        // pista si se ve, el de la primera casilla si no.
        private float SueloFila()
        {
            // The hint is the lowest part when it is active in the hierarchy. Otherwise the first
            // slot's bottom is used.
            RectTransform area = _vhAyuda != null && _vhAyuda.gameObject.activeInHierarchy
                ? (RectTransform)_vhAyuda.transform
                : (RectTransform)_vhCasilla[0].transform;
            area.GetWorldCorners(_vhEsquinas); // [0] esquina inf-izda
            return _vhEsquinas[0].y;
        }

        // Los iconos de la cola de desbloqueos, bajo la fila: cada hijo nuevo
        // se mueve una sola vez.
        private void DesbloqueosBajo(float suelo)
        {
            if (MessageHud.instance == null) return;
            List<GameObject> lista = Desbloqueos.De(MessageHud.instance);
            if (lista == null) return;
            for (int i = 0; i < lista.Count; i++)
            {
                GameObject go = lista[i];
                // HashSet.Add is false for an id already moved, so each queued icon is lowered
                // only once. Ids are never removed.
                if (go == null || !_desbloqueosMovidos.Add(go.GetInstanceID())) continue;
                BajarDesbloqueo((RectTransform)go.transform, i, suelo);
            }
        }

        private void PonerIcono(int i, Sprite s, Color c)
        {
            if (_vhIcono[i] == null) return;
            Activar(_vhIcono[i].gameObject, s != null);
            if (s != null && _vhIcono[i].sprite != s) _vhIcono[i].sprite = s;
            if (_vhIcono[i].color != c) _vhIcono[i].color = c;
        }

        // Sólo escribe el texto si cambió.
        private static void PonerTmp(TMP_Text t, string s)
        {
            if (t == null) return;
            s = s ?? "";
            if (t.text != s) t.text = s;
        }

        private static void SetAlfa(GameObject go, float a)
        {
            CanvasGroup g = go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
            // The alpha is written only on change to avoid redundant canvas updates.
            if (g.alpha != a) g.alpha = a;
        }
    }
}
