/*
 * Lists the adventurers that can be hired near the board: names on the left, the chosen one's
 * contract sheet on the right, and the sign button in the action strip. `Dibujar` refreshes the
 * candidates through `ContratacionAventurero.Candidatos` at most once per second of unscaled time
 * and keeps the selection while it is still free. After a successful hire a stamp shows for 1.6 s.
 * During that time refreshing pauses and the selection is frozen; afterwards the selection is
 * cleared and a refresh is forced. `Abrir` resets this state and loads the stamp texture once.
 */
using System.Collections.Generic;
using PRIRONOR.Core;
using I18n = PRIRONOR.Core.I18n;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.Npc;
using PRIRONOR.Gremio.Guardias;
using UnityEngine;

namespace PRIRONOR.Gremio.Quests
{
    /// <summary>
    /// «Contratos del día»: los aventureros que se pueden contratar cerca del
    /// tablón. La lista se rellena con los candidatos libres alrededor.
    /// </summary>
    internal sealed class PestanaAventureros : IPestanaTablon
    {
        const float AnchoLista = 170f;
        /// <summary>
        /// Seconds of unscaled time between candidate refreshes.
        /// </summary>
        const float Refresco = 1f;
        /// <summary>
        /// Seconds the stamp stays on the sheet after signing.
        /// </summary>
        const float SelloDura = 1.6f;

        /// <summary>
        /// Filled in place by `ContratacionAventurero.Candidatos` on each refresh.
        /// </summary>
        readonly List<AventureroGremio> _candidatos = new List<AventureroGremio>(16);

        AventureroGremio _elegido;
        /// <summary>
        /// `_refrescarEn` is when the next refresh is due; `_selloHasta` is when the stamp ends, 0
        /// when there is none.
        /// </summary>
        float _refrescarEn, _selloHasta;
        string _mensaje;
        Texture2D _sello;
        Vector2 _scroll;

        public string Etiqueta { get { return I18n.Tr.Get("gremio_adv_board_dia"); } }
        public string Titulo { get { return I18n.Tr.Get("gremio_adv_board_dia"); } }
        public string Icono { get { return "UI/ventana_espadas_alquiler.png"; } }
        public string Subtitulo(Player p) { return I18n.Tr.Get("gremio_adv_board_intro"); }

        public void Abrir(Player p)
        {
            _elegido = null;
            _refrescarEn = 0f;
            _selloHasta = 0f;
            _mensaje = null;
            _scroll = Vector2.zero;
            if (_sello == null) _sello = Iconos.Textura("UI/sello_completado.png");
        }

        public void Dibujar(Player p, Vector3 tablon, Rect zona, Rect acciones, float s)
        {
            bool sellando = Time.unscaledTime < _selloHasta;
            // Refreshing waits while the stamp shows, so the just-hired adventurer, no longer
            // free, is not dropped from under it.
            if (Time.unscaledTime >= _refrescarEn && !sellando)
            {
                _refrescarEn = Time.unscaledTime + Refresco;
                ContratacionAventurero.Candidatos(tablon, _candidatos);
                // Mientras dure el sello no se toca la elección. Fuera de él,
                // si el elegido ya no está libre, se deja de mostrar.
                if (_elegido != null && _selloHasta <= 0f && !ContratacionAventurero.Libre(_elegido)) _elegido = null;
                // With nothing chosen, the first candidate is selected by default.
                if (_elegido == null && _candidatos.Count > 0) _elegido = _candidatos[0];
            }
            // Stamp expired: this frame may still refresh with the old choice, but the selection
            // is then cleared and `_refrescarEn` zeroed. E.g. a hire at t = 10 stamps until 11.6,
            // and the frame after that reselects the first free candidate.
            if (_selloHasta > 0f && !sellando) { _elegido = null; _selloHasta = 0f; _refrescarEn = 0f; }

            // The placeholder appears only when both the list and the selection are empty, so a
            // held selection keeps its sheet.
            if (_candidatos.Count == 0 && _elegido == null)
            {
                EstadoListaVacia.Dibujar(zona, I18n.Tr.Get("gremio_adv_board_empty"),
                    s, null, IconosListaVacia.Soldados);
                return;
            }

            Rect lista = new Rect(zona.x, zona.y, UiPergamino.Px(AnchoLista, s), zona.height);
            Lista(lista, s);

            Rect hoja = UiPergamino.Hoja(new Rect(lista.xMax + UiPergamino.Px(10f, s), zona.y,
                zona.xMax - lista.xMax - UiPergamino.Px(10f, s), zona.height), s);
            if (_elegido != null) Contrato(p, tablon, hoja, acciones, s);
        }

        void Lista(Rect marco, float s)
        {
            Rect zona = UiPergamino.Lista(marco, s);
            string[] rangos = FuerzaRules.RangosAventurero;
            float alto = UiPergamino.Px(25f, s);
            // Content height is one 25 px row per candidate, including destroyed ones.
            float fondo = _candidatos.Count * alto;
            // Ancho cedido para no tapar el borde derecho de los aventureros
            // cuando el scroll aparece.
            float ancho = (fondo > zona.height)
                ? zona.width - UiPergamino.Px(14f, s)
                : zona.width;

            _scroll = GUI.BeginScrollView(zona, _scroll, new Rect(0f, 0f, ancho, Mathf.Max(zona.height, fondo)));
            for (int i = 0; i < _candidatos.Count; i++)
            {
                AventureroGremio a = _candidatos[i];
                // A destroyed Unity object equals null, so its row is skipped and stays blank.
                if (a == null) continue; // null de Unity: destruido
                // `a.Rango` indexes `FuerzaRules.RangosAventurero`; clicking a row selects it and
                // clears any earlier failure message.
                if (UiPergamino.Fila(new Rect(0f, i * alto, ancho, alto), s, Nombre(a), rangos[a.Rango], a == _elegido, false, InsigniaNpc.De(a.Character)))
                { _elegido = a; _mensaje = null; }
            }
            GUI.EndScrollView();
        }

        void Contrato(Player p, Vector3 tablon, Rect hoja, Rect acciones, float s)
        {
            AventureroGremio a = _elegido;
            float y = hoja.y;

            UiPergamino.Encabezado(ref y, hoja, I18n.Tr.Get("gremio_adv_contrato"), s);
            UiPergamino.Escribir(new Rect(hoja.x, y, hoja.width, UiPergamino.Px(20f, s)), Nombre(a), Letra.HojaTitulo, s, TextAnchor.MiddleLeft, false);
            y += UiPergamino.Px(20f, s);
            UiPergamino.Escribir(new Rect(hoja.x, y, hoja.width, UiPergamino.Px(15f, s)), I18n.Tr.Get("gremio_adv_rank", FuerzaRules.RangosAventurero[a.Rango]) + " · " + I18n.Tr.Get("gremio_adv_role_" + (int)a.Rol), Letra.Suave, s, TextAnchor.MiddleLeft, false);
            y += UiPergamino.Px(23f, s);
            // The weekly wage is derived from the daily wage through `MochilaRules.SueldoSemana`.
            UiPergamino.DatoOro(ref y, hoja, I18n.Tr.Get("gremio_adv_board_wage"), MochilaRules.SueldoSemana(a.SueldoDia()), s);
            UiPergamino.DatoOro(ref y, hoja, I18n.Tr.Get("gremio_adv_board_upfront"), a.Contrato(), s);
            y += UiPergamino.Px(4f, s);
            // Distance from the adventurer to the board, rounded to whole units.
            UiPergamino.Parrafo(ref y, hoja,
                I18n.Tr.Get("gremio_adv_board_where", Mathf.RoundToInt(Vector3.Distance(a.transform.position, tablon))),
                Letra.SuaveCursiva, s, 8f);
            if (!string.IsNullOrEmpty(_mensaje))
                UiPergamino.Parrafo(ref y, hoja, _mensaje, Letra.Aviso, s, 8f);

            // De papel: el sello va en su esquina, como el de los contratos.
            if (Time.unscaledTime < _selloHasta)
            {
                float sello = UiPergamino.Px(56f, s);
                GUI.DrawTexture(new Rect(hoja.xMax - sello, hoja.yMax - sello, sello, sello),
                    _sello, ScaleMode.ScaleToFit, true);
                // Junto al sello, el nombre de quien firmó.
                UiPergamino.Escribir(new Rect(hoja.x, hoja.yMax - UiPergamino.Px(20f, s),
                        hoja.width - sello, UiPergamino.Px(20f, s)),
                    p.GetPlayerName(), Letra.HojaTitulo, s, TextAnchor.MiddleLeft, false);
                return;
            }

            int precio = a.Contrato();
            bool alcanza = Monedas.Tiene(p.GetInventory(), precio);

            float borde = acciones.xMax;
            bool pulsado = false;
            bool habilitado = GUI.enabled;
            // The button is disabled when the player cannot pay; `&` keeps any outer disabled
            // state, and the previous `GUI.enabled` is restored right after.
            GUI.enabled = habilitado & alcanza;
            pulsado = UiPergamino.BotonDerecha(ref borde, acciones.y, I18n.Tr.Get("gremio_adv_firmar", precio), s);
            GUI.enabled = habilitado;
            // The "no gold" notice fills the strip left of the button, up to `borde` as left by
            // `BotonDerecha`.
            if (!alcanza) UiPergamino.Escribir(new Rect(acciones.x, acciones.y, borde - acciones.x, acciones.height),
                I18n.Tr.Get("gremio_adv_no_gold", precio), Letra.MaderaPeque, s, TextAnchor.MiddleLeft, true);

            if (!pulsado) return;
            // On success a centre message is shown and the stamp starts; on failure the reason
            // stays on the sheet until another row is chosen.
            if (ContratacionAventurero.Contratar(p, a, out string aviso))
            {
                p.Message(MessageHud.MessageType.Center, aviso);
                _selloHasta = Time.unscaledTime + SelloDura;
            }
            else _mensaje = aviso;
        }

        /// <summary>
        /// El nombre de la ficha del aventurero o, si no tiene, el de su personaje.
        /// </summary>
        static string Nombre(AventureroGremio a)
        {
            // Falls back to the character's hover name when there is no `FichaNpc` or its name is
            // empty.
            FichaNpc ficha = a.GetComponent<FichaNpc>();
            return ficha != null && !string.IsNullOrEmpty(ficha.Nombre) ? ficha.Nombre : a.Character.GetHoverName();
        }
    }
}
