/*
 * Runs an IMGUI trade window whose state is all static, so one trade session is open at a time for
 * the whole game. Abrir stores the trader and player, resets the session and asks for UI focus.
 * Update closes the window when the session stops being valid, and every half second it rebuilds
 * the stock list and the price-sorted backpack list. OnGUI draws a header, two tabs, a list on the
 * left, a detail sheet on the right and a footer. The footer's action button calls Operar, which
 * hands the trade to the trader and forces the lists to rebuild.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Core;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.UI;
using PRIRONOR.Comercio.Mercado;

namespace PRIRONOR.Comercio
{
    /// <summary>Ventana visual en codigo (patron DialogoVisual): lo que el mercader tiene a la venta y, si
    /// compra, tu mochila; sentimiento y rumor del dia.</summary>
    public class VentanaComercio : MonoBehaviour
    {
        /// <summary>
        /// Keeps the chosen item, quantity and proposed price between frames. It is reset on
        /// opening, on switching tabs and after a successful trade.
        /// </summary>
        private static readonly FichaOperacion Ficha = new FichaOperacion();

        /// <summary>
        /// Cerrar clears this flag together with _com and _jugador. OnGUI checks only those two
        /// references, so nothing is drawn once they are null.
        /// </summary>
        private static bool _abierta;
        private static ComercianteNpc _com;
        private static Player _jugador;
        /// <summary>
        /// Copied from the trader when the window opens. When it is true the sell tab, the backpack
        /// list and the subtitle details are hidden.
        /// </summary>
        private static bool _soloVende;
        private static bool _vender;
        private static string _elegidoVenta;
        private static ItemDrop.ItemData _elegidoMochila;
        private static Texture2D _icono;
        /// <summary>
        /// Countdown in unscaled seconds until the next Refrescar. Setting it to 0 forces a rebuild
        /// on the next Update.
        /// </summary>
        private static float _refresco;
        private static float _scroll;
        private static string _mensaje = "";
        /// <summary>
        /// The message set by Aviso replaces the footer hint until this unscaled time.
        /// </summary>
        private static float _mensajeHasta;
        private static bool _mensajeBueno;

        private const float Ancho = 720f;
        private const float Alto = 420f;
        private const float AnchoLista = 200f;

        // Reusados cada cuadro.
        private static readonly List<Existencia> Venta = new List<Existencia>(48);
        /// <summary>
        /// Kept parallel to PreciosVenta: index i of one list always matches index i of the other,
        /// because both are cleared and inserted at the same position.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Mochila = new List<ItemDrop.ItemData>(64);
        private static readonly List<int> PreciosVenta = new List<int>(64);

        public static bool Abierta => _abierta;

        /// <summary>
        /// Any current session is closed first, so its focus is released before focus is requested
        /// again. _refresco = 0 makes the first Update fill the lists.
        /// </summary>
        public static void Abrir(ComercianteNpc com, Player jugador)
        {
            if (_abierta) Cerrar();
            _abierta = true;
            _com = com;
            _jugador = jugador;
            _soloVende = com.SoloVende;
            _vender = false;
            _elegidoVenta = null;
            _elegidoMochila = null;
            _scroll = 0f;
            _refresco = 0f;
            _mensaje = "";
            Ficha.Reiniciar();
            MediadorFocoUI.SolicitarFoco("VentanaComercio", true, Cerrar);
        }

        /// <summary>
        /// Returns early when the window is already closed, so it can be called from several
        /// places. Selections are left as they are because Abrir resets them. The short click block
        /// runs after the focus is released.
        /// </summary>
        public static void Cerrar()
        {
            if (!_abierta) return;
            _abierta = false;
            _com = null;
            _jugador = null;
            MediadorFocoUI.LiberarFoco("VentanaComercio");
            BloqueoClic.Bloquear(0.35f);
        }

        void Awake() { _icono = Iconos.Textura("UI/ventana_mercader.png"); }
        /// <summary>
        /// Closing on disable keeps the static session from outliving the component.
        /// </summary>
        void OnDisable() { Cerrar(); }

        /// <summary>
        /// The window closes if the trader is gone, the local player changed or died, the player is
        /// more than 6 units from the trader, or the inventory, menu or console is visible. After
        /// those checks it also closes, with a busy message, when the trader is not EsPropio.
        /// </summary>
        void Update()
        {
            if (!_abierta) return;
            var p = Player.m_localPlayer;
            if (_com == null || p == null || _jugador != p || p.IsDead()
                || Vector3.Distance(p.transform.position, _com.transform.position) > 6f
                || InventoryGui.IsVisible() || Menu.IsVisible() || global::Console.IsVisible())
            {
                Cerrar();
                return;
            }

            if (!_com.EsPropio) { p.Message(MessageHud.MessageType.Center, Tr.Get("com_busy")); Cerrar(); return; }

            _refresco -= Time.unscaledDeltaTime;
            if (_refresco <= 0f) Refrescar(p);
        }

        /// <summary>
        /// The stock list keeps only entries with a quantity above 0 and a base value above 0. The
        /// selection survives only if its Id is still listed; otherwise it falls back to the first
        /// entry, or to null when the list is empty.
        /// </summary>
        private static void Refrescar(Player p)
        {
            _refresco = 0.5f;

            Venta.Clear();
            var surtido = _com.Existencias;
            for (int i = 0; i < surtido.Count; i++)
                if (surtido[i].Cantidad > 0 && ValorObjeto.ValorPrefab(surtido[i].Id) > 0f) Venta.Add(surtido[i]);
            if (Indice(_elegidoVenta) < 0) _elegidoVenta = Venta.Count > 0 ? Venta[0].Id : null;

            Mochila.Clear();
            PreciosVenta.Clear();
            if (_soloVende) return;

            var cosas = p.GetInventory().GetAllItems();
            for (int i = 0; i < cosas.Count; i++)
            {
                int precio = _com.PrecioVenta(p, cosas[i]);
                if (precio <= 0) continue;

                // Insertion keeps prices in descending order, and an equal price goes after the
                // existing ones, so inventory order breaks ties. For example, prices 30, 50, 30
                // build [30], then [50,30], then [50,30,30].
                int donde = 0;
                while (donde < PreciosVenta.Count && PreciosVenta[donde] >= precio) donde++;
                Mochila.Insert(donde, cosas[i]);
                PreciosVenta.Insert(donde, precio);
            }

            // If the chosen item is no longer sellable, the selection moves to the highest-priced
            // entry, or to null.
            if (!Mochila.Contains(_elegidoMochila)) _elegidoMochila = Mochila.Count > 0 ? Mochila[0] : null;
        }

        /// <summary>
        /// Linear search by Id in the current stock list. It returns -1 for a null Id or one that
        /// is not listed. The callers treat -1 as having no valid purchase selected.
        /// </summary>
        private static int Indice(string id)
        {
            if (id == null) return -1;
            for (int i = 0; i < Venta.Count; i++) if (Venta[i].Id == id) return i;
            return -1;
        }

        private static void Aviso(bool ok, string texto) { _mensaje = texto ?? ""; _mensajeBueno = ok; _mensajeHasta = Time.unscaledTime + 4f; }

        /// <summary>
        /// Escape closes the window, reports the key as used to VentanasEsc and consumes the event,
        /// so nothing else handles the same press.
        /// </summary>
        void OnGUI()
        {
            if (_com == null || _jugador == null) return;

            Event ev = Event.current;
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
            {
                Cerrar();
                VentanasEsc.EscUsado();
                ev.Use();
                return;
            }

            // The previous GUI depth and color are put back in finally, even if drawing throws.
            int profundidadPrevia = GUI.depth;
            Color colorPrevio = GUI.color;
            try
            {
                GUI.depth = -50;

                // Sizes are measured at scale 1. Escala then picks the scale s, and every later Px
                // call uses that s.
                float anchoIdeal = UiPergamino.Px(Ancho, 1f);
                float altoIdeal = UiPergamino.Px(Alto, 1f);
                float s = PanelServicio.Escala(anchoIdeal, altoIdeal);
                Rect marco = UiPergamino.Ventana(PanelServicio.Centrado(anchoIdeal, altoIdeal, s), s);

                float y = marco.y + UiPergamino.Cabecera(marco, s, _icono, _com.Nombre, Subtitulo());

                float pintaX = marco.x + UiPergamino.Px(6f, s);
                // A click acts only when it switches to the other tab. Both lists share _scroll
                // and Ficha, so those are reset on every switch.
                if (UiPergamino.Pestana(ref pintaX, y, Tr.Get("com_for_sale"), !_vender, s) && _vender) { _vender = false; _scroll = 0f; Ficha.Reiniciar(); }
                if (!_soloVende && UiPergamino.Pestana(ref pintaX, y, Tr.Get("com_you_sell"), _vender, s) && !_vender) { _vender = true; _scroll = 0f; Ficha.Reiniciar(); }

                y += UiPergamino.Px(25f, s) - UiPergamino.Linea(s);

                // The footer's height is reserved first, and the body takes whatever space is left
                // between the tabs and the footer.
                float alturaPie = UiPergamino.Px(66f, s);
                Rect cuerpo = new Rect(marco.x, y, marco.width, marco.yMax - alturaPie - y);
                Rect hoja = UiPergamino.Panel(cuerpo, s);
                Rect iz = new Rect(hoja.x, hoja.y, UiPergamino.Px(AnchoLista, s), hoja.height);
                Rect der = new Rect(iz.xMax + UiPergamino.Px(10f, s), hoja.y, hoja.xMax - iz.xMax - UiPergamino.Px(10f, s), hoja.height);

                if (_vender)
                {
                    ListaMochila(iz, s, ev);
                    HojaVenta(der, s);
                }
                else
                {
                    ListaVenta(iz, s, ev);
                    HojaCompra(der, s);
                }

                Pie(new Rect(marco.x, cuerpo.yMax + UiPergamino.Px(10f, s), marco.width, marco.yMax - cuerpo.yMax - UiPergamino.Px(10f, s)), s);
            }
            finally
            {
                GUI.depth = profundidadPrevia;
                GUI.color = colorPrevio;
            }
        }

        /// <summary>
        /// Returns null for sell-only traders. The discount is shown as a rounded percentage, for
        /// example 0.15 becomes 15. A rumor whose Id is 5 adds nothing to the line.
        /// </summary>
        private static string Subtitulo()
        {
            if (_soloVende) return null;

            string trato = Tr.Get("com_rep", Mathf.RoundToInt(_com.Descuento(_jugador) * 100f));
            string quiere = Tr.Get("com_demand", Tr.Get("com_cat_" + ((int)_com.DemandaHoy).ToString()));
            string estado = Tr.Get("com_sent_" + ((int)_com.Sentimiento).ToString());
            PRIRONOR.Comercio.Mercado.RumorMercado noticia = _com.RumorHoy;
            string rumor = noticia.Id == 5 ? "" : " · " + Tr.Get(noticia.TituloKey);
            return trato + " · " + quiere + " · " + estado + rumor;
        }

        private static void Pie(Rect pie, float s)
        {
            float linea = UiPergamino.Px(26f, s);

            float x = pie.x;
            // Etiqueta returns the width it used, so the trader's gold is drawn 14 scaled pixels
            // after the player's gold.
            x += Etiqueta(new Rect(x, pie.y, 0f, linea), s, Tr.Get("com_gold_you_label"), Monedas.Contar(_jugador.GetInventory()), Letra.Madera);
            if (!_soloVende)
            {
                string estado = " (" + Tr.Get("com_sent_" + ((int)_com.Sentimiento).ToString()) + ")";
                Etiqueta(new Rect(x + UiPergamino.Px(14f, s), pie.y, 0f, linea), s, Tr.Get("com_gold_trader_label"), _com.Oro, Letra.MaderaSuave, estado);
            }

            float derecha = pie.xMax;
            // Returns right after Cerrar, because the code below reads _com and _jugador.
            if (UiPergamino.BotonDerecha(ref derecha, pie.y, Tr.Get("com_back"), s)) { Cerrar(); return; }

            bool habilitado = GUI.enabled;
            // The button is enabled only when Motivo finds no obstacle and the current tab has a
            // valid selection. The earlier GUI.enabled value is restored right after the button is
            // drawn.
            GUI.enabled = habilitado && Motivo() == null && (_vender ? _elegidoMochila != null : Indice(_elegidoVenta) >= 0);
            bool opera = UiPergamino.BotonDerecha(ref derecha, pie.y, Tr.Get(_vender ? "com_you_sell" : "com_buy"), s);
            GUI.enabled = habilitado;
            if (opera) Operar();

            Rect pistaZona = new Rect(pie.x, pie.y + linea + UiPergamino.Px(6f, s), pie.width, UiPergamino.Px(16f, s));
            bool mostrarMensaje = Time.unscaledTime < _mensajeHasta && _mensaje.Length > 0;
            // The hint shows the buy hint for sell-only traders, the rumor's description while a
            // rumor other than Id 5 is active, and the general hint otherwise.
            string pista = _soloVende ? Tr.Get("com_hint_buy")
                : _com.RumorHoy.Id != 5 ? Tr.Get(_com.RumorHoy.DescripcionKey) : Tr.Get("com_hint");
            UiPergamino.Escribir(pistaZona, mostrarMensaje ? _mensaje : pista,
                mostrarMensaje ? (_mensajeBueno ? Letra.Madera : Letra.MaderaSuave) : Letra.Pie,
                s, TextAnchor.MiddleCenter);
        }

        /// <summary>Etiqueta + oro: mide con la misma fuente que dibuja y devuelve cuanto corrio hacia la derecha.</summary>
        private static float Etiqueta(Rect r, float s, string etiqueta, int oro, Letra letra, string sufijo = null)
        {
            // The returned width is the label, a 4-pixel gap and the gold; when there is a suffix,
            // another gap and the suffix are added.
            float ancho = UiPergamino.Ancho(etiqueta, letra, s);
            UiPergamino.Escribir(new Rect(r.x, r.y, ancho + 2f, r.height), etiqueta, letra, s);
            float dcho = UiPergamino.Oro(new Rect(r.x + ancho + UiPergamino.Px(4f, s), r.y, 0f, r.height), oro, letra, s);
            if (!string.IsNullOrEmpty(sufijo))
            {
                float sx = r.x + ancho + UiPergamino.Px(4f, s) + dcho + UiPergamino.Px(4f, s);
                float anchoSufijo = UiPergamino.Ancho(sufijo, letra, s);
                UiPergamino.Escribir(new Rect(sx, r.y, anchoSufijo + 2f, r.height), sufijo, letra, s);
                return ancho + UiPergamino.Px(4f, s) + dcho + UiPergamino.Px(4f, s) + anchoSufijo;
            }
            return ancho + UiPergamino.Px(4f, s) + dcho;
        }

        private static float Desplazar(Rect zona, Event ev, float scroll, int filas, float s)
        {
            // The maximum scroll is the height of all rows minus the visible height, and never
            // below 0. For example, 10 rows of 25 pixels in a 200-pixel zone can scroll 50 pixels.
            // The wheel is handled only over the zone, and it consumes the event.
            float maximo = Mathf.Max(0f, filas * UiPergamino.Px(25f, s) - zona.height);
            if (ev.type == EventType.ScrollWheel && zona.Contains(ev.mousePosition)) { scroll += ev.delta.y * 20f * s; ev.Use(); }
            return Mathf.Clamp(scroll, 0f, maximo);
        }

        private static void ListaVenta(Rect marco, float s, Event ev)
        {
            Rect zona = UiPergamino.Lista(marco, s);
            _scroll = Desplazar(zona, ev, _scroll, Venta.Count, s);

            if (Venta.Count == 0) { EstadoListaVacia.Dibujar(zona, Tr.Get("com_empty_stock"), s); return; }

            float alto = UiPergamino.Px(25f, s);
            GUI.BeginGroup(zona);
            for (int i = 0; i < Venta.Count; i++)
            {
                // Rows are placed relative to the group. Rows that fall entirely outside it are
                // skipped instead of drawn.
                Rect fila = new Rect(0f, i * alto - _scroll, zona.width, alto);
                if (fila.yMax < 0f || fila.y > zona.height) continue;

                Existencia item = Venta[i];
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item.Id) : null;
                ItemDrop ip = prefab != null ? prefab.GetComponent<ItemDrop>() : null;

                int mio = _com.PrecioCompra(_jugador, item);
                float valor = PRIRONOR.Core.Economia.ValorObjeto.ValorPrefab(item.Id);
                // The arrow compares the trader's price with the base value. With a value of 100,
                // a price of 111 shows ▲, 89 shows ▼, and 90 to 110 shows nothing.
                string tendencia = mio > valor * 1.10f ? " ▲" : mio < valor * 0.90f ? " ▼" : "";
                string marca = _com.RangoRequerido(item.Id) >= 0 ? "✦ " : "";

                if (UiPergamino.Fila(fila, s, marca + ComercianteNpc.Localizar(prefab), mio + tendencia,
                    item.Id == _elegidoVenta, icono: ip != null ? ip.m_itemData.GetIcon() : null)) _elegidoVenta = item.Id;
            }
            GUI.EndGroup();
        }

        private static void ListaMochila(Rect marco, float s, Event ev)
        {
            Rect zona = UiPergamino.Lista(marco, s);
            _scroll = Desplazar(zona, ev, _scroll, Mochila.Count, s);

            if (Mochila.Count == 0) { EstadoListaVacia.Dibujar(zona, Tr.Get("com_empty_sell"), s); return; }

            float alto = UiPergamino.Px(25f, s);
            Categoria buscada = _com.DemandaHoy;

            GUI.BeginGroup(zona);
            for (int i = 0; i < Mochila.Count; i++)
            {
                Rect fila = new Rect(0f, i * alto - _scroll, zona.width, alto);
                if (fila.yMax < 0f || fila.y > zona.height) continue;

                ItemDrop.ItemData it = Mochila[i];
                // A star marks items in the trader's demanded category for the day. The price
                // comes from PreciosVenta at the same index.
                string nombre = (PRIRONOR.Core.Economia.ValorObjeto.CategoriaDe(it) == buscada ? "★ " : "") + Tr.Localize(it.m_shared.m_name);

                if (UiPergamino.Fila(fila, s, nombre, "+" + PreciosVenta[i], it == _elegidoMochila, icono: it.GetIcon())) _elegidoMochila = it;
            }
            GUI.EndGroup();
        }

        private static void HojaCompra(Rect zona, float s)
        {
            // With no valid selection, or a prefab without ItemDrop, only the empty sheet is
            // drawn.
            int i = Indice(_elegidoVenta);
            GameObject prefab = i >= 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Venta[i].Id) : null;
            ItemDrop ip = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (ip == null) { UiPergamino.Hoja(zona, s); return; }

            Existencia item = Venta[i];
            // Elegir is called every frame with the current Id. Ficha keeps its state unless that
            // Id changes.
            Ficha.Elegir(item.Id);
            Categoria cat = PRIRONOR.Core.Economia.ValorObjeto.CategoriaDe(item.Id);
            string vendido = Tr.Get("com_left", item.Cantidad);
            float ajusteBioma = MercadoVivoRules.FactorBiomaCompra(_com.BiomaInt, cat, item.Id);
            // Biome factors below 0.95 are labelled as local surplus and above 1.05 as imported.
            // Anything in between adds no label.
            if (ajusteBioma < 0.95f)
                vendido = vendido + " · " + Tr.Get("com_biome_local_surplus");
            else if (ajusteBioma > 1.05f)
                vendido = vendido + " · " + Tr.Get("com_biome_imported");
            Ficha.Dibujar(zona, s, ComercianteNpc.Localizar(prefab), vendido, Tr.Localize(ip.m_itemData.m_shared.m_description),
                _com.PrecioCompra(_jugador, item), _com.PrecioTotal(_jugador, item.Id, Ficha.Cantidad), item.Cantidad, Motivo());
        }

        private static void HojaVenta(Rect zona, float s)
        {
            ItemDrop.ItemData item = _elegidoMochila;
            // The sheet stays blank if the chosen item has dropped out of the backpack list since
            // the last refresh.
            int indice = item != null ? Mochila.IndexOf(item) : -1;
            if (indice < 0) { UiPergamino.Hoja(zona, s); return; }

            Ficha.Elegir(item);
            Categoria cat = PRIRONOR.Core.Economia.ValorObjeto.CategoriaDe(item);
            string pedido = "x" + item.m_stack;
            if (cat == _com.DemandaHoy) pedido = pedido + " · " + Tr.Get("com_demand_badge");
            PRIRONOR.Comercio.Mercado.RumorMercado noticia = _com.RumorHoy;
            // The rumor badge appears only when the rumor's affected category matches and its Id
            // is not 5. The biome labels use wider limits than the buy sheet: above 1.10 and below
            // 0.90.
            if (cat == noticia.CategoriaAfectada && noticia.Id != 5) pedido = pedido + " · " + Tr.Get("com_rumor_badge");
            float ajusteBioma = MercadoVivoRules.FactorBiomaVenta(_com.BiomaInt, cat, PRIRONOR.Core.Economia.ValorObjeto.Id(item));
            if (ajusteBioma > 1.10f) pedido = pedido + " · " + Tr.Get("com_biome_high");
            else if (ajusteBioma < 0.90f) pedido = pedido + " · " + Tr.Get("com_biome_low");
            Ficha.DibujarVenta(zona, s, Tr.Localize(item.m_shared.m_name), pedido, Tr.Localize(item.m_shared.m_description),
                PreciosVenta[indice], item.m_stack, Motivo());
        }

        /// <summary>
        /// Gives the first reason the current purchase cannot happen, or null. Selling is never
        /// blocked here. The checks run in order: sold out, rank, gold for the full total of
        /// Ficha.Cantidad, then inventory room.
        /// </summary>
        private static string Motivo()
        {
            if (_vender) return null;
            int i = Indice(_elegidoVenta);
            if (i < 0) return null;

            Existencia item = Venta[i];
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item.Id) : null;
            int total = _com.PrecioTotal(_jugador, item.Id, Ficha.Cantidad);

            if (item.Cantidad <= 0) return Tr.Get("com_sold_out");
            if (!_com.PuedeComprar(_jugador, item.Id)) return _com.MotivoRango(item.Id);
            if (Monedas.Contar(_jugador.GetInventory()) < total) return Tr.Get("com_no_gold", total);
            if (prefab != null && !_jugador.GetInventory().CanAddItem(prefab, Ficha.Cantidad)) return Tr.Get("com_no_room");

            return null;
        }

        private static void Operar()
        {
            // Keyboard focus is taken away from any IMGUI control before the trade runs.
            GUI.FocusControl(null);
            bool ok;
            string mensaje;

            if (_vender)
            {
                int todo = _elegidoMochila != null ? Mochila.IndexOf(_elegidoMochila) : -1;
                int vale = todo >= 0 && todo < PreciosVenta.Count ? PreciosVenta[todo] : 0;
                // The asking price per unit is Ficha's proposal when it is above 0; otherwise it
                // is the listed price. An index that is out of range gives 0.
                int pideUnidad = Ficha.PrecioPropuesto > 0 ? Ficha.PrecioPropuesto : vale;

                // El mercader acepta o contesta con otra oferta.
                ok = _com.VenderRegateado(_jugador, _elegidoMochila, Ficha.Cantidad, pideUnidad, out mensaje, out int counter);
                // A counteroffer replaces the proposal, so the player sees it and can accept it
                // with the next click.
                if (counter > 0) Ficha.PrecioPropuesto = counter;
            }
            else
            {
                ok = _com.Comprar(_jugador, _elegidoVenta, Ficha.Cantidad, out mensaje);
            }

            Aviso(ok, mensaje);
            if (ok) Ficha.Reiniciar();
            // The lists are rebuilt on the next Update, so stock, backpack and prices reflect the
            // trade.
            _refresco = 0f;
        }

    }
}
