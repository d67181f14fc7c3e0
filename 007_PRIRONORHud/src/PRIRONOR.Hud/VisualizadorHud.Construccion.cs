/*
 * Builds the HUD's uGUI tree and refreshes its two-hands box. CrearIzquierda lays out the four
 * resource rows, split between a left and a right container, along with the food grid, the
 * potion-cooldown cards, the carved side slabs and the status-effect grid. CrearBarra creates the
 * eight-slot hotbar and its group plates through Grupo, then calls CrearManos and adds the charged
 * queue above the slots. Every builder stores its images and texts in the class's arrays and
 * fields, which PintarManos later reads. Grupo parents to _barra, so it must run after CrearBarra
 * assigns it, and PintarManos needs CrearManos to have filled the hand arrays first.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
namespace PRIRONOR.Hud
{
    internal sealed partial class VisualizadorHud : MonoBehaviour
    {
        /// <summary>
        /// The bottom-left cluster: the four aspect rows with the food column
        /// and the potion cooldowns, framed by two engraved stone slabs, plus
        /// the row of active status effects.
        /// </summary>
        private void CrearIzquierda(RectTransform padre)
        {
            _ = AnchoBarra;

            // Two row containers share the bottom-centre anchor and size and differ only in their
            // x offset; EsDerecha picks which one each resource row goes into.
            _izquierda = Rt(Nodo("HUD_ResourcesLeft", padre, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(XRecursosIzq, 14f), new Vector2(AnchoRecurso, PasoComida)));
            _derecha = Rt(Nodo("HUD_ResourcesRight", padre, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(XRecursosDer, 14f), new Vector2(AnchoRecurso, PasoComida)));
            // The food grid is placed one Margen further right than the left resource column and
            // at height BpAltX.
            _abajoIzq = Rt(Nodo("HUD_FoodColumn", padre, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(XRecursosIzq + Margen, BpAltX), new Vector2(348f, 144f)));

            // The slabs are parented to the canvas itself, not to padre, so their anchors refer to
            // the canvas corners.
            RectTransform marco = (RectTransform)_canvas.transform;
            // Two engraved stone slabs flanking the cluster.
            _adornoIzq = Imagen("HUD_LeftCarving", marco, Vector2.zero, new Vector2(181f, 218f), SpritesHud.Nordico("izquierda"), Color.white).gameObject;
            Rt(_adornoIzq).anchorMin = Rt(_adornoIzq).anchorMax = Vector2.zero; // anclado al vértice inferior-izquierdo del marco
            _adornoDer = Imagen("HUD_RightCarving", marco, Vector2.zero, new Vector2(182f, 218f), SpritesHud.Nordico("derecha"), Color.white).gameObject;
            // The pivot is moved as well as the anchor, so the slab's own bottom-right corner sits
            // on the canvas corner and the slab grows inward instead of off-screen.
            Rt(_adornoDer).anchorMin = Rt(_adornoDer).anchorMax = new Vector2(1f, 0f);
            Rt(_adornoDer).pivot = new Vector2(1f, 0f);  // y se ancla al vértice inferior-DERECHO del marco
            // These glyph names are indexed by row, and only the fallback frame without ambient
            // art reads them.
            string[] glifos = { "vida", "estamina", "mana", "toki" };
            for (int i = 0; i < 4; i++)
            {
                bool der = EsDerecha(i);
                _filas[i] = Nodo("HUD_ResourceRow", der ? _derecha : _izquierda, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(AnchoRecurso, 58f));
                Transform fila = _filas[i].transform;
                // A row counts as ornamented only when both its own fill piece and the shared
                // "marco" frame sprite resolve to non-null sprites.
                Sprite ambient = SpritesHud.Barra(PiezaRecurso[i]);
                bool ornatoAmbiental = ambient != null && SpritesHud.Barra("marco") != null;
                // Simple style applies when the ornament exists and the setting is either absent
                // or set to "Simple", so a missing setting counts as Simple.
                bool simple = ornatoAmbiental && (MTHudPlugin.EstiloBarras == null || MTHudPlugin.EstiloBarras.Value == "Simple");
                // The dereference of EstiloBarras here cannot see null: if the setting is null
                // while ornatoAmbiental holds, simple is true and !simple fails first; if
                // ornatoAmbiental is false, the && stops before reaching it.
                bool limpia = !simple && ornatoAmbiental && MTHudPlugin.EstiloBarras.Value == "Piedra" && PiedraMarco != null && PiedraFondo != null;
                // Four background variants in priority order: Simple gives a 0.85 black plate,
                // Piedra gives a sliced stone plate, other ornamented styles use the "fondo"
                // piece, and the plain fallback uses a 0.7 black plate.
                if (simple)
                {
                    Imagen("HUD_ResourceBackground", fila, Hueco.position, Hueco.size, SpritesHud.Blanco, new Color(0f, 0f, 0f, 0.85f));
                }
                else if (limpia)
                {
                    Image hueco = Imagen("HUD_ResourceBackground", fila, Hueco.position, Hueco.size, PiedraFondo, Color.white);
                    hueco.type = Image.Type.Sliced;
                    // The multiplier scales the nine-slice borders of the stone sprite relative to
                    // its pixels-per-unit.
                    hueco.pixelsPerUnitMultiplier = 3.5f;
                }
                else if (ornatoAmbiental)
                {
                    Imagen("HUD_ResourceBackground", fila, Hueco.position, Hueco.size, SpritesHud.Barra("fondo"), Color.white);
                }
                else
                {
                    Imagen("HUD_ResourceBackground", fila, Hueco.position, Hueco.size, SpritesHud.Blanco, new Color(0f, 0f, 0f, 0.7f));
                }
                // The fill uses the row's ambient sprite when ornamented, otherwise
                // _rellenoRecurso, and a white sprite when that is null too.
                _rellenos[i] = Imagen("HUD_ResourceFill", fila, Hueco.position, Hueco.size, ornatoAmbiental ? ambient : _rellenoRecurso ?? SpritesHud.Blanco, Color.white);
                _rellenos[i].type = Image.Type.Filled;
                _rellenos[i].fillMethod = Image.FillMethod.Horizontal;
                // A horizontal fill with origin 0 drains from the right and stays anchored on the
                // left edge.
                _rellenos[i].fillOrigin = 0;
                // The shine overlay is created for every row but is fully transparent on
                // ornamented rows and 12% white on plain ones.
                _brillos[i] = Imagen("HUD_ResourceShine", fila, Hueco.position, Hueco.size, SpritesHud.Blanco, new Color(1f, 1f, 1f, ornatoAmbiental ? 0f : 0.12f));
                // Because simple implies ornatoAmbiental, the Simple case must be tested first.
                // Otherwise its rows would take the ornamented frame branch and CrearEfectoBarra.
                if (simple)
                {
                    Borde(fila, Hueco.position - new Vector2(2f, 2f), Hueco.size + new Vector2(4f, 4f), 2f, new Color(0.16f, 0.09f, 0.04f));
                }
                else if (ornatoAmbiental)
                {
                    // For Piedra the frame is inset by (132,65)/6 ≈ (22, 10.8) and enlarged by
                    // (264,138)/6 = (44, 23). Other ornamented styles use 28 by BordeMarcoY and
                    // grow by (56, 24), so the frame overhangs the fill on every side.
                    Image marcoI = Imagen("HUD_ResourceFrame", fila, Hueco.position - (limpia ? new Vector2(132f, 65f) / 6f : new Vector2(28f, BordeMarcoY)), Hueco.size + (limpia ? new Vector2(264f, 138f) / 6f : new Vector2(56f, 24f)), limpia ? PiedraMarco : SpritesHud.Barra("marco"), Color.white);
                    marcoI.type = Image.Type.Sliced;
                    marcoI.pixelsPerUnitMultiplier = limpia ? 4f : 3.2f;
                    // Only the ornamented non-Simple branch adds the bar effect, which covers both
                    // Piedra and the default ornamented look.
                    CrearEfectoBarra(i, fila, true);
                }
                else
                {
                    // The drawn border is added only when no _marcoRecursos is set, while the
                    // glyph frame below is added in either case.
                    if (_marcoRecursos == null)
                    {
                        Borde(fila, Hueco.position - new Vector2(3f, 3f), Hueco.size + new Vector2(6f, 6f), 3f, new Color(0.25f, 0.18f, RefrescoCada));
                    }
                    Imagen("HUD_ResourceFrame", fila, Vector2.zero, new Vector2(AnchoRecurso, 58f), SpritesHud.Nordico(glifos[i]), Color.white);
                }
                // This is assigned on every pass, so after the loop it holds the fourth row's
                // value.
                _barrasV1 = ornatoAmbiental;
                // Names sit on the inner side of the bar. Right-column rows place them 8 px in
                // from the left edge and left-align them. Left-column rows start them 100 px
                // before the right edge and right-align them.
                _nombres[i] = Texto("HUD_ResourceName", fila, new Vector2(der ? Hueco.x + 8f : Hueco.xMax - 100f, Hueco.y), new Vector2(92f, Hueco.height), der ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight, 17, new Color(1f, 0.94f, 0.76f));
                _nombres[i].resizeTextForBestFit = true;
                _nombres[i].resizeTextMinSize = 11;
                // Best fit lets long translated names shrink from 17 down to 11 points instead of
                // overflowing the 92 px box.
                _nombres[i].resizeTextMaxSize = 17;
                Outline outN = _nombres[i].gameObject.AddComponent<Outline>(); outN.effectColor = new Color(0f, 0f, 0f, 0.95f); outN.effectDistance = new Vector2(1.6f, -1.6f);
                // The numeric label has a fixed x that depends only on the column: 112 on the
                // right, 140 on the left.
                _cifras[i] = Texto("HUD_ResourceLabel", fila, new Vector2(der ? 112f : 140f, Hueco.y), new Vector2(148f, Hueco.height), TextAnchor.MiddleCenter, 15, Color.white);
                Outline outC = _cifras[i].gameObject.AddComponent<Outline>();
                outC.effectColor = new Color(0f, 0f, 0f, 0.95f);
                outC.effectDistance = new Vector2(1.4f, -1.4f);
            }
            // Food slots fill a three-column grid row by row. For example, i = 4 gives column 4 %
            // 3 = 1 at x = PasoComida and row 4 / 3 = 1 at y = -50, one step below the first row.
            for (int i = 0; i < _comidas.Length; i++)
            {
                _comidas[i] = Nodo("HUD_FoodSlot", _abajoIzq,
                                   Vector2.zero, Vector2.zero,
                                   new Vector2((i % 3) * PasoComida,
                                               -(i / 3) * 50f),
                                   new Vector2(BpPestanaArriba, LadoComida));
                Transform slot = _comidas[i].transform;
                _comidaIconos[i] = Imagen("HUD_FoodIcon", slot, Vector2.zero,
                                          new Vector2(LadoComida, LadoComida),
                                          null, Color.white);
                _comidaIconos[i].preserveAspect = true;
                Shadow sh = _comidaIconos[i].gameObject.AddComponent<Shadow>();
                sh.effectColor = new Color(0f, 0f, 0f, 0.60f);
                sh.effectDistance = new Vector2(1.5f, -1.5f);
                _comidaTextos[i] = Texto("HUD_FoodTimer", slot, new Vector2(HuecoCasilla, BordeMarcoY), new Vector2(56f, 24f), TextAnchor.MiddleLeft, 16, Color.white);
                // The time bar fills horizontally and starts hidden, so a slot shows no bar until
                // something activates it.
                _comidaTiempo[i] = Imagen("HUD_FoodTime", slot, new Vector2(HuecoCasilla, 6f), new Vector2(50f, 4f), SpritesHud.Blanco, Color.white);
                _comidaTiempo[i].type = Image.Type.Filled;
                _comidaTiempo[i].fillMethod = Image.FillMethod.Horizontal;
                _comidaTiempo[i].gameObject.SetActive(false);
            }

            // Potion-cooldown cards.
            _filaEsperas = Rt(Nodo("HUD_PotionCooldowns", _abajoIzq, Vector2.zero,
                                   Vector2.zero, Vector2.zero,
                                   new Vector2(696f, LadoComida)));
            for (int i = 0; i < _esperas.Length; i++)
            {
                // Potion cards are spaced 54 px apart, so card i starts at i × 54.
                _esperas[i] = Nodo("HUD_PotionSlot", _filaEsperas,
                                   Vector2.zero, Vector2.zero,
                                   new Vector2(i * 54f,
                                               0f),
                                   new Vector2(LadoComida, LadoComida));
                Transform slot = _esperas[i].transform;
                Imagen("HUD_PotionFrame", slot, Vector2.zero, new Vector2(LadoComida, LadoComida),
                       _pocion, _pocion != null ? Color.white : Oscuro);
                _esperaIconos[i] = Imagen("HUD_PotionIcon", slot, new Vector2(7f, 7f),
                                          new Vector2(24f, 24f), null,
                                          Color.white);
                _esperaIconos[i].preserveAspect = true;
                // The cooldown overlay falls back to a white sprite when _espera is null and is
                // tinted 60% black.
                _esperaRadial[i] = Imagen("HUD_PotionCooldown", slot, new Vector2(7f, 7f),
                                          new Vector2(HuecoCaja, HuecoCaja),
                                          _espera ?? SpritesHud.Blanco,
                                          new Color(0f, 0f, 0f, 0.60f));
                Radial(_esperaRadial[i]);
                _esperaTextos[i] = Texto("HUD_PotionSeconds", slot, Vector2.zero,
                                         new Vector2(LadoComida, LadoComida),
                                         TextAnchor.MiddleCenter, 15, Color.white);
            }

            // Right: active status effects, growing leftward.
            _filaEstados = Rt(Nodo("HUD_StatusRow", _muelle.parent,
                                   new Vector2(1f, 1f), new Vector2(1f, 1f),
                                   new Vector2(-230f, -28f),
                                   new Vector2(AnchoHechizo, 70f)));
            // Setting the pivot to the top-right after creation makes the row's position and size
            // refer to its top-right corner.
            _filaEstados.pivot = new Vector2(1f, 1f);
            _rotuloEstados = Texto("HUD_StatusHeading", _filaEstados,
                                   new Vector2(0f, 51f),
                                   new Vector2(406f, 16f),
                                   TextAnchor.MiddleRight, 10, MTGui.Gris);
            // The heading is translated once here, at build time.
            _rotuloEstados.text = Tr.Get("hud_status_active");
            for (int i = 0; i < _estados.Length; i++)
            {
                // Rows of seven; each further row drops below the previous one.
                _estados[i] = Nodo("HUD_StatusSlot", _filaEstados, Vector2.zero,
                                   Vector2.zero,
                                   new Vector2((6 - (i % 7)) * 60f,
                                               10f - (i / 7) * 76f),
                                   new Vector2(LadoEstado, LadoEstado));
                Transform slot = _estados[i].transform;
                // The status card frame, or a flat plate with an edge when
                // there is none.
                if (_estadoSprite != null)
                {
                    _estadoMarcos[i] = Imagen("HUD_StatusFrame", slot, Vector2.zero,
                                              new Vector2(LadoEstado, LadoEstado),
                                              _estadoSprite, Color.white);
                }
                else
                {
                    Imagen("HUD_StatusBack", slot, Vector2.zero,
                           new Vector2(LadoEstado, LadoEstado), SpritesHud.Blanco, Oscuro);
                    _estadoMarcos[i] = Imagen("HUD_StatusEdge", slot, new Vector2(0f, -3f),
                                              new Vector2(LadoEstado, 3f), SpritesHud.Blanco,
                                              Color.white);
                }
                _estadoIconos[i] = Imagen("HUD_StatusIcon", slot, new Vector2(4f, 4f),
                                          new Vector2(38f, 38f), null, Color.white);
                _estadoIconos[i].preserveAspect = true;
                _estadoTextos[i] = Texto("HUD_StatusTime", slot, new Vector2(-6f, -16f),
                                         new Vector2(58f, 14f),
                                         TextAnchor.MiddleCenter, 13, Color.white);
            }
        }
        /// <summary>
        /// One unified hotbar plus a two-hands box, with group plates above
        /// showing the hotkey groups' names.
        /// </summary>
        private void CrearBarra(RectTransform padre)
        {
            float barraAncho = AnchoBarra;
            // The bar is anchored at bottom-centre and shifted left by half its width; its height
            // comes from AnchoMira.
            _barra = Rt(Nodo("HUD_UnifiedHotbar", padre, new Vector2(0.5f, 0f),
                new Vector2(0.5f, 0f), new Vector2(-barraAncho / 2f, 125f),
                new Vector2(barraAncho, AnchoMira)));
            // The right edge of the fourth 60-wide slot sets the width of the Arts plate, which
            // spans slots 1–4. The Valheim plate starts at slot 5 with that same width, and the
            // "All" plate covers the full bar with an empty caption.
            float contextoX = XCasilla(3) + 60f;
            _conMarco = false;
            // The untranslated-base caption is kept in _rotuloBase, separate from the label object
            // that Grupo returns.
            _rotuloBase = Tr.Get("hud_group_arts");
            _grupoArtes = Grupo("HUD_GroupArts", 0f, contextoX, _grupoArtesSprite,
                                FondoArtes, BordeArtes,
                                _rotuloBase, MTGui.Oro, out _rotuloArtes);
            _grupoTodo = Grupo("HUD_GroupAll", 0f, barraAncho, _grupoArtesSprite,
                               FondoArtes, BordeArtes, "", MTGui.Oro, out _rotuloTodo);
            _grupoValheim = Grupo("HUD_GroupValheim", XCasilla(4), contextoX, _grupoValheimSprite,
                                  FondoValheim, BordeValheim,
                                  Tr.Get("hud_group_valheim"), MTGui.Gris, out _rotuloValheim);
            _ayudaFondo = Nodo("HUD_BarHelp", padre, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                               new Vector2(XRecursosIzq + Margen, 134f),
                               new Vector2(640f, VhLadoToki));
            _ayudaBarra = Texto("HUD_BarHelpText", _ayudaFondo.transform, new Vector2(8f, 2f),
                                new Vector2(624f, VhHuecoUtil), TextAnchor.MiddleLeft, 12, MTGui.Texto);
            // Stone-bar mode needs the "Piedra" setting and a BarraPiedra sprite; a missing
            // setting counts as off here.
            _piedraBarra = MTHudPlugin.EstiloBarras != null
                && MTHudPlugin.EstiloBarras.Value == "Piedra"
                && BarraPiedra != null;

            // Eight slots are created, named HUD_HotbarSlot_1 through _8 and placed horizontally
            // by XCasilla.
            for (int i = 0; i < 8; i++)
            {
                float x = XCasilla(i);
                _casillas[i] = Nodo("HUD_HotbarSlot_" + (i + 1),
                                    _barra, Vector2.zero, Vector2.zero,
                                    new Vector2(x, 0f), new Vector2(60f, 60f));
                Transform slot = _casillas[i].transform;
                Imagen("HUD_SlotBack", slot,
                       new Vector2(4f, 4f),
                       new Vector2(HuecoCasilla, HuecoCasilla), SpritesHud.Blanco, new Color(0.04f, 0.035f, 0.03f, 0.78f));
                // When the skin provides slot art, CasArte frames the slot; otherwise _slot does,
                // and with neither the frame is tinted Oscuro.
                _marcos[i] = Imagen("HUD_SlotFrame", slot, Vector2.zero,
                                    new Vector2(60f, 60f),
                                    HayCasillas ? CasArte : _slot,
                                    HayCasillas || _slot != null ? Color.white : Oscuro);
                // The skin frame is repositioned only when HayCasillas holds, and it uses the same
                // inset and size as the slot back (4,4 and HuecoCasilla).
                if (HayCasillas) ColocarMarcoCasilla(_marcos[i].rectTransform, new Vector2(4f, 4f), HuecoCasilla);
                _iconos[i] = Imagen("HUD_ArtIcon", slot, new Vector2(9f, 9f),
                                    new Vector2(42f, 42f), null, Color.white);
                _iconos[i].preserveAspect = true;
                _esperasCasilla[i] = Imagen("HUD_CooldownFill", slot, new Vector2(10f, 10f),
                                            new Vector2(CajaObjeto, CajaObjeto),
                                            _espera ?? SpritesHud.Blanco,
                                            new Color(0f, 0f, 0f, 0.65f));
                Radial(_esperasCasilla[i]);
                // The fail flash starts with zero alpha, so it is invisible until its colour is
                // raised.
                _destellos[i] = Imagen("HUD_FailFlash", slot,
                                       new Vector2(10f, 10f),
                                       new Vector2(CajaObjeto, CajaObjeto),
                                       SpritesHud.Blanco,
                                       new Color(1f, 0.2f, 0.15f, 0f));
                // Item capsule framming the object art, ornated by the skin's frame when present.
                _objetosFondo[i] = Imagen("HUD_ValheimItemBox", slot, new Vector2(24f, YCaja), new Vector2(CajaObjeto, CajaObjeto), HayCasillas ? CasObjeto : (_slot ?? SpritesHud.Blanco), HayCasillas || _slot != null ? Color.white : new Color(0.05f, 0.05f, 0.05f, 0.9f));
                if (HayCasillas) ColocarMarcoCasilla(_objetosFondo[i].rectTransform, new Vector2(27f, -56f), HuecoCaja);
                _objetos[i] = Imagen("HUD_ValheimItemIcon", slot,
                                     new Vector2(28f, -55f), new Vector2(32f, 32f),
                                     null, Color.white);
                _objetos[i].preserveAspect = true;
                _cargadas[i] = Imagen("HUD_ChargedMark", slot,
                                      new Vector2(35f, 35f), new Vector2(VhHuecoUtil, VhHuecoUtil),
                                      _cargada, Color.white);
                _equipGrande[i] = Imagen("HUD_EquippedBig", slot,
                    Vector2.zero, Vector2.zero, EsquinasEquipado, Color.white);
                // The equipped corners are always repositioned. The big one matches the slot
                // frame's box and the small one matches the item box, at (27,-56) and HuecoCaja.
                ColocarMarcoCasilla(_equipGrande[i].rectTransform, new Vector2(4f, 4f), HuecoCasilla);
                _equipPeque[i] = Imagen("HUD_EquippedSmall", slot,
                    Vector2.zero, Vector2.zero, EsquinasEquipado, Color.white);
                ColocarMarcoCasilla(_equipPeque[i].rectTransform, new Vector2(27f, -56f), HuecoCaja);
                _noDisponible[i] = Imagen("HUD_Unavailable", slot,
                                          new Vector2(6f, 6f), new Vector2(16f, 16f),
                                          MarcaNoDisponible, new Color(1f, 1f, 1f, 0.85f));
                _noDisponible[i].preserveAspect = true;
                _cantObjeto[i] = Texto("HUD_ItemStack", slot,
                                       new Vector2(27f, -56f),
                                       new Vector2(32f, BordeMarcoY),
                                       TextAnchor.LowerRight, 10, Color.white);
                _conflictos[i] = Imagen("HUD_ConflictMark", slot, new Vector2(23f, 10f),
                                        new Vector2(15f, 15f), _conflicto, Color.white);
                // The Alt plate is skipped in stone-bar mode or when no PlacaAlt sprite exists,
                // while the Alt label below is still created.
                if (PlacaAlt != null && !_piedraBarra)
                {
                    Imagen("HUD_AltPlate", slot,
                           new Vector2(-16f, -48f), new Vector2(CajaObjeto, 17f),
                           PlacaAlt, Color.white);
                }
                _altTexto[i] = Texto("HUD_AltLabel", slot,
                                     new Vector2(-16f, -47f), new Vector2(CajaObjeto, 16f),
                                     TextAnchor.MiddleCenter, 11,
                                     new Color(0.96f, 0.9f, 0.74f));
                // Labels read "Alt+1" through "Alt+8", following the slot index plus one.
                _altTexto[i].text = "Alt+" + (i + 1);
                _teclas[i] = Texto("HUD_KeyLabel", slot, new Vector2(5f, 39f),
                                   new Vector2(24f, VhHuecoUtil), TextAnchor.UpperLeft, 16, new Color(1f, 0.9f, 0.62f));
                _cantidades[i] = Texto("HUD_StackLabel", slot, new Vector2(6f, 5f),
                                       new Vector2(AltoEfecto, 13f),
                                       TextAnchor.LowerLeft, 10, Color.white);
                _ratones[i] = Texto("HUD_MouseHint", slot, new Vector2(0f, BajoRotulo),
                                    new Vector2(60f, 16f), TextAnchor.LowerCenter, 12,
                                    MTGui.Gris);
                // Only the first two slots get a mouse-button hint; every other slot gets an empty
                // string.
                _ratones[i].text = i == 0 ? Raton(MTKeys.BotonBarra1)
                                  : i == 1 ? Raton(MTKeys.BotonBarra2) : "";
            }
            // The stone bar is laid out after all eight slots exist.
            if (_piedraBarra) ColocarBarraPiedra();

            // The hands box is built between the slots and the charged queue and shares padre with
            // the bar.
            CrearManos(padre);

            for (int i = 0; i < _cola.Length; i++)
            {
                // Queue tiles sit 124 px up, above the slots, offset 14 px from each slot's x and
                // 36 px square.
                _cola[i] = Nodo("HUD_ChargedQueue", _barra, Vector2.zero, Vector2.zero,
                                new Vector2(XCasilla(i) + 14f, 124f), new Vector2(36f, 36f));
                Imagen("HUD_QueueFrame", _cola[i].transform, Vector2.zero,
                       new Vector2(36f, 36f), _slotActiva,
                       _slotActiva != null ? Color.white : Oscuro);
                // The queue frame falls back to Oscuro when _slotActiva is missing.
                _colaIconos[i] = Imagen("HUD_QueueIcon", _cola[i].transform, new Vector2(7f, 7f),
                                        new Vector2(VhLadoToki, VhLadoToki), null, Color.white);
                _colaIconos[i].preserveAspect = true;
                _colaTextos[i] = Texto("HUD_QueueLabel", _cola[i].transform,
                                       new Vector2(-30f, 44f), new Vector2(AltoTarjeta, VhHuecoUtil),
                                       TextAnchor.LowerCenter, 12, MTGui.Oro);
            }
        }
        /// <summary>
        /// The Valheim two-hands box: one card per hand - the skin's card or
        /// a plain dark plate - with the icon centred and durability overlaid
        /// at the bottom of the slot.
        /// </summary>
        private void CrearManos(RectTransform padre)
        {
            // The box width matches the two hand cards: the second starts at 98 and is 84 wide, so
            // 98 + 84 = 182.
            float box = 182f;
            _manos = Nodo("HUD_Hands", padre, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                          Vector2.zero, new Vector2(box, AltoTarjeta));
            string[] etiquetas = { "hud_hand_left", "hud_hand_right" };
            for (int i = 0; i < 2; i++)
            {
                Transform mano = Nodo("HUD_Hand", _manos.transform, Vector2.zero,
                                      Vector2.zero, new Vector2(i * 98f, 0f),
                                      new Vector2(84f, AltoTarjeta)).transform;
                // Only the card path stores its background in _manoFondo; the plain-frame path
                // keeps no reference, and PintarManos swaps card sprites only where an entry is
                // non-null.
                if (HayTarjetas)
                {
                    _manoFondo[i] = FondoTarjeta("HUD_HandCard", mano, 84f,
                        Tarjeta);
                }
                else
                {
                    Imagen("HUD_HandFrame", mano, Vector2.zero,
                           new Vector2(84f, 84f), _slot ?? SpritesHud.Blanco,
                           _slot != null ? Color.white : Oscuro);
                }
                _manoIcono[i] = Imagen("HUD_HandIcon", mano, new Vector2(16f, 38f),
                                       new Vector2(HuecoCasilla, HuecoCasilla), null,
                                       Color.white);
                _manoIcono[i].preserveAspect = true;
                // The dash placeholder overlays the icon area and is what PintarManos shows when a
                // hand holds nothing.
                _manoVacia[i] = Texto("HUD_HandEmpty", mano, new Vector2(0f, 38f),
                                      new Vector2(84f, HuecoCasilla),
                                      TextAnchor.MiddleCenter, 18,
                                      new Color(0.6f, GrosorMarcoBarra, GrosorMarcoVida, 0.6f));
                _manoVacia[i].text = "—";
                Imagen("HUD_HandDurBack", mano, new Vector2(14f, 16f),
                       new Vector2(56f, 4f), SpritesHud.Blanco,
                       new Color(0f, 0f, 0f, 0.7f));
                // The durability fill shares the rect of the dark back drawn just before it, so
                // the unfilled part shows the back.
                _manoDur[i] = Imagen("HUD_HandDur", mano, new Vector2(14f, 16f),
                                     new Vector2(56f, 4f), SpritesHud.Blanco,
                                     Color.white);
                _manoDur[i].type = Image.Type.Filled;
                _manoDur[i].fillMethod = Image.FillMethod.Horizontal;
                Text rotulo = Texto("HUD_HandLabel", mano, new Vector2(-6f, -15f),
                                    new Vector2(96f, 13f), TextAnchor.MiddleCenter,
                                    12, Color.white);
                rotulo.text = Tr.Get(etiquetas[i]);
            }
        }
        /// <summary>
        /// Pinta las dos manos: icono, marca de vacía, tarjeta y durabilidad.
        /// Un arma a dos manos se muestra atenuada también en la izquierda.
        /// </summary>
        private void PintarManos(Player p, bool ver)
        {
            // The box is toggled first, and nothing else is touched while it is hidden.
            Activar(_manos, ver);
            if (!ver) return;

            ItemDrop.ItemData derecha = Campos.ManoDerecha(p);
            ItemDrop.ItemData izquierda = Campos.ManoIzquierda(p);
            // A two-handed hold is a right-hand item with an empty left hand whose type is
            // TwoHandedWeapon, TwoHandedWeaponLeft or Bow.
            bool dosManos = derecha != null && izquierda == null
                && (derecha.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                    || derecha.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                    || derecha.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);
            for (int i = 0; i < 2; i++)
            {
                // Slot 0 is the left hand. During a two-handed hold it shows the right-hand item;
                // slot 1 always shows the right hand.
                ItemDrop.ItemData it = i == 0
                    ? (dosManos ? derecha : izquierda) : derecha;
                // The dimmed copy in the left slot is drawn at 40% alpha.
                bool sombra = i == 0 && dosManos;
                Poner(_manoIcono[i], it?.GetIcon(), sombra
                    ? new Color(1f, 1f, 1f, 0.4f) : Color.white);
                Activar(_manoVacia[i].gameObject, it == null);
                // The card swaps with the hand: filled or empty.
                if (_manoFondo[i] != null)
                {
                    Sprite correcta = it != null ? TarjetaMano : Tarjeta;
                    // The sprite is written only when it differs from the current one, so an
                    // unchanged hand skips the assignment.
                    if (_manoFondo[i].sprite != correcta) _manoFondo[i].sprite = correcta;
                }

                // The bar is hidden for the dimmed copy, for items without durability and for a
                // max durability of zero, which also keeps the division below from dividing by
                // zero.
                bool ver2 = it != null && !sombra && it.m_shared.m_useDurability
                            && it.GetMaxDurability() > 0f;
                Activar(_manoDur[i].gameObject, ver2);
                if (ver2)
                {
                    float f = Mathf.Clamp01(it.m_durability
                                            / it.GetMaxDurability());
                    _manoDur[i].fillAmount = f;
                    // Lerp's t is f × 2, which Color.Lerp clamps to 1. The colour therefore runs
                    // from red at f = 0 to the yellow at f = 0.5 and stays yellow above that; f =
                    // 0.25 lands halfway.
                    _manoDur[i].color = Color.Lerp(
                        MTGui.Rojo, new Color(0.95f, 0.85f, 0.4f), f * 2f);
                }
            }
        }
        /// <summary>
        /// Plancha de grupo sobre la barra con su rótulo. Devuelve el
        /// contenedor; la etiqueta sale por «etiqueta» para teñirla y
        /// cambiarla de una vez.
        /// </summary>
        private GameObject Grupo(string nombre, float x, float ancho, Sprite marco,
                                 Color fondo, Color borde, string rotulo,
                                 Color colorRotulo, out Text etiqueta)
        {
            // The plate is widened by 8 px on each side and lowered by 8 px around the span it
            // covers.
            GameObject grupo = Nodo(nombre, _barra, Vector2.zero, Vector2.zero,
                                    new Vector2(x - 8f, -8f),
                                    new Vector2(ancho + 16f,
                                                96f));
            Vector2 tam = new Vector2(ancho + 16f,
                                      96f);
            // The caption plate is 24 px narrower than the group and capped at 360, then centred.
            // For example, ancho = 200 gives a width of 216, a plate of 192 and an offset of (216
            // − 192) / 2 = 12.
            float altoZon = Mathf.Min(tam.x - 24f, 360f);
            float xZon = (tam.x - altoZon) * 0.5f;
            // The plate image is drawn only when a caption sprite exists, while the label is
            // always created.
            if (_rotuloSprite != null)
            {
                Image plate = Imagen(nombre + "Plate", grupo.transform, new Vector2(xZon, -113f),
                       new Vector2(altoZon, 36f), _rotuloSprite, Color.white);
                plate.type = Image.Type.Simple;
            }
            // The label is inset by VhHuecoUtil and narrowed by 36 px so it stays inside the
            // plate's edges.
            Text zona = Texto(nombre + "Label", grupo.transform, new Vector2(xZon + VhHuecoUtil, -106f), new Vector2(altoZon - 36f, VhLadoToki), TextAnchor.MiddleCenter, 16, colorRotulo);
            // Best fit shrinks long translated captions from 16 down to 11 points.
            zona.resizeTextMaxSize = 16; zona.resizeTextMinSize = 11; zona.resizeTextForBestFit = true;
            zona.text = rotulo;
            // The label is handed back through the out parameter so callers can recolour or
            // retitle it without searching the hierarchy.
            etiqueta = zona;
            return grupo;
        }
    }
}
