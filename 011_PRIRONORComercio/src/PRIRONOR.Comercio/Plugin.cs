/*
 * Runs a guild bank and describes how merchants value item categories. BancoRules holds the pure
 * arithmetic: it parses, clamps, caps and computes fees. CuentaBanco stores one balance per world
 * in the player's custom data. PiezaBanco is a buildable piece whose interaction opens
 * VentanaBanco. VentanaBanco is an immediate-mode window that keeps its state in static fields, so
 * only one bank window exists at a time. On opening, it charges the monthly fee first and then
 * caches the balance and the coins carried; deposit and withdraw buttons go through Operar, which
 * validates the typed amount before moving coins. PerfilComercio is independent of the bank and
 * maps categories to a buying affinity.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Core;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Comercio
{
    /// <summary>Reglas puras y probables del banco del gremio.</summary>
    public static class BancoRules
    {
        /// <summary>
        /// Every stored balance is clamped to this cap, so saldo + importe in CuentaBanco can never
        /// overflow int.
        /// </summary>
        public const int SaldoMaximo = 100_000_000;
        public const int DiasMes = 30;
        public const float ComisionMes = 0.01f;

        /// <summary>Interpreta un saldo persistido. Texto vacío, no numérico o negativo significa 0.</summary>
        public static int Leer(string texto)
        {
            // NumberStyles.Integer accepts surrounding spaces and a sign, and the result is then
            // clamped: "-5" becomes 0 and 200000000 becomes SaldoMaximo. Null or non-numeric text
            // fails the parse and yields 0.
            return int.TryParse(texto, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int v)
                ? Limitar(v)
                : 0;
        }

        /// <summary>Guarda siempre un entero canónico: sin decimales y dentro de rango.</summary>
        public static string Escribir(int saldo)
        {
            return Limitar(saldo)
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Oro máximo ingresable; puede ser 0 al alcanzar el tope.</summary>
        public static int Ingresable(int saldo, int oro)
        {
            // Room left under the cap, limited by the coins offered; for example, saldo 99_999_950
            // and oro 100 give min(100, 50) = 50.
            return oro <= 0 ? 0 : (int)Math.Min(oro, SaldoMaximo - Limitar(saldo));
        }

        /// <summary>Oro máximo retirable; nunca rebasa el saldo auditado.</summary>
        public static int Retirable(int saldo, int oro)
        {
            // Can return less than requested, for example saldo 30 and oro 100 give 30;
            // CuentaBanco.Retirar rejects such partial amounts.
            return oro <= 0 ? 0 : Math.Min(oro, Limitar(saldo));
        }

        /// <summary>Acepta una cifra entera en [1, máximo]; la entrada vacía cuenta como 0.</summary>
        public static int CantidadValida(string texto, int maximo)
        {
            // NumberStyles.None rejects signs, spaces and separators, so "+5" or " 5" give 0, as
            // do 0 and anything above maximo; when maximo is 0 every input gives 0.
            return int.TryParse(texto, System.Globalization.NumberStyles.None,
                       System.Globalization.CultureInfo.InvariantCulture, out int v) &&
                   v > 0 && v <= maximo ? v : 0;
        }

        /// <summary>
        /// Counts only whole 30-day periods; for example, desde 10 and hoy 75 give floor(65 / 30) =
        /// 2, and a later or equal start gives 0.
        /// </summary>
        public static int MesesCumplidos(double desdeDia, double hoyDia)
        {
            return hoyDia <= desdeDia ? 0 : (int)Math.Floor((hoyDia - desdeDia) / DiasMes);
        }

        /// <summary>
        /// Compounds month by month on the shrinking balance and returns the total taken, never
        /// more than the clamped balance. Example: saldo 1000 and 2 months charge 10, then
        /// ceil(9.9) = 10, for a total of 20.
        /// </summary>
        public static int Comision(int saldo, int meses)
        {
            saldo = Limitar(saldo);
            int perdida = 0;
            // El cap evita atascar si el reloj se manipula.
            for (int i = 0; i < Math.Min(meses, 120) && saldo > 0; i++)
            {
                // The minimum of 1 keeps small balances shrinking, for example saldo 50 gives
                // ceil(0.5) = 1 rather than 0.
                int cargo = Math.Max(1, (int)Math.Ceiling(saldo * ComisionMes));
                saldo -= cargo;
                perdida += cargo;
            }

            return perdida;
        }

        static int Limitar(int v)
        {
            return v < 0 ? 0 : v > SaldoMaximo ? SaldoMaximo : v;
        }
    }

    /// <summary>Saldo persistente por mundo y jugador en su custom data.</summary>
    public sealed class CuentaBanco : Core.Economia.IBanco
    {
        /// <summary>El dinero se guarda por mundo, no globalmente por jugador.</summary>
        const string Clave = "PRIRONOR.Banco.";
        /// <summary>
        /// Holds the world-day of the last fee charge, suffixed with the world UID like the balance
        /// key.
        /// </summary>
        const string ClaveCobro = "PRIRONOR.Banco.cobro.";

        /// <summary>
        /// Shared instance used by the window, the hover text and the IBanco interface.
        /// </summary>
        public static readonly CuentaBanco Instancia = new CuentaBanco();

        static string ClaveMundo()
        {
            // Without a ZNet instance the suffix is 0, so all such reads and writes share one
            // slot.
            return Clave + (ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L);
        }

        public int Saldo(Player p)
        {
            if (p == null) return 0;
            // A missing key leaves raw null, which Leer turns into 0.
            p.m_customData.TryGetValue(ClaveMundo(), out string raw);
            return BancoRules.Leer(raw);
        }

        public bool Ingresar(Player p, int oro, string motivo)
        {
            if (p == null) return false;
            int saldo = Saldo(p);
            // Deposits are partial when near the cap: only the room left is credited, and false is
            // returned only when that room or oro is zero.
            int importe = BancoRules.Ingresable(saldo, oro);
            if (importe <= 0) return false;
            Guardar(p, saldo + importe);
            // The HUD notice appears only for the local player and only when a motivo key is
            // given; the window passes null and shows its own message.
            if (!string.IsNullOrEmpty(motivo) && p == Player.m_localPlayer)
                p.Message(MessageHud.MessageType.TopLeft,
                    Tr.Get("banco_ingreso", importe, Tr.Get(motivo)));
            return true;
        }

        /// <summary>Retiro estricto: si no alcanza el importe completo, no modifica el saldo.</summary>
        public bool Retirar(Player p, int oro)
        {
            if (p == null) return false;
            int saldo = Saldo(p);
            int importe = BancoRules.Retirable(saldo, oro);
            // All-or-nothing: asking 100 with a balance of 30 gives importe 30, which differs from
            // oro, so nothing changes.
            if (importe <= 0 || importe != oro) return false;
            Guardar(p, saldo - importe);
            return true;
        }

        /// <summary>1 %/mes al abrir; meses cumplidos completos desde el último cobro.</summary>
        public int CobrarComision(Player p)
        {
            if (p == null || ZNet.instance == null) return 0;
            // Reloj del mundo, no DateTime.Now — el local se puede cambiar.
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            // World seconds divided by 1800 give the day count that MesesCumplidos compares
            // against DiasMes.
            double hoy = ZNet.instance.GetTimeSeconds() / 1800.0;
            string k = ClaveCobro + ZNet.instance.GetWorldUID();
            // A first visit, unreadable text, NaN or a stored day later than now (the world clock
            // moved back) resets the marker to today and charges nothing.
            if (!p.m_customData.TryGetValue(k, out string ult) ||
                !double.TryParse(ult, System.Globalization.NumberStyles.Float, ci, out double ultDia) ||
                double.IsNaN(ultDia) || ultDia > hoy)
            {
                // "0.##" stores at most two decimals, so the saved marker can differ slightly from
                // hoy.
                p.m_customData[k] = hoy.ToString("0.##", ci);
                return 0;
            }

            // Below one full month nothing is written, so the elapsed time keeps accumulating.
            int meses = BancoRules.MesesCumplidos(ultDia, hoy);
            if (meses <= 0) return 0;
            int saldo = Saldo(p);
            int cargo = BancoRules.Comision(saldo, meses);
            Guardar(p, saldo - cargo);
            // The marker advances only by whole months, so the remainder carries over; for
            // example, ultDia 10 and hoy 75 give 2 months and a new marker of 70, not 75.
            p.m_customData[k] = (ultDia + meses * BancoRules.DiasMes).ToString("0.##", ci);
            // Whatever was charged, even 0 on an empty balance, is added to the guild treasury.
            Core.Registro.TesoroGremio.Sumar(cargo);
            return cargo;
        }

        static void Guardar(Player p, int saldo)
        {
            // Always writes through Escribir, so the stored text is a clamped invariant-culture
            // integer.
            p.m_customData[ClaveMundo()] = BancoRules.Escribir(saldo);
        }
    }

    /// <summary>El ingrediente físico: colócalo en tu base.</summary>
    public class PiezaBanco : MonoBehaviour, Interactable, Hoverable
    {
        public const string PrefabName = "MT_Banco";

        /// <summary>
        /// Clones the "piece_table" prefab and returns silently if that prefab or the clone is
        /// missing. The piece is built with the hammer under Misc and costs 10 FineWood and 2
        /// Bronze, both recoverable.
        /// </summary>
        public static void Register()
        {
            GameObject mesa = PrefabManager.Instance.GetPrefab("piece_table");
            if (mesa == null)
            {
                return;
            }

            var cfg = new PieceConfig
            {
                Name          = Tr.Token("banco_nombre"),
                Description   = Tr.Token("banco_desc"),
                Icon          = Iconos.Get("servicio_banco"),
                PieceTable    = "_HammerPieceTable",
                Category      = Piece.PieceCategory.Misc.ToString(),
            };
            cfg.AddRequirement(new RequirementConfig("FineWood", 10, 0, true));
            cfg.AddRequirement(new RequirementConfig("Bronze", 2, 0, true));
            var pieza = new CustomPiece(PrefabName, mesa.name, cfg);
            if (pieza.PiecePrefab == null)
            {
                return;
            }

            // The embedded model is applied before the component is added and the piece is
            // registered.
            Core.Modelos.ModeloEmbebido.PonerEnPieza(typeof(PiezaBanco).Assembly,
                pieza.PiecePrefab, "banco_gremio");
            pieza.PiecePrefab.AddComponent<PiezaBanco>();
            PieceManager.Instance.AddPiece(pieza);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Ignores held interactions and any user other than the local player.
            if (hold || !(user is Player p) || p != Player.m_localPlayer) return false;
            VentanaBanco.Abrir(transform);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>[E] abrir en vez de "usar" — la presencia física del banco.</summary>
        public string GetHoverText()
        {
            Player p = Player.m_localPlayer;
            // Shows the current world's balance, or 0 when there is no local player.
            int saldo = p != null ? CuentaBanco.Instancia.Saldo(p) : 0;
            return Tr.Get("banco_nombre") + "\n" + Tr.Get("banco_saldo", saldo)
                 + "\n[<color=yellow><b>" + TeclasHover.Usar + "</b></color>] " + Tr.Get("banco_abrir");
        }

        public string GetHoverName()
        {
            return Tr.Get("banco_nombre");
        }

        public float GetHoverOffset()
        {
            return 1.5f;
        }
    }

    /// <summary>Cofre/banco del gremio: la cuenta no vive en la bolsa.</summary>
    public class VentanaBanco : MonoBehaviour
    {
        private static Texture2D _icono;
        /// <summary>
        /// Window design size in unscaled pixels, and the distance beyond which Update closes the
        /// window.
        /// </summary>
        const float Ancho = 720f, Alto = 226f, AltoHoja = 72f, DistanciaMax = 6f;

        /// <summary>
        /// Static state shared by every instance: _cantidad is the text-field contents, and _saldo
        /// and _encima are cached values refreshed every half second.
        /// </summary>
        static float _refresco;
        static Transform _banco;
        static bool _abierta;
        static string _cantidad = "0", _mensaje = "";
        static int _saldo, _encima;
        static bool _mensajeBueno;

        public static bool Abierta => _abierta;

        public static void Abrir(Transform banco)
        {
            // Closing first releases the previous focus request before a new one is made.
            if (_abierta) Cerrar();
            _banco = banco;
            _abierta = true;
            _mensaje = "";
            _refresco = 0f;
            SonidosVanilla.AbrirCofre(banco);
            // The fee is charged before Refrescar, so the balance shown is already net of the fee.
            int cobrado = CuentaBanco.Instancia.CobrarComision(Player.m_localPlayer);
            if (cobrado > 0) _mensaje = Tr.Get("banco_comision", cobrado, BancoRules.DiasMes);
            Refrescar(Player.m_localPlayer);
            int max = BancoRules.Ingresable(_saldo, _encima);
            // Prefills the largest possible deposit; for example, saldo 100 with 40 coins gives
            // "40". At the cap it falls back to the coin count, which Operar will then reject.
            _cantidad = max > 0 ? max.ToString() : (_encima > 0 ? _encima.ToString() : "0");
            // Cerrar is passed as the callback for the focus request.
            Core.UI.MediadorFocoUI.SolicitarFoco("VentanaBanco", true, Cerrar);
        }

        public static void Cerrar()
        {
            // Repeated calls do nothing, which keeps OnDisable, Update and OnGUI from releasing
            // focus twice.
            if (!_abierta) return;
            _abierta = false;
            _banco = null;
            Core.UI.MediadorFocoUI.LiberarFoco("VentanaBanco");
            BloqueoClic.Bloquear();
        }

        void Awake()
        {
            _icono = Iconos.Textura(
                "UI/ventana_banco.png");
        }

        void OnDisable()
        {
            Cerrar();
        }

        void Update()
        {
            if (!_abierta) return;
            Player p = Player.m_localPlayer;
            // Closes on death, a lost bank transform, walking beyond DistanciaMax, or when
            // inventory, menu or console is shown.
            if (_banco == null || p == null || p.IsDead() ||
                Vector3.Distance(p.transform.position, _banco.position) > DistanciaMax ||
                InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible())
            { Cerrar(); return; }
            // Uses unscaled time, so the throttle keeps working when time scale is zero.
            if (Time.unscaledTime >= _refresco)
            {
                _refresco = Time.unscaledTime + 0.5f;
                Refrescar(p);
            }
        }

        static void Refrescar(Player p)
        {
            _saldo = CuentaBanco.Instancia.Saldo(p);
            _encima = p != null ? Core.Economia.Monedas.Contar(p.GetInventory()) : 0;
        }

        void OnGUI()
        {
            if (_banco == null) return;
            Event e = Event.current;
            // Escape is handled before any drawing and consumed with e.Use(), and
            // VentanasEsc.EscUsado is called with it.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                Cerrar();
                VentanasEsc.EscUsado();
                e.Use();
                return;
            }
            Player p = Player.m_localPlayer;
            if (p == null) { Cerrar(); return; }
            // Encima de HUD, inventario y ventanas apiladas.
            int prevDepth = GUI.depth;
            try
            {
                GUI.depth = -50;
                float s = PanelServicio.Escala(UiPergamino.Px(Ancho, 1f), UiPergamino.Px(Alto, 1f));
                Rect v = UiPergamino.Ventana(PanelServicio.Centrado(UiPergamino.Px(Ancho, 1f), UiPergamino.Px(Alto, 1f), s), s);
                float y = v.y + UiPergamino.Cabecera(v, s, _icono, Tr.Get("banco_nombre"));
                // Two equal panels side by side: w is half the width left after the gap g.
                float g = UiPergamino.Px(10f, s), w = (v.width - g) / 2f, h = UiPergamino.Px(AltoHoja, s);
                Saldo(new Rect(v.x, y, w, h), s, "banco_cuenta", _saldo);
                Saldo(new Rect(v.x + w + g, y, w, h), s, "banco_bolsa", _encima);
                y += h + g;
                bool cerrar = Operaciones(new Rect(v.x, y, v.width, UiPergamino.Px(26f, s)), s, p);
                // Stops drawing as soon as the close button reports a click, since Cerrar has
                // already cleared the state.
                if (cerrar) { Cerrar(); return; }
                y += UiPergamino.Px(32f, s);
                // Only a failure message gets the warning font; with no message the close hint is
                // shown.
                bool aviso = _mensaje.Length > 0 && !_mensajeBueno;
                string linea = _mensaje.Length > 0 ? _mensaje : Tr.Get("banco_cerrar");
                UiPergamino.Escribir(new Rect(v.x, y, v.width, UiPergamino.Px(16f, s)),
                    linea, aviso ? Letra.MaderaSuave : Letra.Pie, s, TextAnchor.MiddleLeft, true);
            }
            finally { GUI.depth = prevDepth; }
        }

        static void Saldo(Rect area, float s, string clave, int valor)
        {
            Rect hoja = UiPergamino.Hoja(area, s);
            float y = hoja.y;
            UiPergamino.Encabezado(ref y, hoja, Tr.Get(clave), s);
            UiPergamino.Oro(new Rect(hoja.x, y, hoja.width, UiPergamino.Px(25f, s)), valor, Letra.Cifra, s);
        }

        static bool Operaciones(Rect fila, float s, Player p)
        {
            float cantW = UiPergamino.Ancho(Tr.Get("banco_cantidad"), Letra.Madera, s);
            UiPergamino.Escribir(new Rect(fila.x, fila.y, cantW, fila.height), Tr.Get("banco_cantidad"),
                Letra.Madera, s, TextAnchor.MiddleLeft);
            float x = fila.x + cantW + UiPergamino.Px(8f, s);
            var r = new Rect(x, fila.y, UiPergamino.Px(90f, s), fila.height);
            // The field allows up to 10 characters, and any edit clears the last result message.
            string cantidad = UiPergamino.CampoTexto(r, "PRIRONOR.Banco.Cantidad", _cantidad, 10, s);
            if (cantidad != _cantidad)
            {
                _cantidad = cantidad;
                _mensaje = "";
            }
            x = r.xMax + UiPergamino.Px(8f, s);
            if (UiPergamino.BotonIzquierda(ref x, fila.y, Tr.Get("banco_ingresar"), s)) Operar(p, true);
            if (UiPergamino.BotonIzquierda(ref x, fila.y, Tr.Get("banco_retirar"), s)) Operar(p, false);
            float rx = fila.xMax;
            return UiPergamino.BotonDerecha(ref rx, fila.y, Tr.Get("core_ui_cerrar"), s);
        }

        static void Operar(Player p, bool ingresar)
        {
            // Clearing keyboard focus before reading _cantidad makes the field stop holding the
            // typed text.
            GUI.FocusControl(null);
            Refrescar(p);
            // The deposit limit is the room under the cap bounded by the coins carried; the
            // withdraw limit is the whole balance.
            int maximo = ingresar ? BancoRules.Ingresable(_saldo, _encima) : _saldo;
            int pedido = BancoRules.CantidadValida(_cantidad, maximo);
            // Invalid input reports the current maximum, which can be 0.
            if (pedido <= 0) { Aviso(false, Tr.Get("banco_limite", maximo)); return; }
            if (ingresar) Ingresar(p, pedido);
            else Retirar(p, pedido);
            Refrescar(p);
            int limite = BancoRules.Ingresable(_saldo, _encima);
            // After each operation the field is prefilled again with the same rule as Abrir.
            _cantidad = limite > 0 ? limite.ToString() : (_encima > 0 ? _encima.ToString() : "0");
        }

        static void Ingresar(Player p, int pedido)
        {
            Inventory inv = p.GetInventory();
            // Rechecks the coins and the cap against live values instead of the cached ones.
            int tiene = Mathf.Min(pedido, Core.Economia.Monedas.Contar(inv));
            int importe = BancoRules.Ingresable(CuentaBanco.Instancia.Saldo(p), tiene);
            if (importe <= 0) { Aviso(false, Tr.Get("banco_sin_oro")); return; }
            // Coins leave the inventory before the account is credited; if removal fails the
            // account is untouched.
            if (!Core.Economia.Monedas.Retirar(inv, importe)) { Aviso(false, Tr.Get("banco_sin_oro")); return; }
            CuentaBanco.Instancia.Ingresar(p, importe, null);
            Aviso(true, Tr.Get("banco_ingresado", importe));
        }

        static void Retirar(Player p, int pedido)
        {
            int importe = BancoRules.Retirable(CuentaBanco.Instancia.Saldo(p), pedido);
            if (importe <= 0) { Aviso(false, Tr.Get("banco_sin_saldo")); return; }
            GameObject prefabCoin = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            Inventory inv = p.GetInventory();
            // Checks that the inventory has room for the whole amount before any debit, so a full
            // inventory leaves the balance unchanged.
            if (prefabCoin == null || !inv.CanAddItem(prefabCoin, importe))
            {
                Aviso(false, Tr.Get("banco_inventario_lleno"));
                return;
            }
            // Coins are added only after the strict debit succeeds.
            if (!CuentaBanco.Instancia.Retirar(p, importe)) return;
            inv.AddItem(prefabCoin, importe);
            Aviso(true, Tr.Get("banco_retirado", importe));
        }

        static void Aviso(bool bueno, string texto)
        {
            _mensaje = texto;
            _mensajeBueno = bueno;
        }
    }

    /// <summary>The bartering identity of a known merchant.</summary>
    public class PerfilComercio
    {
        public string Id, NombreKey;
        public float Afinidad = 0.6f;
        public int OroMaximo = 600;

        // Exclusive trade categories: paid at full affinity unless listed in NoCompra.
        public Core.Economia.Categoria[] Oficio = new Core.Economia.Categoria[0];

        // Categories this character buys; empty means any category not excluded.
        public Core.Economia.Categoria[] Compra = new Core.Economia.Categoria[0];
        public Core.Economia.Categoria[] NoCompra = new Core.Economia.Categoria[0];

        // Current offers.
        public List<OfertaComercio> Ofertas = new List<OfertaComercio>();

        /// <summary>Affinity with which this character pays category c: 0 excluded,
        /// 1 exclusive categories of their trade, else Afinidad.</summary>
        public float AfinidadCon(Core.Economia.Categoria c)
        {
            // Precedence is NoCompra, then Oficio, then Compra. For example, with Oficio={A} and
            // Compra={B}: A gives 1, B gives Afinidad, and any other category gives 0.
            if (Contiene(NoCompra, c)) return 0f;
            if (Contiene(Oficio, c)) return 1f;
            if (Compra.Length > 0 && !Contiene(Compra, c)) return 0f;
            return Afinidad;
        }

        /// <summary>Categories this character can propose for sale in their offers: those
        /// they BUY plus their exclusive trade ones (e.g. a tailor offers linen and fabric).</summary>
        public Core.Economia.Categoria[] Demandables()
        {
            // Oficio comes first, then Compra entries not already listed.
            var lista = new List<Core.Economia.Categoria>(Oficio);
            for (int i = 0; i < Compra.Length; i++)
                if (!lista.Contains(Compra[i])) lista.Add(Compra[i]);
            // With both lists empty it falls back to category values 0 through 9, minus those in
            // NoCompra.
            if (lista.Count == 0)
                for (int c = 0; c < 10; c++)
                    if (!Contiene(NoCompra, (Core.Economia.Categoria)c))
                        lista.Add((Core.Economia.Categoria)c);
            return lista.ToArray();
        }

        static bool Contiene(Core.Economia.Categoria[] a, Core.Economia.Categoria c)
        {
            for (int i = 0; i < a.Length; i++)
                if (a[i] == c) return true;
            return false;
        }
    }
}
