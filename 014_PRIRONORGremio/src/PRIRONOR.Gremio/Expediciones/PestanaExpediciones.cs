/*
 * Draws the Expeditions tab of the board and sends expeditions. Abrir resets the message, scroll
 * and availability timer. Dibujar runs on every GUI pass: with an expedition under way it shows
 * only its progress. Otherwise it refreshes the _disponibles flags on a timer, draws the
 * destination list, and draws the chosen destination's sheet beside it. List and sheet share
 * _elegido, _compania, _disponibles and _mensaje. Picking a row clears the message. The send
 * button is enabled only when the destination is available and the player carries the cost.
 */
using PRIRONOR.Core;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Gremio.Expediciones
{
    /// <summary>Pestaña «Expediciones» del Tablón (spec PRIRONOR.Gremio): destinos, tres compañías y retorno con resultado.</summary>
    internal sealed class PestanaExpediciones : Quests.IPestanaTablon
    {
        /// <summary>
        /// Starts on the first destination, so Destinos must not be empty.
        /// </summary>
        private ExpedicionesRules.Destino _elegido = ExpedicionesRules.Destinos[0];
        private ExpedicionesRules.Compania _compania = ExpedicionesRules.Compania.Veteranos;
        private Vector2 _scroll;
        private const float AnchoLista = 190f;
        /// <summary>Disponibilidad por destino, recalculada periódicamente.</summary>
        private readonly bool[] _disponibles = new bool[ExpedicionesRules.Destinos.Length];
        /// <summary>Resultado del último envío, mostrado bajo la ficha.</summary>
        private string _mensaje;
        /// <summary>Próximo momento en que se recalcula la disponibilidad.</summary>
        private float _revisarMapa;

        public string Etiqueta { get { return Tr.Get("gremio_exp_tab"); } }
        public string Titulo { get { return Tr.Get("gremio_exp_titulo"); } }
        public string Icono { get { return "UI/ventana_tablon.png"; } }

        public string Subtitulo(Player p) { return Tr.Get("gremio_exp_sub"); }

        /// <summary>
        /// Zeroing _revisarMapa forces availability to be recomputed on the next draw.
        /// </summary>
        public void Abrir(Player p)
        {
            _mensaje = null;
            _scroll = Vector2.zero;
            _revisarMapa = 0f;
            DestinosExploracion.Consultar();
        }

        public void Dibujar(Player p, Vector3 tablon, Rect zona, Rect acciones, float s)
        {
            ExpedicionesRules.EnCurso en = Expediciones.Actual(p);
            if (en != null) { EnCamino(en, UiPergamino.Hoja(zona, s, false), s); return; }

            DestinosExploracion.Consultar();
            if (Time.time >= _revisarMapa) // no en cada OnGUI
            {
                // Rechecks every 5 s once exploration data is ready and every 0.5 s while it is
                // still being fetched, so the list fills in quickly.
                _revisarMapa = Time.time + (DestinosExploracion.Listo ? 5f : 0.5f);
                for (int i = 0; i < _disponibles.Length; i++)
                {
                    // Only the bool is kept; the chosen position is discarded.
                    Vector3 _;
                    _disponibles[i] = DestinosExploracion.Elegir(ExpedicionesRules.Destinos[i], p.transform.position, out _);
                }
            }
            // The list column has a scaled fixed width, and the sheet takes the rest after a
            // scaled 10 px gap.
            Rect marco = new Rect(zona.x, zona.y, UiPergamino.Px(AnchoLista, s), zona.height);
            Lista(marco, s);
            Rect hoja = UiPergamino.Hoja(new Rect(marco.xMax + UiPergamino.Px(10f, s), zona.y,
                                                  zona.xMax - marco.xMax - UiPergamino.Px(10f, s), zona.height), s, false);
            Ficha(p, hoja, acciones, s);
        }

        private void Lista(Rect marco, float s)
        {
            Rect area = UiPergamino.Lista(marco, s);
            float filaH = UiPergamino.Px(25f, s);
            ExpedicionesRules.Destino[] destinos = ExpedicionesRules.Destinos;
            // When the rows overflow, e.g. 10 × 25 = 250 against an area 200 high, the content
            // narrows by 14 scaled px to make room for the scrollbar.
            float ancho = destinos.Length * filaH > area.height ? area.width - UiPergamino.Px(14f, s) : area.width;
            // The content height is never below the area, so a short list still fills it.
            _scroll = GUI.BeginScrollView(area, _scroll, new Rect(0, 0, ancho, Mathf.Max(area.height, destinos.Length * filaH)));
            for (int i = 0; i < destinos.Length; i++)
            {
                // An available row shows one ✦ per danger point, so Peligro 3 gives "✦✦✦".
                // Otherwise it says either "no new ones" or "consulting", depending on whether
                // data is ready.
                if (UiPergamino.Fila(new Rect(0, i * filaH, ancho, filaH), s, Expediciones.Nombre(destinos[i].Id),
                                     _disponibles[i] ? new string('✦', destinos[i].Peligro) : Tr.Get(DestinosExploracion.Listo ? "gremio_exp_sin_nuevos" : "gremio_exp_consultando"),
                                     destinos[i] == _elegido, false, null))
                {
                    _elegido = destinos[i];
                    _mensaje = null;
                }
            }
            GUI.EndScrollView();
        }

        private void Ficha(Player p, Rect hoja, Rect acciones, float s)
        {
            ExpedicionesRules.Destino d = _elegido;
            float y = hoja.y;
            UiPergamino.TituloHoja(ref y, hoja, Expediciones.Nombre(d.Id),
                               Tr.Get(d.Jefe ? "gremio_exp_jefe" : "gremio_exp_mazmorra", d.Peligro), s);
            UiPergamino.Parrafo(ref y, hoja, Tr.Get("gremio_exp_" + d.Id + "_d"), Letra.Hoja, s, 8f);
            float cx = hoja.x;
            // The three companies come from casting indices 0–2 to the enum, with matching label
            // keys.
            for (int i = 0; i <= 2; i++)
            {
                ExpedicionesRules.Compania c = (ExpedicionesRules.Compania)i;
                if (UiPergamino.Opcion(ref cx, y, Tr.Get("gremio_exp_compania_" + i), c == _compania, s))
                    _compania = c;
            }
            y += UiPergamino.Px(36f, s);

            // The cost also drives the refund shown and whether the send button is enabled.
            int coste = ExpedicionesRules.Coste(d, _compania);
            UiPergamino.Dato(ref y, hoja, Tr.Get("gremio_exp_dias_l"),
                             Tr.Get("gremio_exp_dias", ExpedicionesRules.Dias(d, _compania).ToString("0.#")), s);
            UiPergamino.Dato(ref y, hoja, Tr.Get("gremio_exp_exito_l"),
                             ExpedicionesRules.ProbExito(d, _compania) + " % · " +
                             Tr.Get("gremio_exp_parcial", ExpedicionesRules.ProbParcial(_compania)), s);
            UiPergamino.Dato(ref y, hoja, Tr.Get("gremio_exp_devuelve_l"),
                             Numeros.Miles(ExpedicionesRules.Devolucion(coste, _compania)), s);
            UiPergamino.Raya(new Rect(hoja.x, y, hoja.width, UiPergamino.Linea(s)));
            y += UiPergamino.Px(6f, s);
            UiPergamino.DatoOro(ref y, hoja, Tr.Get("gremio_exp_coste_l"), coste, s, Letra.HojaTitulo);

            // The lookup is by reference in Destinos. An index of −1 counts as not available.
            int idx = System.Array.IndexOf(ExpedicionesRules.Destinos, d);
            bool conocida = idx >= 0 && _disponibles[idx];
            // The result of the last send takes priority over the availability notice.
            string aviso = _mensaje ?? (conocida ? null :
                Tr.Get(DestinosExploracion.Listo ? "gremio_exp_conocidos" : "gremio_exp_consultando"));
            if (!string.IsNullOrEmpty(aviso))
                UiPergamino.Escribir(new Rect(hoja.x, y, hoja.width, hoja.yMax - y), aviso, Letra.Aviso, s);

            float x = acciones.xMax;
            // Saves and restores GUI.enabled so disabling the button doesn't leak into later
            // controls and an already disabled GUI stays disabled.
            bool hab = GUI.enabled;
            GUI.enabled = hab && conocida && Monedas.Tiene(p.GetInventory(), coste);
            bool enviar = UiPergamino.BotonDerecha(ref x, acciones.y, Tr.Get("gremio_exp_enviar"), s);
            GUI.enabled = hab;
            // Encargar writes its outcome into _mensaje, which the sheet shows from the next draw.
            if (enviar)
                Expediciones.Encargar(p, d, _compania, out _mensaje);
        }

        private static void EnCamino(ExpedicionesRules.EnCurso e, Rect hoja, float s)
        {
            float y = hoja.y;
            // If the destination isn't found, total falls back to 1 to avoid dividing by zero.
            ExpedicionesRules.Destino d = ExpedicionesRules.Buscar(e.Destino);
            UiPergamino.TituloHoja(ref y, hoja, Expediciones.Nombre(e.Destino),
                               Tr.Get("gremio_exp_compania_" + (int)e.Compania), s);
            double ahora = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
            // Example: 2 days gives total 3600 s. With Llega − ahora = 900, faltan is 0.5 days and
            // the bar sits at 1 − 900/3600 = 0.75.
            double total = d != null ? ExpedicionesRules.Dias(d, e.Compania) * 1800f : 1; // 1800 s = 1 día vanilla
            float faltan = (float)System.Math.Max(0, (e.Llega - ahora) / 1800f);
            // Once faltan reaches 0, the text switches from "on the way" to "returning".
            UiPergamino.Parrafo(ref y, hoja, Tr.Get(faltan > 0f ? "gremio_exp_en_camino" : "gremio_exp_vuelven", faltan.ToString("0.#")),
                                Letra.Hoja, s);
            UiPergamino.Barra(new Rect(hoja.x, y, hoja.width, UiPergamino.Px(9f, s)),
                              (float)(1 - (e.Llega - ahora) / total), s);
            y += UiPergamino.Px(19f, s);
            UiPergamino.Parrafo(ref y, hoja, Tr.Get("gremio_exp_espera"), Letra.Suave, s);
        }
    }
}
