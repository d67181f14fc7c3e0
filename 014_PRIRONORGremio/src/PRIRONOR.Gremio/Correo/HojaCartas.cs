/*
 * Draws the mail tab with the scroll-based GUI: a list of letters on the left and the selected
 * letter on the right, with delete and claim buttons in the action bar. HojaCartas keeps a parsed
 * copy of the mailbox and reloads it after every Buzon call that changes the stored letters. The
 * selection is kept as a letter id rather than a list index, so it survives reloads and changes in
 * order. Abrir must run before Dibujar, which runs each GUI pass.
 */
using System.Collections.Generic;
using PRIRONOR.Core;
using I18n = PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Gremio.Correo
{
    internal static class DisposicionCorreo
    {
        /// <summary>
        /// Unscaled width of the list column.
        /// </summary>
        private const float AnchoLista = 190f;

        /// <summary>Devuelve la columna de la carta; en lista, la bandeja de la izquierda.</summary>
        internal static Rect Columnas(Rect zona, float s, out Rect lista)
        {
            // Example at scale 1 with zona.x 0 and width 600: the list spans 0 to 190 and the
            // letter column starts at 200 with width 400.
            lista = new Rect(zona.x, zona.y, UiPergamino.Px(AnchoLista, s), zona.height);
            return new Rect(lista.xMax + UiPergamino.Px(10f, s), zona.y,
                zona.xMax - lista.xMax - UiPergamino.Px(10f, s), zona.height);
        }

        /// <summary>Abre la vista desplazable de la bandeja y devuelve la primera fila; si las filas desbordan, se
        /// deja sitio para la barra.</summary>
        internal static Rect EmpezarFilas(Rect marco, float s, int cuantas, ref Vector2 scroll)
        {
            Rect dentro = UiPergamino.Lista(marco, s);
            float alto = UiPergamino.Px(25f, s);
            // Example: 10 rows of 25 make 250, which is taller than a 200 viewport, so rows are 14
            // narrower.
            float ancho = cuantas * alto > dentro.height ? dentro.width - UiPergamino.Px(14f, s) : dentro.width;
            scroll = GUI.BeginScrollView(dentro, scroll,
                new Rect(0f, 0f, ancho, Mathf.Max(dentro.height, cuantas * alto)));
            return new Rect(0f, 0f, ancho, alto);
        }
    }

    /// <summary>Dos columnas dentro del marco de la pestaña: bandeja a la izquierda, carta a la derecha.</summary>
    internal sealed class HojaCartas
    {
        private Vector2 _scroll;
        private Vector2 _hojaScroll;
        private Texture2D _sello;
        private string _mensaje;
        /// <summary>
        /// Marking read is put off to the first draw, so the letter opened by Abrir counts as read
        /// only once it is shown.
        /// </summary>
        private bool _marcarAlMostrar;
        private List<CorreoRules.Carta> _cartas = new List<CorreoRules.Carta>();
        /// <summary>
        /// Id of the selected letter; -1 means none.
        /// </summary>
        private int _elegida = -1;

        public int Nuevas => CorreoRules.Nuevas(_cartas);

        public void Abrir(Player p)
        {
            // Runs before Recargar so that any welcome or rank letters just created are in the
            // list.
            Buzon.Bienvenida(p);
            Buzon.RevisarRango(p);
            _sello = Iconos.Textura("UI/sello_completado.png");
            _scroll = _hojaScroll = Vector2.zero;
            _mensaje = null;
            Recargar(p);
            // Index 0 is the newest letter, because Anadir inserts at the front.
            _elegida = _cartas.Count > 0 ? _cartas[0].Id : -1;
            _marcarAlMostrar = true;
        }

        public void Dibujar(Player p, Rect zona, Rect acciones, float s)
        {
            if (_marcarAlMostrar)
            {
                _marcarAlMostrar = false;
                // Reload because MarcarLeida saved a state change to its own copy of the list.
                if (_elegida >= 0) { Buzon.MarcarLeida(p, _elegida); Recargar(p); }
            }

            DibujarCarta(p, zona, acciones, s);
            // The claim result message uses the left 45% of the action bar, leaving room for the
            // right-aligned buttons.
            if (!string.IsNullOrEmpty(_mensaje))
                UiPergamino.Escribir(new Rect(acciones.x, acciones.y, zona.width * 0.45f, acciones.height),
                    _mensaje, Letra.Madera, s, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// Replaces the copy with newly parsed objects.
        /// </summary>
        private void Recargar(Player p) => _cartas = Buzon.Cartas(p);

        private void DibujarCarta(Player p, Rect zona, Rect acciones, float s)
        {
            if (_cartas.Count == 0)
            {
                EstadoListaVacia.Dibujar(zona, I18n.Tr.Get("gremio_correo_vacio"), s, null,
                    IconosListaVacia.Cartas);
                return;
            }
            // Only the list rectangle comes from the out parameter; col is the return value.
            Rect lista, col = DisposicionCorreo.Columnas(zona, s, out lista);

            Rect fila = DisposicionCorreo.EmpezarFilas(lista, s, _cartas.Count, ref _scroll);
            int elegida = -1;
            for (int i = 0; i < _cartas.Count; i++)
            {
                // The click is only recorded here. The selection changes after the scroll view
                // closes, so the list does not change while rows are being drawn.
                if (UiPergamino.Fila(fila, s, TituloLista(i),
                    _cartas[i].OroPendiente
                        ? I18n.Tr.Get("gremio_correo_con_oro", _cartas[i].Oro) : null, _cartas[i].Id == _elegida,
                    false, IconoCarta(_cartas[i]))) elegida = i;
                fila.y += fila.height;
            }
            GUI.EndScrollView();
            // Clicking the letter already selected does nothing.
            if (elegida >= 0 && _cartas[elegida].Id != _elegida)
            {
                _elegida = _cartas[elegida].Id;
                _hojaScroll = Vector2.zero;
                _mensaje = null;
                Buzon.MarcarLeida(p, _elegida);
                Recargar(p);
            }

            CorreoRules.Carta c = null;
            // The letter is looked up by id in the reloaded list; with _elegida at -1 nothing
            // matches.
            for (int i = 0; i < _cartas.Count; i++) if (_cartas[i].Id == _elegida) c = _cartas[i];
            if (c == null)
            {
                UiPergamino.Escribir(col, I18n.Tr.Get("gremio_correo_elige"), Letra.MaderaSuave, s,
                    TextAnchor.UpperLeft, true);
                return;
            }

            Rect hoja = UiPergamino.Hoja(col, s, false);
            // The seal appears only on letters that had gold and have been claimed.
            bool sello = c.Oro > 0 && !c.OroPendiente && _sello != null;
            float lado = UiPergamino.Px(40, s);
            // The title band is narrowed so the title does not run under the seal.
            Rect banda = new Rect(hoja.x, hoja.y, hoja.width - (sello ? lado + UiPergamino.Px(8, s) : 0), hoja.height);
            float y = hoja.y;
            UiPergamino.TituloHoja(ref y, banda, Buzon.Titulo(c), Detalle(c), s);
            if (sello)
                GUI.DrawTexture(new Rect(hoja.xMax - lado, hoja.y, lado, lado), _sello, ScaleMode.ScaleToFit, true);
            UiPergamino.TextoDesplazable(new Rect(hoja.x, y, hoja.width, hoja.yMax - y), ref _hojaScroll,
                Buzon.Texto(c), Letra.Hoja, s, TextAnchor.UpperLeft);

            float dcha = acciones.xMax;
            bool en = GUI.enabled;
            // Letters holding gold never show the delete button, which matches Buzon.Borrar
            // refusing them.
            if (!c.OroPendiente && UiPergamino.BotonDerecha(ref dcha, acciones.y,
                    I18n.Tr.Get("gremio_correo_borrar"), s))
            {
                Buzon.Borrar(p, c.Id);
                _elegida = -1;
                Recargar(p);
                // Return because c belongs to the list before deletion.
                return;
            }
            // Letters without gold get no claim button.
            if (c.Oro <= 0) return;
            // A claimed letter still shows the button, labelled as already claimed and disabled.
            // The previous GUI.enabled value is restored afterwards.
            GUI.enabled = en && c.OroPendiente;
            bool cobrar = UiPergamino.BotonDerecha(ref dcha, acciones.y,
                c.OroPendiente
                    ? I18n.Tr.Get("gremio_correo_cobrar", c.Oro)
                    : I18n.Tr.Get("gremio_correo_ya_cobrada"), s);
            GUI.enabled = en;
            if (!cobrar) return;
            // The message is shown on success as well as when the inventory is full.
            Buzon.Reclamar(p, c.Id, out _mensaje);
            Recargar(p);
        }

        private string TituloLista(int i) => Buzon.Titulo(_cartas[i]);

        private static Sprite IconoCarta(CorreoRules.Carta c) => IconosCarta.Obtener(c);

        /// <summary>
        /// Day number as stored by Buzon.Hoy, with the pending gold added when there is any.
        /// </summary>
        private static string Detalle(CorreoRules.Carta c) =>
            I18n.Tr.Get("gremio_correo_dia", c.Dia)
            + (c.OroPendiente ? " · " + I18n.Tr.Get("gremio_correo_con_oro", c.Oro) : "");
    }
}
