/*
 * Builds the spell side of the HUD as Unity UI objects: the current-spell card, the card for the
 * next queued cast, a bar under the reticle, a counter plate, the Step and Mantle slots, and the
 * effect layers of each resource bar. Each Crear method creates its hierarchy and stores the parts
 * in fields, so other code can update them later. CrearHechizo must build every part of the card
 * before it calls ComoLibro. If the book sprite loads, ComoLibro moves those parts with Colocar,
 * hides the original bar and points _hechizoProgreso at a new fill. PintarPreparada reads the
 * queue in _estado and rewrites the queued card's texts only when what they show has changed.
 */
using System;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Interfaz;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Hud
{
    // Dibuja en pantalla el estado de la magia (el Visualizador).
    internal sealed partial class VisualizadorHud : MonoBehaviour
    {
        /// <summary>
        /// Creates the spell card under padre and fills the _hechizo* fields with its parts. Its
        /// last step hands the background to ComoLibro, which may change the size and layout of
        /// everything made here.
        /// </summary>
        void CrearHechizo(RectTransform padre)
        {
            // La caja cuelga de su esquina inferior derecha: crece hacia la izquierda
            // y hacia arriba.
            _hechizo = Rt(Nodo("HUD_SpellPanel", padre,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(XRecursosDer + AnchoRecurso, 138f), new Vector2(AnchoHechizo, AltoHechizo)));
            _hechizo.pivot = new Vector2(1f, 0f);

            Vector2 tam = new Vector2(AnchoHechizo, AltoHechizo);

            // The background uses PanelResumen when _panelHechizo is null. Simple type stretches
            // the whole sprite over the box instead of slicing it.
            Image fondo = _fondoHechizo = Imagen("HUD_SpellBack", _hechizo, Vector2.zero, tam,
                _panelHechizo ?? PanelResumen, Color.white);
            fondo.type = Image.Type.Simple;

            // El icono, sobre su tarjetita de papel. Cuadrado por diseño.
            float huecoX = 29.4f;
            float huecoAncho = 96.6f;
            float huecoY = 23.8f;
            float huecoAlto = 78.4f;
            // The icon is square and sized by the shorter side of the slot. With 96.6 by 78.4 that
            // side is 78.4, so the paper is 74.4 and sits at (29.4 + 11.1, 23.8 + 2) = (40.5,
            // 25.8), centred in the slot.
            float iconoTam = Mathf.Min(huecoAncho, huecoAlto) - BordeMarcoY;
            float papelIcono = Mathf.Min(huecoAncho, huecoAlto) - 4f;
            // ComoLibro finds this paper by the name "HUD_SpellIconBack" to hide it, so the name
            // has to stay in step with that lookup.
            Imagen("HUD_SpellIconBack", _hechizo,
                new Vector2(huecoX + (huecoAncho - papelIcono) / 2f, huecoY + (huecoAlto - papelIcono) / 2f),
                new Vector2(papelIcono, papelIcono), SpritesHud.Blanco,
                new Color(0.86f, 0.76f, 0.58f, 0.97f));
            _hechizoIcono = Imagen("HUD_SpellIcon", _hechizo,
                new Vector2(huecoX + (huecoAncho - iconoTam) / 2f, huecoY + (huecoAlto - iconoTam) / 2f),
                new Vector2(iconoTam, iconoTam), null, Color.white);
            // preserveAspect fits non-square icon sprites inside the square without stretching
            // them.
            _hechizoIcono.preserveAspect = true;

            float x = 138.6f;
            float w = 260.4f;
            // Every text sits in the same column (x 138.6, width 260.4), stacked from the top:
            // name at 81.2, school at 61.6, cost at 42 and status at 21.
            _hechizoNombre = Texto("HUD_SpellName", _hechizo, new Vector2(x, 81.2f),
                new Vector2(w, 24f), TextAnchor.MiddleLeft, 18, MTGui.Oro);
            _hechizoEscuela = Texto("HUD_SpellSchool", _hechizo, new Vector2(x, 61.6f),
                new Vector2(w, Margen), TextAnchor.MiddleLeft, 13, Color.white);
            _hechizoCoste = Texto("HUD_SpellCost", _hechizo, new Vector2(x, 42f),
                new Vector2(w, Margen), TextAnchor.MiddleLeft, 13, Color.white);

            // Estado textual (fase del lanzamiento, cadencia).
            _hechizoEstado = Texto("HUD_SpellStatus", _hechizo, new Vector2(x, 21f),
                new Vector2(w, VhLadoToki), TextAnchor.MiddleLeft, 12, Color.white);
            // Los textos largos se encogen antes que salirse de su caja.
            foreach (Text t in new[] { _hechizoNombre, _hechizoEscuela, _hechizoCoste, _hechizoEstado })
            {
                t.horizontalOverflow = HorizontalWrapMode.Wrap;
                t.verticalOverflow = VerticalWrapMode.Truncate;
                // Best fit can only shrink each text, down to 12 and never above the size it was
                // created with. The status text is created at 12, so for it the minimum equals the
                // maximum and it never shrinks.
                t.resizeTextForBestFit = true;
                t.resizeTextMinSize = 12;
                t.resizeTextMaxSize = t.fontSize;
            }

            // Carril de la barra: al fondo de la tarjeta.
            _hechizoBarra = Nodo("HUD_SpellBar", _hechizo, Vector2.zero, Vector2.zero,
                new Vector2(16f, 6f), new Vector2(388f, BordeMarcoY));
            // With a rail sprite the fill sits inside the sliced rail, inset by BordeMarcoY
            // horizontally and 4 vertically and 364 wide. Without one, a plain half-transparent
            // black strip sits under a full-width fill.
            if (CarrilProgreso != null)
            {
                Image carril = Imagen("HUD_SpellBarRail", _hechizoBarra.transform, Vector2.zero,
                    new Vector2(388f, BordeMarcoY), CarrilProgreso, Color.white);
                carril.type = Image.Type.Sliced;
                // pixelsPerUnitMultiplier scales the sliced borders. A higher value draws the
                // rail's edges thinner.
                carril.pixelsPerUnitMultiplier = 5f;
                _hechizoProgreso = Imagen("HUD_SpellBarFill", _hechizoBarra.transform, new Vector2(BordeMarcoY, 4f),
                    new Vector2(364f, 4f), RellenoProgreso ?? SpritesHud.Blanco, Color.white);
            }
            else
            {
                Imagen("HUD_SpellBarBack", _hechizoBarra.transform, Vector2.zero,
                    new Vector2(388f, 4f), SpritesHud.Blanco, new Color(0f, 0f, 0f, 0.6f));
                _hechizoProgreso = Imagen("HUD_SpellBarFill", _hechizoBarra.transform, Vector2.zero,
                    new Vector2(388f, 4f), SpritesHud.Blanco, Color.white);
            }
            // In both branches _hechizoProgreso ends up as a horizontal Filled image, so updating
            // fillAmount (0 to 1, drawn from the left) works for either rail.
            _hechizoProgreso.type = Image.Type.Filled;
            _hechizoProgreso.fillMethod = Image.FillMethod.Horizontal;

            // Detalle del hechizo, por encima de la caja.
            _hechizoDetalle = Nodo("HUD_SpellDetails", _hechizo, Vector2.zero, Vector2.zero,
                new Vector2(0f, 144f), new Vector2(AnchoHechizo, 112f));
            // With a frame sprite, dark paper inset by 8 is drawn first and the sliced frame is
            // drawn over it, because siblings created later draw on top. Without one, a single
            // sliced _panelHechizo box is used.
            if (PanelMarco != null)
            {
                // Marco de tarjeta: papel liso detrás y la tablilla dibujada encima.
                _detalleFondo = Imagen("HUD_SpellDetailsBack", _hechizoDetalle.transform, new Vector2(8f, 8f),
                    new Vector2(404f, 96f), SpritesHud.Blanco,
                    new Color(0.06f, 0.045f, 0.03f, 0.92f));
                _detalleMarco = Imagen("HUD_SpellDetailsFrame", _hechizoDetalle.transform, Vector2.zero,
                    new Vector2(AnchoHechizo, 112f), PanelMarco, Color.white);
                _detalleMarco.type = Image.Type.Sliced;
                _detalleMarco.pixelsPerUnitMultiplier = 4.5f;
            }
            else
            {
                Image fondoD = Imagen("HUD_SpellDetailsBack", _hechizoDetalle.transform, Vector2.zero,
                    new Vector2(AnchoHechizo, 112f), _panelHechizo, Color.white);
                fondoD.type = Image.Type.Sliced;
                fondoD.pixelsPerUnitMultiplier = 6f;
            }
            // Damage is on the left and the kind is right-aligned in a box from x 228 to 348, both
            // on the row at y 76. The description sits below from y 16, 56 high, and wraps and
            // truncates instead of spilling out.
            _hechizoDano = Texto("HUD_SpellDamage", _hechizoDetalle.transform, new Vector2(VhLadoToki, 76f),
                new Vector2(CasHh, VhHuecoUtil), TextAnchor.MiddleLeft, 13, MTGui.Naranja);
            _hechizoTipoEspera = Texto("HUD_SpellKind", _hechizoDetalle.transform, new Vector2(228f, 76f),
                new Vector2(120f, VhHuecoUtil), TextAnchor.MiddleRight, 12, MTGui.Oro);
            _hechizoDescripcion = Texto("HUD_SpellDescription", _hechizoDetalle.transform, new Vector2(VhLadoToki, 16f),
                new Vector2(376f, 56f), TextAnchor.UpperLeft, 13, MTGui.Texto);
            _hechizoDescripcion.horizontalOverflow = HorizontalWrapMode.Wrap;
            _hechizoDescripcion.verticalOverflow = VerticalWrapMode.Truncate;

            // Runs last because it moves and replaces fields assigned above. Called earlier, it
            // would find those fields unset.
            ComoLibro(fondo);
        }

        // Disfraz de libro: si el sprite existe, la caja pasa a ser un libro abierto
        // y todo el texto se escribe en tinta.
        void ComoLibro(Image fondo)
        {
            // If the sprite is not available the card keeps the default layout built in
            // CrearHechizo.
            Sprite libro = SpritesHud.Obtener("hud_libro_hechizo", 0f, true);
            if (libro == null) return;

            // Records that the book layout is in use.
            _libro = true;
            fondo.sprite = libro;
            float anchura = AnchoLibro;
            float altura = 165f;
            // The panel and its background get the same size. The background sits at the panel's
            // origin, so it covers the whole book.
            _hechizo.sizeDelta = new Vector2(anchura, altura);
            Rt(fondo).sizeDelta = new Vector2(anchura, altura);
            Transform iconoFijo = _hechizo.Find("HUD_SpellIconBack");
            if (iconoFijo != null) iconoFijo.gameObject.SetActive(false);

            // Dos columnas: a la izquierda nombre e icono; a la derecha, lo demás.
            float xIzquierda = anchura * 0.08f;
            float anchoIzquierda = anchura * 0.39f;
            float xDerecha = anchura * 0.53f;
            float anchoDerecha = anchura * 0.39f;
            float ladoIcono = altura * 0.5f;
            float reservaModo = altura * 0.22f;
            // The icon's x is 0.275 of the width minus half its side, which centres it on the left
            // column (0.08 + 0.39 / 2 = 0.275). Its bottom is at 165 × 0.22 = 36.3.
            Rt(_hechizoIcono).anchoredPosition = new Vector2(anchura * 0.275f - ladoIcono / 2f, altura * 0.22f);
            Rt(_hechizoIcono).sizeDelta = new Vector2(ladoIcono, ladoIcono);
            // Colocar resizes and re-fonts the texts made in CrearHechizo and switches them to
            // ink, so these fields must already exist.
            Colocar(_hechizoNombre, xIzquierda, altura * 0.75f, anchoIzquierda, 24f, 21);
            Colocar(_hechizoEscuela, xDerecha, altura * 0.78f, anchoDerecha, VhHuecoUtil, 15);
            Colocar(_hechizoCoste, xDerecha, altura * 0.63f, anchoDerecha, Margen, 17);

            // Created with zero size and then laid out by Colocar. The best-fit settings that
            // follow must come after Colocar, because Colocar lowers the minimum to 9 and would
            // overwrite the 11 set here.
            _libroDescripcion = Texto("HUD_SpellBookText", _hechizo, Vector2.zero, Vector2.zero,
                TextAnchor.MiddleCenter, 15, Tinta);
            Colocar(_libroDescripcion, xDerecha, altura * 0.4f, anchoDerecha, HuecoCaja, 15);
            _libroDescripcion.horizontalOverflow = HorizontalWrapMode.Wrap;
            _libroDescripcion.verticalOverflow = VerticalWrapMode.Truncate;
            _libroDescripcion.resizeTextForBestFit = true;
            _libroDescripcion.resizeTextMinSize = 11;
            _libroDescripcion.resizeTextMaxSize = 15;
            _libroDescripcion.fontStyle = FontStyle.Normal;

            // La línea técnica deja sitio a su derecha para el modo y la tecla.
            float anchoEstado = anchoDerecha - reservaModo - VhLadoToki;
            Colocar(_hechizoEstado, xDerecha, altura * 0.22f, anchoEstado, VhHuecoUtil, 14);

            // Modo y tecla, abajo a la derecha.
            float aIcono = altura * 0.22f;
            // The mode icon sits against the right end of the right column, pulled in by Margen,
            // at 165 × 0.17 = 28.05 from the bottom. The key text starts at 0.95 of the icon's
            // width to its right.
            Vector2 posModo = new Vector2(xDerecha + anchoDerecha - aIcono - Margen, altura * 0.17f);
            _hechizoModo = Imagen("HUD_SpellMode", _hechizo, posModo, new Vector2(aIcono, aIcono), null, Color.white);
            _hechizoModo.preserveAspect = true;
            _hechizoTecla = Texto("HUD_SpellKey", _hechizo, posModo + new Vector2(aIcono * 0.95f, 0f),
                new Vector2(44f, aIcono), TextAnchor.MiddleLeft, 17, Tinta);
            // The key's shadow is turned off only if the text actually has a Shadow component.
            Shadow sombraTecla = _hechizoTecla.GetComponent<Shadow>();
            if (sombraTecla != null) sombraTecla.enabled = false;

            // La barra de espera, un trazo de tinta bajo la línea técnica.
            RectTransform rt = Rt(_hechizoBarra);
            // The ink bar is 85% of the status width and centred under it: it is shifted right by
            // half the leftover 15%.
            float anchoBarra = anchoEstado * 0.85f;
            float posicionBarra = xDerecha + (anchoEstado - anchoBarra) / 2f;
            rt.anchoredPosition = new Vector2(posicionBarra, altura * 0.19f);
            rt.sizeDelta = new Vector2(anchoBarra, 3f);
            // Hides the rail and fill built in CrearHechizo before the ink images are added, so
            // only the old children are hidden. The old fill is then dropped by reassigning
            // _hechizoProgreso.
            for (int i = rt.childCount - 1; i >= 0; i--)
                rt.GetChild(i).gameObject.SetActive(false);
            // A faint 1-pixel baseline at 35% of the ink's alpha shows the empty part of the bar
            // under the fill.
            Imagen("HUD_SpellInk", rt, new Vector2(0f, 1f),
                new Vector2(anchoBarra, 1f), SpritesHud.Blanco, new Color(Tinta.r, Tinta.g, Tinta.b, 0.35f));
            _hechizoProgreso = Imagen("HUD_SpellInkFill", rt, Vector2.zero,
                new Vector2(anchoBarra, 3f), SpritesHud.Blanco, Color.white);
            _hechizoProgreso.type = Image.Type.Filled;
            _hechizoProgreso.fillMethod = Image.FillMethod.Horizontal;
        }

        // Texto del libro: tinta pura, centrado en su caja.
        static void Colocar(Text t, float x, float y, float w, float h, int tam)
        {
            // Sets position, size and font. The best-fit maximum equals the new size, so text can
            // only shrink, down to 9 unless the caller raises the minimum afterwards.
            Rt(t).anchoredPosition = new Vector2(x, y);
            Rt(t).sizeDelta = new Vector2(w, h);
            // Quitamos la sombra estándar porque afea sobre papel.
            t.fontSize = tam;
            t.resizeTextMaxSize = tam;
            // An UpperCenter alignment is kept; every other alignment becomes MiddleCenter.
            if (t.alignment != TextAnchor.UpperCenter)
                t.alignment = TextAnchor.MiddleCenter;

            t.resizeTextMinSize = 9;
            t.color = Tinta;
            Shadow s = t.GetComponent<Shadow>();
            if (s != null) s.enabled = false;
        }

        // Tarjeta del próximo lanzamiento de la cola.
        void CrearPreparada(RectTransform padre)
        {
            // Anchored at the bottom centre with x -165. It is hidden at the end of this method
            // until PintarPreparada has a queued cast to show.
            _preparada = Nodo("HUD_ChargedCard", padre, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(-165f, Margen), new Vector2(AnchoPreparada, AltoPreparada));
            Transform t = _preparada.transform;

            Color crema = new Color(0.15f, 0.095f, 0.055f, 0.96f);
            Color borde = new Color(1f, 0.80f, 0.27f, 1f);
            // Layers in creation order, so each draws over the last: a dark plate, cream paper
            // inset by 5, and, if the sprite exists, a sliced glow border reaching 6 beyond the
            // plate on every side.
            Imagen("HUD_ChargedPlate", t, Vector2.zero, new Vector2(AnchoPreparada, AltoPreparada), SpritesHud.Blanco, crema);
            Imagen("HUD_ChargedPaper", t, new Vector2(5f, 5f), new Vector2(320f, 54f), SpritesHud.Blanco,
                new Color(0.87f, 0.78f, 0.60f, 0.98f));
            if (SpritesHud.BordeElegido != null)
                Imagen("HUD_ChargedGlow", t, new Vector2(-6f, -6f), new Vector2(342f, 76f),
                    SpritesHud.BordeElegido, borde).type = Image.Type.Sliced;

            // El icono del próximo lanzamiento, enmarcado.
            float lado = LadoComida;
            // The icon's backing and optional rounded frame share the box at (9, 8). The icon
            // itself is 6 smaller in each dimension.
            Imagen("HUD_ChargedIconBack", t, new Vector2(9f, 8f), new Vector2(lado, lado), SpritesHud.Blanco, new Color(0.77f, 0.66f, 0.46f, 1f));
            if (SpritesHud.BordeRedondeado != null)
                Imagen("HUD_ChargedIconFrame", t, new Vector2(9f, 8f), new Vector2(lado, lado), SpritesHud.BordeRedondeado,
                    new Color(GrosorMarcoBarra, 0.38f, 0.14f, 1f)).type = Image.Type.Sliced;
            _preparadaIcono = Imagen("HUD_ChargedIcon", t, new Vector2(BordeMarcoY, BajoMarco), new Vector2(lado - 6f, lado - 6f), null, Color.white);
            _preparadaIcono.preserveAspect = true;

            // Qué hay, ocupando todo el ancho que queda a la derecha del icono; los
            // nombres más largos se encogen por su cuenta.
            float x = 9f + lado + 8f;
            float ancho = AnchoPreparada - x - 10f;
            _preparadaTexto = Texto("HUD_ChargedName", t, new Vector2(x, 26.88f), new Vector2(ancho, 26f),
                TextAnchor.MiddleLeft, 19, Tinta);
            // Only the name shrinks to fit, from 19 down to 12. The italic subtitle keeps size 13.
            _preparadaTexto.resizeTextForBestFit = true;
            _preparadaTexto.resizeTextMinSize = 12;
            _preparadaTexto.resizeTextMaxSize = 19;
            _preparadaSub = Texto("HUD_ChargedHow", t, new Vector2(x, 7f), new Vector2(ancho, VhHuecoUtil), TextAnchor.MiddleLeft, 13,
                new Color(0.43f, 0.28f, 0.14f));
            _preparadaSub.fontStyle = FontStyle.Italic;

            // Pequeña lengüeta con el título, pegada al borde superior de la tarjeta.
            Vector2 arriba = new Vector2(90f, 60f);
            Imagen("HUD_ChargedTab", t, arriba, new Vector2(AnchoMira, VhLadoToki), SpritesHud.Blanco, crema);
            if (SpritesHud.BordeRedondeado != null)
                Imagen("HUD_ChargedTabFrame", t, arriba, new Vector2(AnchoMira, VhLadoToki), SpritesHud.BordeRedondeado, borde).type = Image.Type.Sliced;
            Color colorLetra = new Color(1f, 0.84f, 0.43f);
            _preparadaTitulo = Texto("HUD_ChargedTitle", t, arriba, new Vector2(AnchoMira, VhLadoToki), TextAnchor.MiddleCenter, 13, colorLetra);
            // Shadows are turned off for the two texts on the paper. The title on the dark tab
            // keeps whatever shadow Texto gave it.
            foreach (Text sombra in new[] { _preparadaTexto, _preparadaSub })
            {
                Shadow s = sombra.GetComponent<Shadow>();
                if (s != null) s.enabled = false;
            }

            _preparada.SetActive(false);
        }

        void PintarPreparada()
        {
            // The card shows only when the queue has entries, and Cola[0] is read only after
            // NumCola > 0 has been checked.
            bool visible = _estado.NumCola > 0;
            Activar(_preparada, visible);
            if (!visible) return;

            // El próximo de la cola, con el número de los que vienen detrás.
            IconoHud prox = _estado.Cola[0];
            // The icon is set on every call. Only the texts below are guarded by the cached
            // values.
            Poner(_preparadaIcono, prox.Icono, Color.white);
            // When the entry has no Nombre, its Texto serves as the name.
            string nombre = prox.Nombre ?? prox.Texto;
            // The texts are rewritten only when the count, the name or the how-text differs from
            // what was last shown.
            if (_preparadaN != _estado.NumCola || _preparadaNombre != nombre ||
                _preparadaComo != prox.Texto)
            {
                _preparadaN = _estado.NumCola;
                _preparadaNombre = nombre;
                _preparadaComo = prox.Texto;
                // Extra entries are shown as a suffix: with NumCola 3 and name "Bola" the text is
                // "Bola  +2".
                Poner(_preparadaTexto, _estado.NumCola > 1 ? nombre + "  +" + (_estado.NumCola - 1) : nombre);
                // The how-line appears only when there is a separate Nombre and a non-empty Texto.
                // Otherwise it would repeat the name, so it is left empty.
                Poner(_preparadaSub, prox.Nombre != null && !String.IsNullOrEmpty(prox.Texto) ? Tr.Get("hud_charged_how", prox.Texto.ToLowerInvariant()) : "");
                Poner(_preparadaTitulo, Tr.Get("hud_charged_title"));
            }
        }

        // Un color rebajado hacia la tinta, para que se lea sobre papel.
        static Color EnPapel(Color c)
        {
            // Each component becomes 40% of c plus 60% of Tinta.
            return Color.Lerp(c, Tinta, 0.60f);
        }

        // Barra sin marco y sin brillos, bajo la mira. Empieza oculta.
        void CrearMira(RectTransform padre)
        {
            // Anchored at the screen centre and offset to (-75, -52). The dark back is drawn 1
            // beyond the fill at its left and bottom edges, 152 by 8 against the fill's 6 in
            // height.
            _mira = Rt(Nodo("HUD_ReticleBar", padre, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-75f, -52f), new Vector2(AnchoMira, 6f)));
            Imagen("HUD_ReticleBarBack", _mira, new Vector2(-1f, -1f), new Vector2(152f, 8f),
                SpritesHud.Blanco, new Color(0f, 0f, 0f, GrosorMarcoVida));
            _miraRelleno = Imagen("HUD_ReticleBarFill", _mira, Vector2.zero,
                new Vector2(AnchoMira, 6f), SpritesHud.Blanco, Color.white);
            _miraRelleno.type = Image.Type.Filled;
            _miraRelleno.fillMethod = Image.FillMethod.Horizontal;
            // The bar starts hidden, so a fill is not shown before it is first updated.
            _mira.gameObject.SetActive(false);
        }

        // Placa del contador, arriba y centrada.
        void CrearContador(RectTransform padre)
        {
            // Anchored at the top centre. The x offset of -140 is half of the 280 width.
            _contador = Rt(Nodo("HUD_Counter", padre, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(-140f, -130f), new Vector2(280f, 42f)));
            // Uses the sliced plate sprite when there is one, and otherwise a translucent black
            // box.
            if (_placa != null)
            {
                Imagen("HUD_CounterPlate", _contador, Vector2.zero, new Vector2(280f, 42f), _placa, Color.white)
                    .type = Image.Type.Sliced;
            }
            else
            {
                Imagen("HUD_CounterPlate", _contador, Vector2.zero, new Vector2(280f, 42f), SpritesHud.Blanco,
                    new Color(0f, 0f, 0f, GrosorMarcoVida));
            }
            _contadorTexto = Texto("HUD_CounterText", _contador, Vector2.zero, new Vector2(280f, 42f),
                TextAnchor.MiddleCenter, 20, Color.white);
        }

        // Las ranuras del Paso y del Manto, con su icono, su espera y su tecla.
        void CrearPaso(RectTransform padre)
        {
            // Shared centre of the icon, ring and seconds text in both 84-wide slots. The 38-unit
            // icon is placed by subtracting half its side, 19.
            Vector2 centroPaso = new Vector2(42f, 60f);
            _paso = Nodo("HUD_DashSlot", padre,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(84f, AltoTarjeta));

            if (HayTarjetas)
                FondoTarjeta("HUD_DashCard", _paso.transform, 84f, Tarjeta);
            else
                Imagen("HUD_DashSlotFrame", _paso.transform, Vector2.zero, new Vector2(84f, 84f), _slot, Color.white);

            _pasoIcono = Imagen("HUD_DashIcon", _paso.transform, centroPaso - new Vector2(19f, 19f),
                new Vector2(38f, 38f), _pasoSprite, Color.white);
            _pasoIcono.preserveAspect = true;

            // In card mode the cooldown is a ring around the icon. Otherwise it is a dark veil
            // over the slot, turned radial by Radial just below.
            _pasoEnfriamiento = HayTarjetas
                ? Anillo("HUD_DashRing", _paso.transform, centroPaso, 60f, AnilloAzul)
                : Imagen("HUD_DashCooldownFill", _paso.transform, new Vector2(9f, 9f),
                    new Vector2(66f, 66f), _espera ?? SpritesHud.Blanco, new Color(0.05f, 0.22f, GrosorMarcoVida, 0.82f));
            // Con anillo no hay velo que barra: el arco horario vive en el anillo.
            if (!HayTarjetas) Radial(_pasoEnfriamiento);

            _pasoTiempo = Texto("HUD_DashSeconds", _paso.transform, centroPaso - new Vector2(VhLadoToki, 16f),
                new Vector2(44f, 32f), TextAnchor.MiddleCenter, 26, new Color(0.75f, 0.92f, 1f));
            // Tries the built-in font. If the lookup returns null the font from Texto is kept, and
            // any exception is swallowed so the text is still created.
            try { _pasoTiempo.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf") ?? _pasoTiempo.font; }
            catch (Exception) { }
            // A dark outline offset by 1.6 keeps the seconds readable over the icon and the ring.
            Outline contornoPaso = _pasoTiempo.gameObject.AddComponent<Outline>();
            contornoPaso.effectColor = new Color(0f, 0f, 0f, 0.95f);
            contornoPaso.effectDistance = new Vector2(1.6f, -1.6f);
            _pasoTecla = Texto("HUD_DashKey", _paso.transform, new Vector2(10f, 78f),
                new Vector2(24f, 16f), TextAnchor.UpperLeft, 13, MTGui.Oro);

            // The slot's name goes below the card at y -15. It is 96 wide, so it overhangs the
            // 84-wide slot by 6 on each side.
            Texto("HUD_DashName", _paso.transform, new Vector2(-6f, -15f), new Vector2(96f, 13f),
                TextAnchor.MiddleCenter, 11, MTGui.Texto).text = Tr.Get("hud_step_name");

            _manto = Nodo("HUD_MantleSlot", padre,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(84f, AltoTarjeta));
            // Created before the card so it draws behind it. It starts with alpha 0, invisible
            // until its colour is changed.
            _mantoBrillo = Imagen("HUD_MantleGlow", _manto.transform, new Vector2(-4f, -4f),
                new Vector2(92f, 112f), SpritesHud.Blanco, new Color(1f, 0.6f, 0.15f, 0f));
            if (HayTarjetas)
                _mantoFondo = FondoTarjeta("HUD_MantleCard", _manto.transform, 84f, Tarjeta);
            else
                Imagen("HUD_MantleSlotFrame", _manto.transform, Vector2.zero, new Vector2(84f, 84f), _slot, Color.white);

            _mantoIcono = Imagen("HUD_MantleIcon", _manto.transform, centroPaso - new Vector2(19f, 19f),
                new Vector2(38f, 38f), _mantoSprite, Color.white);
            _mantoIcono.preserveAspect = true;

            _mantoReloj = HayTarjetas
                ? Anillo("HUD_MantleRing", _manto.transform, centroPaso, 60f, AnilloNaranja)
                : Imagen("HUD_MantleCooldown", _manto.transform, new Vector2(9f, 9f),
                    new Vector2(66f, 66f), _espera ?? SpritesHud.Blanco, new Color(0.35f, 0.12f, 0.02f, 0.8f));
            if (!HayTarjetas) Radial(_mantoReloj);

            // Carga del Manto: barra de la tarjeta o, sin tarjetas, una barra lisa.
            if (HayTarjetas)
            {
                _mantoCarga = CargaTarjeta("HUD_MantleCharge", _manto.transform,
                    new Vector2(10f, 10f), AltoPreparada);
            }
            else
            {
                // The plain charge bar is 68 wide at x 8, leaving 8 on each side of the 84-wide
                // slot, over a 70% black back.
                Imagen("HUD_MantleChargeBack", _manto.transform, new Vector2(8f, 5f),
                    new Vector2(68f, 4f), SpritesHud.Blanco, new Color(0f, 0f, 0f, 0.7f));
                _mantoCarga = Imagen("HUD_MantleCharge", _manto.transform, new Vector2(8f, 5f), new Vector2(68f, 4f),
                    SpritesHud.Blanco, MTGui.Naranja);
                _mantoCarga.type = Image.Type.Filled;
                _mantoCarga.fillMethod = Image.FillMethod.Horizontal;
            }

            _mantoTiempo = Texto("HUD_MantleSeconds", _manto.transform, centroPaso - new Vector2(VhLadoToki, 16f),
                new Vector2(44f, 32f), TextAnchor.MiddleCenter, 24, new Color(1f, 0.8f, 0.5f));
            try { _mantoTiempo.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf") ?? _mantoTiempo.font; }
            catch (Exception) { }
            Outline contornoT = _mantoTiempo.gameObject.AddComponent<Outline>();
            contornoT.effectColor = new Color(0f, 0f, 0f, 0.95f);
            contornoT.effectDistance = new Vector2(1.6f, -1.6f);
            _mantoTecla = Texto("HUD_MantleKey", _manto.transform, new Vector2(10f, 78f),
                new Vector2(24f, 16f), TextAnchor.UpperLeft, 13, MTGui.Oro);


            Texto("HUD_MantleName", _manto.transform, new Vector2(-6f, -15f), new Vector2(96f, 13f),
                TextAnchor.MiddleCenter, 11, MTGui.Texto).text = Tr.Get("hud_mantle_name");
        }

        // Efecto de una barra de recurso, encajado en el hueco del carril.
        // RectMask2D recorta lo que se salga del rect.
        void CrearEfectoBarra(int i, Transform fila, bool cresta)
        {
            // The mask covers the rail's gap Hueco and reaches AltoEfecto above it, so crests and
            // particles can rise over the bar while RectMask2D clips the rest. _mascaras and the
            // other arrays indexed by i must already be long enough to hold i.
            RectTransform mascara = Rt(Nodo("HUD_ResourceFx", fila, Vector2.zero, Vector2.zero,
                new Vector2(Hueco.x, Hueco.y),
                new Vector2(Hueco.width, Hueco.height + AltoEfecto)));
            mascara.gameObject.AddComponent<RectMask2D>();
            _mascaras[i] = mascara;

            // Solo el fuego y las chispas tienen cresta sobre el carril.
            string crestaClave = !cresta ? null : (i == 3 ? "fuego" : i == 2 ? "chispas" : null);
            if (crestaClave != null)
            {
                // For i == 3 the crest starts 35% up the gap and is 65% of it plus AltoEfecto
                // high, so its top meets the mask's top. For i == 2 it starts at the bottom. It
                // begins fully transparent.
                _cresta[i] = Imagen("HUD_ResourceCrest", mascara,
                    new Vector2(0f, i == 3 ? Hueco.height * 0.35f : 0f),
                    new Vector2(Hueco.width, i == 3 ? Hueco.height * 0.65f + AltoEfecto : Hueco.height + VhHuecoUtil),
                    SpritesHud.Barra(crestaClave), new Color(1, 1, 1, 0f));
            }

            // Maps the bar index to a particle sprite set: 3 uses set 2, 1 uses set 1, 0 uses set
            // 0, and any other index uses set 3.
            int particula = i == 3 ? 2 : i == 1 ? 1 : i == 0 ? 0 : 3;
            // Ten particles per bar. The image, life, duration, origin and drift arrays are
            // parallel and indexed by the same k, so all of them must keep the same length.
            _particulas[i] = new Image[10];
            _vidaParticula[i] = new float[10];
            _duraParticula[i] = new float[10];
            _origenParticula[i] = new Vector2[10];
            _derivaParticula[i] = new Vector2[10];
            for (int k = 0; k < 10; k++)
            {
                // k % 4 cycles through the variants, so the ten particles use 0,1,2,3,0,1,2,3,0,1.
                // Each starts transparent, and its centred pivot makes its position refer to its
                // middle.
                Image d = Imagen("HUD_ResourceParticle", mascara, Vector2.zero, new Vector2(10, 10),
                    SpritesHud.Particula(particula, k % 4), new Color(1, 1, 1, 0f));
                d.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                _particulas[i][k] = d;
            }

        }

    }
}
