/*
 * Draws the neighbour-ads tab of the guild board: a scrollable list on the left and, beside it,
 * either the selected ad's details with its actions or a form for posting a new one. Selection,
 * form values and the feedback line live in instance fields, so they persist across the per-frame
 * Dibujar calls, and clicks change them. Ads are read from Anuncios.Lista every frame and matched
 * by id. Every change goes out through Anuncios.Publicar, Aceptar or Accion.
 */
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using PRIRONOR.Gremio.Guardias;
using UnityEngine;

namespace PRIRONOR.Gremio.Bolsa
{
    /// <summary>Anuncios entre vecinos: se anda por el tablón y se lee lo que otros ofrecen o piden.</summary>
    internal sealed class PestanaAnuncios : Quests.IPestanaTablon
    {
        /// <summary>
        /// Unscaled width of the list column; UiPergamino.Px scales it by s before use.
        /// </summary>
        const float AnchoLista = 220f;

        /// <summary>
        /// Id of the selected ad, or -1 for none; only the id is kept, and the ad is looked up
        /// again each frame.
        /// </summary>
        int _elegido = -1;
        /// <summary>
        /// True while the posting form replaces the detail sheet.
        /// </summary>
        bool _publicando;
        /// <summary>
        /// Form values stay set after posting and after Abrir, which resets only the message and
        /// the form flag.
        /// </summary>
        AnunciosRules.Tipo _tipo;
        int _oficio;
        int _precio = 20;
        int _dias = 1;
        /// <summary>
        /// -1 means no role; Oficio shows a role only when Rol is 0 or more.
        /// </summary>
        int _rol = -1;
        string _mensaje;
        Vector2 _scroll;

        public string Etiqueta { get { return Tr.Get("gremio_anuncio_tab"); } }
        public string Titulo { get { return Tr.Get("gremio_anuncio_titulo"); } }
        public string Icono { get { return "UI/ventana_correo.png"; } }

        public string Subtitulo(Player p)
        {
            // One reputation value is read twice, through Trabajos and through Cumplidos, to fill
            // the two numbers of the subtitle.
            int rep = Anuncios.Reputacion(p.GetPlayerID());
            return Tr.Get("gremio_anuncio_tu_rep",
                AnunciosRules.Trabajos(rep), AnunciosRules.Cumplidos(rep));
        }

        public void Abrir(Player p)
        {
            _mensaje = null;
            _publicando = false;
        }

        public void Dibujar(Player p, Vector3 tablon, Rect zona, Rect acciones, float s)
        {
            Rect listaZona = new Rect(
                zona.x, zona.y, UiPergamino.Px(AnchoLista, s), zona.height);
            Lista(p, listaZona, s);

            // The sheet starts 10 scaled pixels right of the list and takes the rest of the zone's
            // width.
            Rect hoja = new Rect(
                listaZona.xMax + UiPergamino.Px(10f, s), zona.y,
                zona.xMax - listaZona.xMax - UiPergamino.Px(10f, s), zona.height);
            hoja = UiPergamino.Hoja(hoja, s, false);

            float x = acciones.xMax;
            // Buttons are laid out right to left: BotonDerecha moves x leftwards past each button
            // it draws.
            if (!_publicando && UiPergamino.BotonDerecha(
                    ref x, acciones.y, Tr.Get("gremio_anuncio_nuevo"), s))
            {
                _publicando = true;
                _mensaje = null;
            }
            // Shrinking acciones to end at x makes the buttons drawn later by Formulario or
            // Detalle start to the left of the "new" button.
            acciones.width = x - acciones.x;

            if (_publicando)
                Formulario(p, hoja, acciones, s);
            else
            {
                // Null when no listed ad has the stored id, for example once it is no longer in
                // the list; the empty-sheet text then shows.
                var elegido = Elegido();
                if (elegido == null)
                    UiPergamino.Escribir(hoja, Tr.Get("gremio_anuncio_vacio"),
                        Letra.Suave, s, TextAnchor.UpperLeft, true);
                else
                    Detalle(p, elegido, hoja, acciones, s);
            }

            // The feedback line covers the bottom 16 scaled pixels of the sheet.
            if (!string.IsNullOrEmpty(_mensaje))
                UiPergamino.Escribir(new Rect(
                    hoja.x, hoja.yMax - UiPergamino.Px(16f, s), hoja.width,
                    UiPergamino.Px(16f, s)), _mensaje, Letra.Aviso, s,
                    TextAnchor.MiddleLeft, false);
        }

        AnunciosRules.Anuncio Elegido()
        {
            foreach (var a in Anuncios.Lista())
                if (a.Id == _elegido) return a;
            return null;
        }

        /// <summary>
        /// Open ads are listed for everyone; an ad in any other state only for its author or the
        /// other party.
        /// </summary>
        static bool Visible(Player p, AnunciosRules.Anuncio a)
        {
            long yo = p.GetPlayerID();
            return a.Estado == AnunciosRules.Estado.Abierto
                || a.Autor == yo || a.Otro == yo;
        }

        void Lista(Player p, Rect marco, float s)
        {
            Rect grida = UiPergamino.Lista(marco, s);
            float fila = UiPergamino.Px(25f, s);

            var todos = Anuncios.Lista();
            int visibles = 0;
            // Visible ads are counted first, so the scroll content can be sized before any row is
            // drawn.
            foreach (var a in todos) if (Visible(p, a)) visibles++;
            // At s = 1 with 10 visible ads, 250 px of rows in a 200 px grid exceeds the height, so
            // rows lose 14 px of width for the scrollbar.
            float ancho = visibles * fila > grida.height
                ? grida.width - UiPergamino.Px(14f, s) : grida.width;

            _scroll = GUI.BeginScrollView(grida, _scroll,
                new Rect(0, 0, ancho, Mathf.Max(grida.height, visibles * fila)));
            int n = 0;
            foreach (var a in todos)
            {
                if (!Visible(p, a)) continue;
                string titulo = Tr.Get("gremio_anuncio_corto_" + (int)a.Tipo)
                    + " " + a.NombreAutor + " · " + Oficio(a);
                // A row is highlighted only when it is selected and the form is closed; clicking
                // it selects the ad and closes the form.
                if (UiPergamino.Fila(new Rect(0, n * fila, ancho, fila), s,
                        titulo, a.PrecioDia + "/" + Tr.Get("gremio_anuncio_dia"),
                        a.Id == _elegido && !_publicando, false,
                        Correo.IconosComunicacion.Mensaje))
                {
                    _elegido = a.Id;
                    _publicando = false;
                    _mensaje = null;
                }
                n++;
            }
            GUI.EndScrollView();

            // The empty-list notice is drawn after the scroll view, over the same grid.
            if (visibles == 0)
                EstadoListaVacia.Dibujar(grida, Tr.Get("gremio_anuncio_ninguno"), s,
                    null, IconosListaVacia.Anuncios);
        }

        void Detalle(Player p, AnunciosRules.Anuncio a, Rect hoja, Rect acciones, float s)
        {
            long yo = p.GetPlayerID();
            float y = hoja.y;

            // The reputation shown is the author's, not the viewer's; with zero jobs a "no
            // reputation" text replaces the counts.
            int rep = Anuncios.Reputacion(a.Autor);
            UiPergamino.TituloHoja(ref y, hoja,
                Tr.Get("gremio_anuncio_tipo_" + (int)a.Tipo) + ": " + Oficio(a),
                a.NombreAutor + " · " + (AnunciosRules.Trabajos(rep) > 0
                    ? Tr.Get("gremio_anuncio_rep", AnunciosRules.Trabajos(rep),
                        AnunciosRules.Cumplidos(rep))
                    : Tr.Get("gremio_anuncio_sin_rep")), s);
            UiPergamino.DatoOro(ref y, hoja, Tr.Get("gremio_anuncio_precio"), a.PrecioDia, s);
            UiPergamino.Dato(ref y, hoja, Tr.Get("gremio_anuncio_dias"),
                a.Dias.ToString(), s);
            UiPergamino.DatoOro(ref y, hoja, Tr.Get("gremio_anuncio_total"), a.Total,
                s, Letra.HojaTitulo);
            y += UiPergamino.Px(6f, s);
            UiPergamino.Parrafo(ref y, hoja, Estado(a, yo), Letra.Suave, s);

            float x = acciones.xMax;
            bool miAnuncio = a.Autor == yo || a.Otro == yo;
            // Open ads by someone else offer accept, or hire for contracts; the text key receives
            // the total.
            if (a.Estado == AnunciosRules.Estado.Abierto && a.Autor != yo)
            {
                if (UiPergamino.BotonDerecha(ref x, acciones.y,
                        Tr.Get(a.Tipo == AnunciosRules.Tipo.Contrato
                            ? "gremio_anuncio_contratar" : "gremio_anuncio_aceptar",
                            a.Total), s))
                {
                    // Aceptar reports its result through _mensaje; returning stops any further
                    // buttons this frame.
                    Anuncios.Aceptar(p, a, out _mensaje);
                    return;
                }
            }
            else if (a.Estado == AnunciosRules.Estado.Abierto)
            {
                if (UiPergamino.BotonDerecha(ref x, acciones.y,
                        Tr.Get("gremio_anuncio_cancelar"), s))
                {
                    Anuncios.Accion(p, "anuncio.cancelar", a, null);
                    _mensaje = Tr.Get("gremio_anuncio_cancelado");
                    return;
                }
            }
            else if (a.Estado == AnunciosRules.Estado.EnCurso && a.Paga == yo)
            {
                if (UiPergamino.BotonDerecha(ref x, acciones.y,
                        Tr.Get("gremio_anuncio_terminar"), s))
                    Anuncios.Accion(p, "anuncio.terminar", a, null);
                if (!a.Queja && UiPergamino.BotonDerecha(ref x, acciones.y,
                        Tr.Get("gremio_anuncio_quejarse"), s))
                {
                    Anuncios.Accion(p, "anuncio.queja", a, null);
                    _mensaje = Tr.Get("gremio_anuncio_queja_hecha");
                    return;
                }
            }
            else if (a.Estado == AnunciosRules.Estado.Cerrado && miAnuncio)
            {
                // Each side rates separately: the author's flag if the viewer wrote the ad,
                // otherwise the other party's.
                bool valorado = a.Autor == yo ? a.ValoroAutor : a.ValoroOtro;
                if (!valorado)
                {
                    // The rating travels as the string "0" or "1" in the action's last argument.
                    if (UiPergamino.BotonDerecha(ref x, acciones.y,
                            Tr.Get("gremio_anuncio_no_cumplio"), s))
                        Anuncios.Accion(p, "anuncio.valorar", a, "0");
                    if (UiPergamino.BotonDerecha(ref x, acciones.y,
                            Tr.Get("gremio_anuncio_cumplio"), s))
                        Anuncios.Accion(p, "anuncio.valorar", a, "1");
                }
            }
        }

        static string Estado(AnunciosRules.Anuncio a, long yo)
        {
            if (a.Estado == AnunciosRules.Estado.Abierto)
                return Tr.Get(a.Tipo == AnunciosRules.Tipo.Contrato
                    ? "gremio_anuncio_abierto_pagado" : "gremio_anuncio_abierto");
            if (a.Estado == AnunciosRules.Estado.EnCurso)
            {
                // Without a ZNet instance the current time counts as 0.
                double ahora = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
                // Remaining seconds divided by 1800, never below zero: 2700 seconds left shows
                // "1.5".
                float horas = (float)System.Math.Max(0, (a.Fin - ahora) / 1800.0);
                return Tr.Get("gremio_anuncio_en_curso", a.NombreOtro, horas.ToString("0.#"))
                    + (a.Queja ? " " + Tr.Get("gremio_anuncio_con_queja") : "");
            }
            return Tr.Get("gremio_anuncio_cerrado");
        }

        static string Oficio(AnunciosRules.Anuncio a)
        {
            return Tr.Get("gremio_anuncio_oficio_" + a.Oficio)
                + (a.Rol >= 0 ? " (" + SelectorRol.Nombre(a.Rol) + ")" : "");
        }

        // --- formulario de publicar -------------------------------------------------

        void Formulario(Player p, Rect hoja, Rect acciones, float s)
        {
            float y = hoja.y;
            UiPergamino.Encabezado(ref y, hoja, Tr.Get("gremio_anuncio_nuevo"), s);

            float x = hoja.x;
            // The two ad types are the enum values 0 and 1, cast from the loop index.
            for (int i = 0; i <= 1; i++)
                if (UiPergamino.Opcion(ref x, y, Tr.Get("gremio_anuncio_tipo_" + i),
                        _tipo == (AnunciosRules.Tipo)i, s))
                    _tipo = (AnunciosRules.Tipo)i;
            y += UiPergamino.Px(36f, s);

            x = hoja.x;
            // Six trades; a button that would pass the sheet's right edge starts a new row 34
            // scaled pixels lower.
            for (int i = 0; i < 6; i++)
            {
                string oficio = Tr.Get("gremio_anuncio_oficio_" + i);
                if (x + UiPergamino.AnchoBoton(oficio, s) > hoja.xMax)
                {
                    x = hoja.x;
                    y += UiPergamino.Px(34f, s);
                }
                if (UiPergamino.Opcion(ref x, y, oficio, _oficio == i, s))
                    _oficio = i;
            }
            y += UiPergamino.Px(38f, s);

            // Only trade 5 shows the role selector.
            if (_oficio == 5)
                _rol = SelectorRol.Dibujar(ref y, hoja, _rol, s);

            float alto = UiPergamino.Px(20f, s);
            float ancho = UiPergamino.Px(90f, s);
            UiPergamino.Escribir(new Rect(hoja.x, y, hoja.width * 0.5f, alto),
                Tr.Get("gremio_anuncio_precio"), Letra.Hoja, s, TextAnchor.MiddleLeft, false);
            // Price is capped at 1000 and days at 7 by the Cantidad calls.
            _precio = UiPergamino.Cantidad(
                new Rect(hoja.xMax - ancho, y, ancho, alto),
                _precio, 1000, s);
            y += alto + UiPergamino.Px(6f, s);

            UiPergamino.Escribir(new Rect(hoja.x, y, hoja.width * 0.5f, alto),
                Tr.Get("gremio_anuncio_dias"), Letra.Hoja, s, TextAnchor.MiddleLeft, false);
            _dias = UiPergamino.Cantidad(
                new Rect(hoja.xMax - ancho, y, ancho, alto),
                _dias, 7, s);
            y += alto + UiPergamino.Px(6f, s);

            UiPergamino.Raya(new Rect(hoja.x, y, hoja.width, UiPergamino.Linea(s)));
            y += UiPergamino.Px(6f, s);
            // The total is price times days: 20 per day for 3 days shows 60.
            UiPergamino.DatoOro(ref y, hoja, Tr.Get("gremio_anuncio_total"), _precio * _dias,
                s, Letra.HojaTitulo);
            UiPergamino.Parrafo(ref y, hoja,
                Tr.Get(_tipo == AnunciosRules.Tipo.Contrato
                    ? "gremio_anuncio_nota_pagas" : "gremio_anuncio_nota_cobras"), Letra.Suave, s);

            float bx = acciones.xMax;
            // Going back keeps the entered values for the next time the form opens.
            if (UiPergamino.BotonDerecha(ref bx, acciones.y, Tr.Get("gremio_ui_back"), s))
            {
                _publicando = false;
                return;
            }
            if (UiPergamino.BotonDerecha(ref bx, acciones.y,
                    Tr.Get("gremio_anuncio_publicar"), s))
            {
                // The form closes only when Publicar succeeds; otherwise it stays open and
                // _mensaje holds the returned text.
                if (Anuncios.Publicar(p, _tipo, _oficio, _precio, _dias, out _mensaje, _rol))
                    _publicando = false;
            }
        }
    }
}
