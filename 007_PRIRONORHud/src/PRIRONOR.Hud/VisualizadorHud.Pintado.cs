/*
 * Draws and animates the mod's HUD from the snapshot held in _estado. Pintar is the full repaint:
 * it hands the left column (resource bars, food, cooldowns, status codes) to PintarIzquierda, then
 * fills the bottom slot bar, queue, spell card, crosshair fill, counter, cloak and dash widgets.
 * PintarIzquierda stores each bar's fill in _fraccion, _fraccionAntes, _pulso and _brilla, and
 * AnimarBarras reads those every frame to size masks, pulse on loss, glow and emit particles, so
 * it always shows the latest paint. Intercambiar swaps a slot's item and art icons and caches the
 * state per slot, and AnilloBlanco lazily builds one shared ring sprite. Many writes are skipped
 * when the value already matches.
 */
using BepInEx;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Barra;
using PRIRONOR.Core.Interfaz;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Hud
{
    internal sealed partial class VisualizadorHud : MonoBehaviour
    {
        /// <summary>
        /// Per-frame effects for the four resource bars, driven by what PintarIzquierda last
        /// stored; all timers use unscaled time, so the effects keep moving while Time.timeScale is
        /// 0.
        /// </summary>
        private void AnimarBarras()
        {
            if (!_barrasV1)
            {
                return;
            }
            float paso = Time.unscaledDeltaTime;
            float t = Time.unscaledTime;
            for (int i = 0; i < 4; i++)
            {
                // Bars with no mask or a hidden row are skipped, so their particles and pulse stay
                // frozen until the row shows again.
                if (_mascaras[i] == null || !_filas[i].activeInHierarchy)
                {
                    continue;
                }
                float fr = _fraccion[i];
                // The mask clips the bar art to the filled width: fr 0.5 on a gap 200 wide gives
                // 100. The extra AltoEfecto height leaves room for the effects above the bar.
                _mascaras[i].sizeDelta = new Vector2(Hueco.width * fr, Hueco.height + AltoEfecto);
                // The loss pulse, set to 1 by PintarIzquierda, decays linearly to 0 in 0.22 s of
                // real time.
                _pulso[i] = Mathf.Max(0f, _pulso[i] - paso / 0.22f);
                // Glow alpha is the larger of the scaled pulse and, for a shining bar, a ping-pong
                // between 0.12 and 0.24 with a one-second period.
                float claridad = Mathf.Max(_pulso[i] * GrosorMarcoVida,
                    _brilla[i] ? 0.12f + 0.12f * Mathf.PingPong(t * 2f, 1f) : 0f);
                Color brillo = _brillos[i].color;
                // Alpha is written only when it moves by more than 0.005, so a steady glow does
                // not reassign the color every frame.
                if (Mathf.Abs(brillo.a - claridad) > 0.005f)
                {
                    brillo.a = claridad;
                    _brillos[i].color = brillo;
                }
                _brillos[i].fillAmount = 1f;
                if (_cresta[i] != null)
                {
                    // Crest alpha is 0 on an empty bar. Bar 3 flickers between 0.5 and 1.0, and
                    // the others swing ±0.2 around GrosorMarcoBarra.
                    float bolsa = fr <= 0.001f ? 0f
                        : i == 3 ? 0.75f + 0.25f * Mathf.Sin(t * 7f) : GrosorMarcoBarra + 0.2f * Mathf.Sin(t * 3f);
                    _cresta[i].color = new Color(1f, 1f, 1f, bolsa);
                    if (i == 3)
                    {
                        // Bar 3's crest also breathes vertically, between 0.78 and 1.02 of its
                        // height.
                        _cresta[i].rectTransform.localScale = new Vector3(1f, 0.9f + 0.12f * Mathf.Sin(t * 5.3f), 1f);
                    }
                }
                // Particles per second: 0 when empty, 7 for bar 3, 4 for bar 2, and 2 for bar 1
                // only while its fill is rising and below full. Bar 0 emits none.
                float ritmo = fr <= 0.001f ? 0f
                    : i == 3 ? 7f
                    : i == 2 ? 4f
                    : i == 1 ? (fr > _fraccionAntes[i] + 0.0001f && fr < 0.999f ? 2f : 0f) : 0f;
                // Fractional emission carries over between frames. At 7 per second and 60 fps,
                // each frame adds about 0.117, so one particle spawns roughly every nine frames.
                _emitir[i] += ritmo * paso;
                Image[] partes = _particulas[i];
                for (int p = 0; p < partes.Length; p++)
                {
                    // A slot whose life has run out takes one unit from the accumulator and
                    // respawns. A slot spawned here is advanced in the same pass below.
                    if (_vidaParticula[i][p] <= 0f && _emitir[i] >= 1f)
                    {
                        _emitir[i] -= 1f;
                        // Spawn x falls inside the filled part, 4 units from the left and 6 from
                        // the fill edge. The Max with 5 keeps the range valid on a nearly empty
                        // bar.
                        float salida = UnityEngine.Random.Range(4f, Mathf.Max(5f, Hueco.width * fr - 6f));
                        // Bar 3 particles start at 70% height and rise. Bar 2 particles drift
                        // widely sideways, and bars 0 and 1 drift only slightly.
                        bool sube = i == 3;
                        _origenParticula[i][p] = new Vector2(salida,
                            sube ? Hueco.height * 0.7f : UnityEngine.Random.Range(4f, Hueco.height - 4f));
                        _derivaParticula[i][p] = sube
                            ? new Vector2(UnityEngine.Random.Range(-4f, 4f), UnityEngine.Random.Range(8f, VhLadoToki))
                            : i == 2 ? new Vector2(UnityEngine.Random.Range(-16f, 16f), UnityEngine.Random.Range(2f, 8f))
                            : new Vector2(UnityEngine.Random.Range(-3f, 3f), UnityEngine.Random.Range(2f, 6f));
                        _duraParticula[i][p] = sube ? UnityEngine.Random.Range(0.35f, 0.75f) : i == 2 ? UnityEngine.Random.Range(0.6f, 1.2f) : UnityEngine.Random.Range(0.3f, 0.6f);
                        _vidaParticula[i][p] = _duraParticula[i][p];
                        // Particles are squares whose side is drawn from a per-type range.
                        float trozo = sube ? UnityEngine.Random.Range(8f, Margen) : UnityEngine.Random.Range(5f, BordeMarcoY);
                        partes[p].rectTransform.sizeDelta = new Vector2(trozo, trozo);
                    }
                    if (_vidaParticula[i][p] <= 0f)
                    {
                        // Dead particles are hidden with zero alpha, written only while they are
                        // still visible.
                        if (partes[p].color.a > 0f)
                        {
                            partes[p].color = new Color(1f, 1f, 1f, 0f);
                        }
                        continue;
                    }
                    _vidaParticula[i][p] -= paso;
                    // f runs from 0 at spawn to 1 at expiry. Position moves linearly along the
                    // drift, and alpha follows sin(f·π)·0.9, fading in and out with a 0.9 peak at
                    // mid-life.
                    float f = 1f - Mathf.Clamp01(_vidaParticula[i][p] / _duraParticula[i][p]);
                    partes[p].rectTransform.anchoredPosition = _origenParticula[i][p] + _derivaParticula[i][p] * f;
                    partes[p].color = new Color(1f, 1f, 1f, Mathf.Sin(f * Mathf.PI) * 0.9f);
                }
                // Caps the backlog at 2, so while every slot is busy the accumulator cannot build
                // up and release a burst later.
                if (_emitir[i] > 2f)
                {
                    _emitir[i] = 2f;
                }
            }
        }

        /// <summary>
        /// Full repaint from _estado. reemplazar means the HUD takes over the game's own bar: the
        /// bottom bar, help line, cloak, dash and status codes show only then. barras decides
        /// whether resource bars and food are drawn.
        /// </summary>
        private void Pintar(bool reemplazar, bool barras)
        {
            PintarIzquierda(reemplazar, barras);
            PintarPreparada();
            EstiloHechizo(!reemplazar);
            // When replacing, the game's own elements are hidden; otherwise PintarValheim draws
            // them.
            if (reemplazar)
            {
                ActivarValheim(false);
            }
            else
            {
                PintarValheim();
            }
            Activar(_ayudaFondo, reemplazar);
            bool inferior = reemplazar;
            Activar(_barra.gameObject, inferior);
            if (inferior)
            {
                // With more than four active arts on a visible arts bar outside free mode, arts
                // are shown apart, and the group labels below switch to match.
                bool artesAparte = BarraArtes.Activas > 4 && _estado.BarraArtesVisible && !_estado.Libre;
                // The three group panels stay hidden, but their labels are still kept current
                // below.
                Activar(_grupoTodo, false);
                Activar(_grupoArtes, false);
                Activar(_grupoValheim, false);
                // Suffix naming the pack-switch key, such as "  [P]". It is empty when the binding
                // is missing or None.
                string atajoPacks = MTKeys.Packs != null && MTKeys.Packs.Value != KeyCode.None ? "  [" + MTKeys.Packs.Value + "]" : "";
                if (artesAparte)
                {
                    Poner(_rotuloTodo, _estado.PackTexto ?? Tr.Get("hud_group_skills_18"));
                }
                if (_estado.Libre)
                {
                    Poner(_rotuloArtes, Tr.Get("hud_group_free_14") + atajoPacks);
                }
                else
                {
                    Poner(_rotuloArtes, _estado.PackTexto != null
                        ? _rotuloBase + " · " + _estado.PackTexto + atajoPacks : _rotuloBase + atajoPacks);
                }
                Poner(_rotuloValheim, Tr.Get(BarraArtes.Activas > 4 && _estado.BarraArtesVisible && !_estado.Libre
                    ? "hud_group_skills_58" : "hud_group_valheim"));
                bool ayuda = reemplazar;
                Activar(_ayudaFondo, ayuda);
                if (ayuda)
                {
                    // Falls back to "Q" when the wheel binding is missing.
                    string rapida = MTKeys.Rueda != null ? MTKeys.Rueda.Value.ToString() : "Q";
                    Poner(_ayudaBarra, rapida + " · " + (_estado.PackTexto ?? _rotuloBase) + atajoPacks + " · " + Tr.Get("hud_alt_items"));
                }
                for (int i = 0; i < 8; i++)
                {
                    CasillaHud cas = _estado.Casillas[i];
                    bool inferiorCasilla = reemplazar || _estado.BarraArtesVisible;
                    Activar(_casillas[i], inferiorCasilla);
                    if (!inferiorCasilla)
                    {
                        continue;
                    }
                    // The stone panel style replaces per-slot frames, so frames turn transparent
                    // under it.
                    bool panelPiedra = _piedraBarra && reemplazar;
                    Activar(_panelPiedra, panelPiedra);
                    // Frame tint is white when a slot sheet or a single slot sprite exists, and
                    // Oscuro otherwise.
                    Color cMarco = panelPiedra ? Color.clear : (HayCasillas || _slot != null ? Color.white : Oscuro);
                    if (_marcos[i].color != cMarco)
                    {
                        _marcos[i].color = cMarco;
                    }
                    // Without a slot sheet, the frame sprite follows the slot: an unavailable art
                    // gets the off sprite, a loaded slot the active sprite, anything else the
                    // plain slot. A null sprite leaves the current one.
                    if (!HayCasillas && !panelPiedra)
                    {
                        Sprite marco = cas.EsArte && !cas.Disponible ? _slotApagada
                            : cas.Cargada ? _slotActiva : _slot;
                        if (marco != null && _marcos[i].sprite != marco)
                        {
                            _marcos[i].sprite = marco;
                        }
                    }
                    // Outside free mode, non-art slots among the first four, or in any slot once
                    // more than four arts are active, get the TeclaArteVacia key color.
                    bool tapaCasilla = !_estado.Libre && (i < 4 || BarraArtes.Activas > 4);
                    if (_slot != null && !HayCasillas && !panelPiedra)
                    {
                        _marcos[i].color = Color.white;
                    }
                    // Unavailable icons are dimmed to GrosorMarcoBarra grey at 75% alpha.
                    Poner(_iconos[i], cas.Icono, cas.Disponible ? Color.white : new Color(GrosorMarcoBarra, GrosorMarcoBarra, GrosorMarcoBarra, 0.75f));
                    Poner(_objetos[i], cas.Objeto, Color.white);
                    Activar(_objetosFondo[i].gameObject, reemplazar);
                    Activar(_objetos[i].gameObject, cas.Objeto != null && reemplazar);
                    Activar(_altTexto[i].gameObject, reemplazar);

                    // The item takes the large position only when the slot covers an item, holds
                    // one, the bar is in item mode and no stone panel is shown.
                    bool altGrande = !panelPiedra && cas.TapaObjeto && cas.Objeto != null && BarraArtes.ModoObjeto();
                    Intercambiar(i, altGrande);
                    _esperasCasilla[i].fillAmount = cas.Espera;
                    bool mostrarObjeto = altGrande;
                    // && binds before ||, so the art side counts as shown for a non-art slot
                    // without the stone panel, or whenever the item is enlarged.
                    bool mostrarArte = !panelPiedra && !cas.EsArte || altGrande;
                    if (HayCasillas && !panelPiedra)
                    {
                        // With a slot sheet, MarcoCasilla picks the main and item-background
                        // frames from what each one shows, availability, load state and the
                        // equipped flag.
                        Sprite sMarco = MarcoCasilla(!mostrarArte, cas.Disponible, cas.Cargada, mostrarArte && cas.ObjetoEquipado);
                        if (_marcos[i].sprite != sMarco)
                        {
                            _marcos[i].sprite = sMarco;
                        }
                        Sprite sObjetoMarco = MarcoCasilla(mostrarObjeto, cas.Disponible, cas.Cargada, !mostrarObjeto && cas.ObjetoEquipado);
                        if (_objetosFondo[i].sprite != sObjetoMarco)
                        {
                            _objetosFondo[i].sprite = sObjetoMarco;
                        }
                    }

                    Activar(_equipGrande[i].gameObject, EsquinasEquipado != null && mostrarArte && cas.ObjetoEquipado);
                    Activar(_equipPeque[i].gameObject, EsquinasEquipado != null && (cas.TapaObjeto || panelPiedra) && !altGrande && cas.ObjetoEquipado);
                    Activar(_noDisponible[i].gameObject, MarcaNoDisponible != null && cas.EsArte && !cas.Disponible && !altGrande);
                    Activar(_cargadas[i].gameObject, cas.Cargada && _cargada != null && (!HayCasillas || panelPiedra));
                    Activar(_conflictos[i].gameObject, false);
                    // PoderesConAlt decides which side needs Alt, and the main label shows the key
                    // for whatever is large. Example: Tecla "1", no Alt for powers, item enlarged
                    // gives a main label of "Alt+1" and a small label of "1".
                    bool alt = BarraArtes.PoderesConAlt;
                    string arteTecla = alt ? "Alt+" + cas.Tecla : cas.Tecla;
                    string objTecla = alt ? cas.Tecla : "Alt+" + cas.Tecla;
                    Poner(_teclas[i], altGrande ? objTecla : arteTecla);
                    Poner(_altTexto[i], altGrande ? arteTecla : objTecla);
                    _teclas[i].color = cas.EsArte ? MTGui.Oro : (tapaCasilla ? TeclaArteVacia : MTGui.Texto);
                    Poner(_cantidades[i], mostrarArte && !panelPiedra ? cas.Cantidad : "");
                    // | binds before &&, so the item count shows for art slots or under the stone
                    // panel, provided the item is not enlarged and exists.
                    Poner(_cantObjeto[i], cas.EsArte | panelPiedra && !altGrande && cas.Objeto != null ? cas.Cantidad : "");
                    Activar(_ratones[i].gameObject, cas.Raton);
                    if (cas.Raton)
                    {
                        // Boton 1 shows the first mouse bar binding, and any other value shows the
                        // second.
                        Poner(_ratones[i], cas.Boton == 1 ? Raton(MTKeys.BotonBarra1) : Raton(MTKeys.BotonBarra2));
                    }
                }
                for (int c = 0; c < _cola.Length; c++)
                {
                    // Queue entries beyond NumCola are hidden.
                    bool visible = c < _estado.NumCola;
                    Activar(_cola[c], visible);
                    if (visible)
                    {
                        IconoHud fila = _estado.Cola[c];
                        Poner(_colaIconos[c], fila.Icono, Color.white);
                        // Entries without an icon always show their text. With an icon, a text
                        // equal to the next entry's is blanked, so a run shows it once, on its
                        // last entry: A, A, B gives "", "A", "B". The last-entry test runs first,
                        // so Cola[c+1] is never read past the visible count.
                        Poner(_colaTextos[c], fila.Icono == null ? fila.Texto
                            : (c == _estado.NumCola - 1 || fila.Texto != _estado.Cola[c + 1].Texto ? fila.Texto : ""));
                    }
                }
            }
            Destellos();
            PintarManos(Player.m_localPlayer, reemplazar && Player.m_localPlayer != null);
            HechizoHud hechizo = _estado.Hechizo;
            Activar(_hechizo.gameObject, hechizo.Visible);
            if (hechizo.Visible)
            {
                Poner(_hechizoIcono, hechizo.Icono, Color.white);
                Poner(_hechizoNombre, hechizo.Nombre);
                Poner(_hechizoEscuela, hechizo.Escuela);
                // In book style (_libro), colors pass through EnPapel, and the cooldown moves from
                // the cost line into the book description.
                _hechizoEscuela.color = _libro ? EnPapel(hechizo.ColorEscuela) : hechizo.ColorEscuela;
                Poner(_hechizoCoste, _libro ? hechizo.Coste : hechizo.Coste + (string.IsNullOrEmpty(hechizo.Espera) ? "" : "  ·  " + hechizo.Espera));
                Poner(_hechizoEstado, hechizo.Estado);
                if (_hechizoModo != null)
                {
                    CasillaHud arte = null;
                    // Mode and key come from the first art slot whose icon is the spell's icon.
                    // With no match, a null mode and an empty key are passed.
                    for (int i = 0; i < 8; i++)
                    {
                        if (_estado.Casillas[i].EsArte && _estado.Casillas[i].Icono == hechizo.Icono)
                        {
                            arte = _estado.Casillas[i];
                            break;
                        }
                    }
                    Poner(_hechizoModo, arte?.Modo, Color.white);
                    Poner(_hechizoTecla, arte != null && arte.Modo != null ? arte.Tecla : "");
                }
                _hechizoEstado.color = _libro ? EnPapel(hechizo.ColorEstado) : hechizo.ColorEstado;
                // The detail panel shows only outside book style, with a description plus either
                // damage text or a progress value. A negative Progreso means there is no progress.
                bool detalle = !_libro && !string.IsNullOrEmpty(hechizo.Descripcion)
                    && (!string.IsNullOrEmpty(hechizo.Dano) || hechizo.Progreso >= 0f);
                Activar(_hechizoDetalle, detalle);
                if (_libro)
                {
                    Poner(_libroDescripcion, hechizo.Tipo + (string.IsNullOrEmpty(hechizo.Espera) ? "" : "\n" + hechizo.Espera));
                    if (hechizo.Progreso >= 0f)
                    {
                        // Progress is appended as a whole percent, so 0.456 becomes "46 %".
                        Poner(_hechizoEstado, hechizo.Estado + "  ·  " + Mathf.RoundToInt(Mathf.Clamp01(hechizo.Progreso) * 100f) + " %");
                    }
                }
                if (detalle)
                {
                    AjustarDetalle(hechizo.Descripcion);
                    Poner(_hechizoDano, hechizo.Dano);
                    Poner(_hechizoTipoEspera, hechizo.Progreso >= 0f ? Mathf.RoundToInt(Mathf.Clamp01(hechizo.Progreso) * 100f) + " %" : hechizo.Tipo ?? "");
                    Poner(_hechizoDescripcion, hechizo.Descripcion ?? "");
                }
                Activar(_hechizoBarra, hechizo.Progreso >= 0f);
                if (hechizo.Progreso >= 0f)
                {
                    _hechizoProgreso.fillAmount = hechizo.Progreso;
                    // The fill uses the school color on paper in book style, and the state color
                    // otherwise.
                    _hechizoProgreso.color = _libro ? EnPapel(hechizo.ColorEscuela) : hechizo.ColorEstado;
                }
            }
            // The crosshair fill shows only for a non-negative MiraProgreso. Changes under 0.004
            // are not written, and the color keeps the state's RGB at alpha 0.85.
            bool sum = _estado.MiraProgreso >= 0f;
            Activar(_mira.gameObject, sum);
            if (sum)
            {
                if (Mathf.Abs(_miraRelleno.fillAmount - _estado.MiraProgreso) > 0.004f)
                {
                    _miraRelleno.fillAmount = _estado.MiraProgreso;
                }
                Color c = new Color(_estado.MiraColor.r, _estado.MiraColor.g, _estado.MiraColor.b, 0.85f);
                if (_miraRelleno.color != c)
                {
                    _miraRelleno.color = c;
                }
            }
            Activar(_contador.gameObject, _estado.Contador != null);
            if (_estado.Contador != null)
            {
                Poner(_contadorTexto, _estado.Contador);
                _contadorTexto.color = _estado.ContadorColor;
            }
            Activar(_manto, _estado.MantoVisible && reemplazar);
            if (_estado.MantoVisible && reemplazar)
            {
                // Cloak states: active (com), ending (active with a shutdown sprite), and fatigued
                // (inactive with cooldown left and a fatigue sprite). Sprite priority is an
                // explicit MantoIcono, then ending, then fatigue, then the default.
                bool com = _estado.MantoActivo;
                bool end = com && _mantoApagarSprite != null;
                bool fat = !com && _estado.MantoEspera > 0f && _mantoFatigaSprite != null;
                Sprite sprite = _estado.MantoIcono != null ? _estado.MantoIcono
                    : end ? _mantoApagarSprite : fat ? _mantoFatigaSprite : _mantoSprite;
                if (_mantoIcono.sprite != sprite)
                {
                    _mantoIcono.sprite = sprite;
                }
                _mantoIcono.color = com ? Color.white
                    : fat ? new Color(0.7f, 0.7f, 0.7f, 0.9f) : new Color(0.5f, 0.5f, 0.5f, 0.8f);
                Color brillo = _mantoBrillo.color;
                // While active, the glow alpha oscillates between 0.2 and 0.5.
                brillo.a = com ? 0.35f + 0.15f * Mathf.Sin(Time.unscaledTime * 4f) : 0f;
                _mantoBrillo.color = brillo;
                _mantoCarga.fillAmount = _estado.MantoCarga;
                // The clock shows shutdown progress while ending. Otherwise it shows the cooldown,
                // inverted as 1 − MantoEspera in card style.
                _mantoReloj.fillAmount = end ? _estado.MantoApagando
                    : HayTarjetas ? 1f - _estado.MantoEspera : _estado.MantoEspera;
                if (_mantoFondo != null)
                {
                    Sprite tarjeta = com ? TarjetaManto : Tarjeta;
                    if (_mantoFondo.sprite != tarjeta)
                    {
                        _mantoFondo.sprite = tarjeta;
                    }
                }
                Poner(_mantoTiempo, "");
                // The key label is the explicit text first, then the binding, with "—" for None. B
                // is the fallback when the binding is missing.
                KeyCode tcm = MTKeys.Manto != null ? MTKeys.Manto.Value : KeyCode.B;
                string atajoManto = !string.IsNullOrEmpty(_estado.MantoTeclaTexto) ? _estado.MantoTeclaTexto
                    : tcm == KeyCode.None ? "—" : tcm.ToString();
                Poner(_mantoTecla, atajoManto);
            }
            // The dash sprite and ring are chosen even while the widget is hidden, so they are
            // already right when it appears.
            bool visiblePaso = _estado.PasoVisible && reemplazar;
            Activar(_paso, visiblePaso);
            // A PasoColor with visible alpha marks the forced state, which switches to the
            // alternate sprite and the white ring.
            bool pasoForzado = _estado.PasoColor.a > 0f;
            Sprite pasoSprite = pasoForzado && _pasoMkSprite != null ? _pasoMkSprite
                : _estado.PasoIcono != null ? _estado.PasoIcono : _pasoSprite;
            if (_pasoIcono.sprite != pasoSprite)
            {
                _pasoIcono.sprite = pasoSprite;
            }
            if (HayTarjetas)
            {
                // The ring's original sprite is stored on first use, so it can be restored after
                // the white ring was shown.
                if (_pasoAnilloAzul == null)
                {
                    _pasoAnilloAzul = _pasoEnfriamiento.sprite;
                }
                Sprite anillo = pasoForzado ? AnilloBlanco() : _pasoAnilloAzul;
                if (_pasoEnfriamiento.sprite != anillo)
                {
                    _pasoEnfriamiento.sprite = anillo;
                }
            }
            _pasoTiempo.color = pasoForzado ? Color.white : new Color(0.75f, 0.92f, 1f);
            if (visiblePaso)
            {
                bool listo = _estado.PasoEspera <= 0f;
                // Card style fills the ring as readiness: full when ready, 1 − PasoEspera during
                // cooldown. Without cards, the ring shows the remaining cooldown and is empty when
                // ready.
                _pasoEnfriamiento.fillAmount = HayTarjetas ? (listo ? 1f : 1f - _estado.PasoEspera)
                    : (listo ? 0f : _estado.PasoEspera);
                // The icon is grey at 75% when the dash key is bound to None, white when ready,
                // and dark grey while cooling down. F is the fallback binding.
                _pasoIcono.color = MTKeys.Paso != null && MTKeys.Paso.Value == KeyCode.None ? new Color(GrosorMarcoBarra, GrosorMarcoBarra, GrosorMarcoBarra, 0.75f)
                    : listo ? Color.white : new Color(0.38f, 0.38f, 0.38f, 0.85f);
                KeyCode tpaso = MTKeys.Paso != null ? MTKeys.Paso.Value : KeyCode.F;
                Poner(_pasoTecla, tpaso == KeyCode.None ? "—" : tpaso.ToString());
                Poner(_pasoTiempo, "");
            }
        }

        /// <summary>Anillo blanco liso, generado una sola vez.</summary>
        private static Sprite AnilloBlanco()
        {
            // The static cache is shared by every instance of the HUD.
            if (_anilloBlanco != null)
            {
                return _anilloBlanco;
            }
            Texture2D t = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "MT_HudAnilloBlanco" };
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float dx = (x + 0.5f) / 128f - 0.5f;
                    float dy = (y + 0.5f) / 128f - 0.5f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha is 1 between radii 0.40 and 0.49 of the texture width, with one-pixel
                    // ramps at both edges. r 0.45 gives (5.12→1)·(6.4→1), alpha 255; r 0.30 or
                    // 0.50 gives 0.
                    float k = Mathf.Clamp01((0.49f - r) * 128f) * Mathf.Clamp01((r - 0.40f) * 128f);
                    px[y * 128 + x] = new Color32(255, 255, 255, (byte)(k * 255f));
                }
            }
            t.SetPixels32(px);
            // Builds no mipmaps and releases the CPU-side copy, since the pixels are not read
            // again.
            t.Apply(false, true);
            // Uses the full texture rect with the pivot at the center.
            return _anilloBlanco = Sprite.Create(t, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Paints the left column, then repositions rows only when the layout key has changed.
        /// </summary>
        private void PintarIzquierda(bool reemplazar, bool barras)
        {
            // Corner ornaments show only when replacing and with the Esquineras option on.
            bool caja = reemplazar && MTHudPlugin.Esquineras.Value;
            Activar(_adornoIzq, caja);
            Activar(_adornoDer, caja);
            int wantComida = barras ? _estado.NumComidas : 0;
            int visibles = 0;
            // The key starts from the food count, and each visible bar i turns it into key·3 + i +
            // 1. Two foods with bars 0 and 2 give 2 → 7 → 24.
            int layoutKey = wantComida;
            for (int i = 0; i < 4; i++)
            {
                BarraHud b = barras && i < _estado.Barras.Count ? _estado.Barras[i] : null;
                bool visible = b != null && b.Visible;
                Activar(_filas[i], visible);
                if (visible)
                {
                    visibles++;
                    layoutKey = layoutKey * 3 + i + 1;
                }
                if (visible)
                {
                    // Fixed tint per bar (0 red, 1 amber, 2 blue, 3 green), lightened 25–50%
                    // toward white while the bar shines.
                    Color color = i switch
                    {
                        2 => new Color(0.02f, 0.68f, 0.96f),
                        1 => new Color(0.97f, 0.73f, 0.12f),
                        0 => new Color(0.88f, 0.08f, RefrescoCada),
                        _ => new Color(0.33f, 0.78f, 0.12f)
                    };
                    if (b.Brilla)
                    {
                        color = Color.Lerp(color, Color.white, 0.25f + 0.25f * Mathf.PingPong(Time.unscaledTime * 2f, 1f));
                    }
                    // Max(0.01, Maximo) avoids dividing by zero. 30 of 120 gives 0.25, and any
                    // positive value over a zero maximum clamps to 1.
                    float fr = Mathf.Clamp01(b.Valor / Mathf.Max(0.01f, b.Maximo));
                    // Las barras V1 llevan el color en la textura.
                    _rellenos[i].color = _barrasV1 ? Color.white : color;
                    _rellenos[i].fillAmount = fr;
                    // Keeps the previous paint's fraction for AnimarBarras' rising test, and a
                    // drop of more than 0.005 starts the loss pulse.
                    _fraccionAntes[i] = _fraccion[i];
                    if (fr < _fraccion[i] - 0.005f)
                    {
                        _pulso[i] = 1f;
                    }
                    _fraccion[i] = fr;
                    _brilla[i] = b.Brilla;
                    Poner(_nombres[i], Tr.Get(ClaveRecurso[i]).ToUpperInvariant());
                    Poner(_cifras[i], MTHudPlugin.Numeros.Value ? b.Texto : "");
                }
            }
            for (int i = 0; i < _comidas.Length; i++)
            {
                bool visible = i < wantComida;
                Activar(_comidas[i], visible);
                if (visible)
                {
                    ComidaHud c = _estado.Comidas[i];
                    Poner(_comidaIconos[i], c.Icono, Color.white);
                    // Max(1, …) guards against a zero duration. Seconds round up, and the label is
                    // rebuilt only when the whole second changes: 125.3 s gives 126, shown as
                    // "2:06".
                    float frac = Mathf.Clamp01(c.Tiempo / Mathf.Max(1f, c.TiempoMaximo));
                    int seg = Mathf.Max(0, Mathf.CeilToInt(c.Tiempo));
                    if (_comidaSeg[i] != seg)
                    {
                        _comidaSeg[i] = seg;
                        Poner(_comidaTextos[i], (seg / 60) + ":" + (seg % 60).ToString("00"));
                    }
                    _comidaTiempo[i].fillAmount = frac;
                    // Red at 0, blending toward amber and fully amber from half remaining up,
                    // because Color.Lerp clamps its factor.
                    _comidaTiempo[i].color = Color.Lerp(MTGui.Rojo, new Color(1f, 0.72f, 0.18f), frac * 2f);
                }
            }
            for (int i = 0; i < _esperas.Length; i++)
            {
                bool visible = i < _estado.NumEsperas;
                Activar(_esperas[i], visible);
                if (visible)
                {
                    IconoHud e = _estado.Esperas[i];
                    Poner(_esperaIconos[i], e.Icono, Color.white);
                    _esperaRadial[i].fillAmount = e.Espera;
                    Poner(_esperaTextos[i], e.Texto);
                    _esperaTextos[i].color = e.Color;
                }
            }
            // Status codes appear only when replacing, and their heading shows if any of them do.
            int codigosVisibles = reemplazar ? _estado.NumEstados : 0;
            Activar(_rotuloEstados.gameObject, codigosVisibles > 0);
            for (int i = 0; i < _estados.Length; i++)
            {
                bool visible = i < codigosVisibles;
                Activar(_estados[i], visible);
                if (visible)
                {
                    IconoHud e = _estado.Estados[i];
                    Poner(_estadoIconos[i], e.Icono, Color.white);
                    _estadoMarcos[i].color = e.Color;
                    Poner(_estadoTextos[i], e.Texto);
                }
            }
            // Skipping here leaves positions untouched while nothing in the key has changed.
            if (layoutKey == _ultimoLayout)
            {
                return;
            }
            _ultimoLayout = layoutKey;
            _filaEsperas.anchoredPosition = new Vector2(0f, 208f);
            // Pairs (1, 3) and (0, 2): the first of each pair moves 58 up and the second to the
            // origin, read from the activeSelf just set above.
            for (int grande = 0; grande < 2; grande++)
            {
                int carneA = grande == 0 ? 1 : 0;
                int carneB = grande == 0 ? 3 : 2;
                bool carneBVisible = _filas[carneB].activeSelf;
                if (_filas[carneA].activeSelf)
                {
                    Rt(_filas[carneA]).anchoredPosition = new Vector2(0f, 58f);
                }
                if (carneBVisible)
                {
                    Rt(_filas[carneB]).anchoredPosition = Vector2.zero;
                }
            }
        }

        /// <summary>La barra está visible y alguna casilla tapa un objeto.</summary>
        private bool HayIntercambio()
        {
            // Returns false when the bottom bar is missing or hidden, whatever the slots hold.
            if (_barra == null || !_barra.gameObject.activeSelf)
            {
                return false;
            }
            foreach (CasillaHud c in _estado.Casillas)
            {
                if (c.TapaObjeto && c.Objeto != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves the item and art icons between the large and corner positions. The per-slot
        /// _altGrande cache turns repeated calls with the same state into no-ops.
        /// </summary>
        private void Intercambiar(int i, bool alt)
        {
            if (_altGrande[i] == alt)
            {
                return;
            }
            _altGrande[i] = alt;
            // Enlarged item: the item goes to (8,8) at 44×44 and the art icon to the corner at
            // (28,−55), 32×32. Normal: the art icon goes to (9,9) at 42×42 and the item to the
            // corner.
            Colocar(_objetos[i].rectTransform, alt ? new Vector2(8f, 8f) : new Vector2(28f, -55f), alt ? new Vector2(44f, 44f) : new Vector2(32f, 32f));
            Colocar(_iconos[i].rectTransform, alt ? new Vector2(28f, -55f) : new Vector2(9f, 9f), alt ? new Vector2(32f, 32f) : new Vector2(42f, 42f));
            if (alt)
            {
                // Placed last, the corner art icon draws above the enlarged item. Otherwise it
                // takes the item background's place in the sibling order.
                _iconos[i].transform.SetAsLastSibling();
            }
            else
            {
                _iconos[i].transform.SetSiblingIndex(_objetosFondo[i].transform.GetSiblingIndex());
            }
            // Gold alt-key text marks the art's key while the art sits in the corner.
            _altTexto[i].color = alt ? MTGui.Oro : new Color(0.96f, 0.9f, 0.74f);
        }

        /// <summary>
        /// Sets anchored position and size together.
        /// </summary>
        private static void Colocar(RectTransform r, Vector2 pos, Vector2 tam)
        {
            r.anchoredPosition = pos;
            r.sizeDelta = tam;
        }
    }
}
