using System.Collections.Generic;
using PRIRONOR.Core;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.Especialidades;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Npc;
using UnityEngine;

namespace PRIRONOR.Comercio
{
    /// <summary>Existencia de la tienda: lo que hay y cuánto flujo espera (saturación de precios).</summary>
    public struct Existencia
    {
        public string Id;
        public int Cantidad;
        /// <summary>Cantidad "neutra": con este flujo el precio es el base.</summary>
        public int Objetivo;

        public Existencia(string id, int cantidad, int objetivo)
        {
            Id = id;
            Cantidad = cantidad;
            Objetivo = objetivo;
        }
    }

    /// <summary>Oferta de catálogo con rarezas válidas según el progreso del mundo.</summary>
    public class OfertaComercio
    {
        public string Prefab;
        public int Objetivo;
        /// <summary>Clave global requerida; vacío = disponible desde el inicio.</summary>
        public string JefeRequerido;
        /// <summary>La oferta base nunca se sustituye por un pool de rotación.</summary>
        public bool Fija;

        public OfertaComercio(string prefab, int objetivo, string jefeRequerido = "", bool fija = false)
        {
            Prefab = prefab;
            Objetivo = objetivo;
            JefeRequerido = jefeRequerido ?? "";
            Fija = fija;
        }
    }

    /// <summary>
    /// Un comerciante: NPC con una tienda. Las ventanas se abren con la interacción del juego —
    /// caminar cerca no compra.
    /// </summary>
    public class ComercianteNpc : MonoBehaviour, ITienda, PRIRONOR.Core.Economia.ITiendaNpc
    {
        const string ZdoStock = "mt_com_stock", ZdoOro = "mt_com_oro", ZdoReposicion = "mt_com_t", ZdoDiaRotacion = "mt_com_dia";

        public PerfilComercio Perfil;
        /// <summary>Este comerciante ofrece la tienda en la rueda de conversación.</summary>
        public bool EnRueda;
        public System.Func<Player, bool> Disponible;

        ZNetView _nview;
        readonly List<Existencia> _stock = new List<Existencia>();
        int _semillaEstable;

        /// <summary>¿Puede atender a este jugador?</summary>
        public bool DisponiblePara(Player p) => p != null && (Disponible == null || Disponible(p));

        public Heightmap.Biome Bioma => WorldGenerator.instance != null
            ? WorldGenerator.instance.GetBiome(transform.position) : Heightmap.Biome.Meadows;
        public int BiomaInt => (int)Bioma;
        public PRIRONOR.Comercio.Mercado.RumorMercado RumorHoy => PRIRONOR.Comercio.Mercado.MercadoVivoRules.ObtenerRumor(Dia, SemillaMercader);
        public PRIRONOR.Comercio.Mercado.EstadoLiquidez Sentimiento =>
            PRIRONOR.Comercio.Mercado.MercadoVivoRules.ObtenerSentimiento(Oro, Perfil != null ? Perfil.OroMaximo : 1000);

        int _peligro = -1;
        /// <summary>True si la tienda está físicamente en una zona peligrosa (Tierras de Niebla, Norte Profundo, Cenizas).</summary>
        public bool ZonaPeligrosa
        {
            get
            {
                if (_peligro < 0 && WorldGenerator.instance != null)
                {
                    Heightmap.Biome b = WorldGenerator.instance.GetBiome(transform.position);
                    // Biome is a flag set: any one of the three bits marks the spot as dangerous.
                    // The answer is cached, but stays uncomputed (-1) until a WorldGenerator
                    // exists.
                    _peligro = (b & (Heightmap.Biome.Mistlands | Heightmap.Biome.DeepNorth | Heightmap.Biome.AshLands)) != 0 ? 1 : 0;
                }
                return _peligro == 1;
            }
        }
        readonly HashSet<string> _selectos = new HashSet<string>();

        /// <summary>-1 si el producto es común; si pertenece a la selección del día, el rango que se exige para comprarlo.</summary>
        public int RangoRequerido(string id) => _selectos.Contains(id) ? SelectosRules.RangoPara(ZonaPeligrosa) : -1;
        /// <summary>Un producto selecto se cierra por completo hasta el rango exigido.</summary>
        public bool PuedeComprar(Player p, string id) => RangoRequerido(id) < 0 || Gremio.Rango(p) >= RangoRequerido(id);

        /// <summary>Añade (o reutiliza) el componente de comerciante y le asigna el perfil.</summary>
        public static ComercianteNpc Agregar(GameObject go, PerfilComercio perfil)
        {
            if (go == null || perfil == null) return null;
            // Reuses an existing component, so calling this twice only swaps the profile.
            ComercianteNpc c = go.GetComponent<ComercianteNpc>() ?? go.AddComponent<ComercianteNpc>();
            c.Perfil = perfil;
            return c;
        }

        static readonly List<ComercianteNpc> Todos = new List<ComercianteNpc>();

        /// <summary>
        /// The ZNetView may sit on a parent object rather than on this one.
        /// </summary>
        void Awake() => _nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
        void OnEnable() { if (!Todos.Contains(this)) Todos.Add(this); }
        void OnDisable() => Todos.Remove(this);

        /// <summary>El comerciante cargado más cercano a una posición, dentro del radio.</summary>
        public static ComercianteNpc Cercano(Vector3 p, float radio)
        {
            ComercianteNpc mejor = null;
            // Compares squared distances to avoid a square root. The limit shrinks to the best
            // match so far, and on a tie the later entry wins.
            float d2 = radio * radio;
            for (int i = 0; i < Todos.Count; i++)
            {
                ComercianteNpc c = Todos[i];
                if (c == null || c.Perfil == null) continue;
                float d = (c.transform.position - p).sqrMagnitude;
                if (d <= d2) { d2 = d; mejor = c; }
            }
            return mejor;
        }

        ZDO Zdo()
        {
            if (_nview == null || !_nview.IsValid()) return null;
            return _nview.GetZDO();
        }

        public bool EsPropio => _nview != null && _nview.IsValid() && _nview.IsOwner();
        public string Nombre => Perfil == null ? "" : Tr.Get(Perfil.NombreKey);
        /// <summary>Lo que hay en venta ahora mismo.</summary>
        public List<Existencia> Existencias => _stock;
        /// <summary>
        /// While the key is unset the trader reads as full (OroMaximo); without a ZDO it reads 0.
        /// </summary>
        public int Oro => Zdo()?.GetInt(ZdoOro, Perfil != null ? Perfil.OroMaximo : 0) ?? 0;

        static double Ahora() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

        /// <summary>Abre la tienda con la interacción del juego, nunca por proximidad.</summary>
        public bool Abrir(Player jugador)
        {
            ZDO zdo = Zdo();
            if (jugador == null || zdo == null || Perfil == null) return false;
            if (!DisponiblePara(jugador)) return false;
            // Ownership is claimed before Cargar so the reload can be written back and purchases
            // pass the EsPropio check.
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            Cargar();
            VentanaComercio.Abrir(this, jugador);
            return true;
        }

        public void Cargar()
        {
            ZDO zdo = Zdo();
            _stock.Clear();
            if (zdo == null || Perfil == null) return;
            _stock.AddRange(ComercioRules.Leer(zdo.GetString(ZdoStock, "")));

            double ahora = Ahora();
            long ultima = zdo.GetLong(ZdoReposicion, -1L);
            long diaRotacion = zdo.GetLong(ZdoDiaRotacion, -1L);
            long dia = Dia;
            // A missing restock time or rotation day means this stock was never set up.
            bool primera = ultima < 0 || diaRotacion < 0;
            // Elapsed time is measured in 1800-second cycles: 900 s gives 0.5, 3600 s gives 2.
            float transcurrido = ultima < 0 ? 0f : (float)((ahora - ultima) / 1800d);

            // Catálogo con desbloqueos: jefe batido => sus rarezas se incorporan.
            List<OfertaComercio> catalogo = new List<OfertaComercio>();
            // Only one locked boss at a time adds its offers, and those offers become selectos.
            // All other locked offers stay out.
            string jefeNuevo = SelectosRules.Siguiente(Perfil.Ofertas, Desbloqueado);
            _selectos.Clear();
            for (int i = 0; i < Perfil.Ofertas.Count; i++)
            {
                OfertaComercio o = Perfil.Ofertas[i];
                if (Desbloqueado(o.JefeRequerido)) catalogo.Add(o);
                else if (jefeNuevo != null && o.JefeRequerido == jefeNuevo) { catalogo.Add(o); _selectos.Add(o.Prefab); }
            }
            int comunes = SelectosRules.Extra(ZonaPeligrosa);
            int fijas = catalogo.FindAll(o => o.Fija).Count;
            // Fixed offers always count; only the rest compete for the rotating slots.
            int rotativasActivas = fijas + ComercioRules.ContarOfertasActivas(catalogo.Count - fijas, comunes);
            int productosVistos = 0;
            for (int ov = 0; ov < _stock.Count; ov++) if (_stock[ov].Objetivo > 0) productosVistos++;
            // Lo que tenía un pool antiguo que ya no aparece debe liberarse al abrir por primera vez tras actualizar.
            bool ventasRotativasAntiguas = productosVistos > rotativasActivas && productosVistos >= catalogo.Count && catalogo.Count > 3;
            // Rotation happens on first load, on a new day, after 0.95 of a cycle (about 1710 s),
            // or when stale stock is found.
            bool hayRotacion = primera || diaRotacion != dia || transcurrido >= 0.95f || ventasRotativasAntiguas;

            // Primera vez, cambio de día o ciclo completo: las ventas del cliente dejan de ser estado eterno.
            if (hayRotacion)
                ComercioRules.RotarStock(_stock, catalogo, dia, SemillaMercader, primera || ventasRotativasAntiguas, comunes);
            // Restocking waits for at least 0.05 of a cycle (90 s). Order: stock is refilled, then
            // gold, then simulated traffic spends from both.
            if (transcurrido >= 0.05f || primera)
            {
                ComercioRules.ReponerTodo(_stock, transcurrido);
                int oro = zdo.GetInt(ZdoOro, Perfil.OroMaximo);
                oro = ComercioRules.Reponer(oro, Perfil.OroMaximo, transcurrido);
                PRIRONOR.Comercio.Mercado.MercadoVivoRules.SimularTrafico(_stock, ref oro, Perfil.OroMaximo, transcurrido, SemillaMercader, dia, BiomaInt);
                // Only the owner persists. Other clients compute locally and recompute from the
                // stored timestamp on their next load.
                if (EsPropio)
                {
                    zdo.Set(ZdoOro, oro);
                    zdo.Set(ZdoReposicion, (long)ahora);
                    zdo.Set(ZdoDiaRotacion, dia);
                    Guardar();
                }
            }
            else if (hayRotacion && EsPropio)
            {
                zdo.Set(ZdoDiaRotacion, dia);
                Guardar();
            }
        }

        /// <summary>
        /// Writes only the stock. Gold and timestamps are set separately by the callers.
        /// </summary>
        void Guardar() => Zdo()?.Set(ZdoStock, ComercioRules.Escribir(_stock));

        /// <summary>
        /// An empty key means unlocked. Without a ZoneSystem, every key-locked offer stays locked.
        /// </summary>
        static bool Desbloqueado(string jefe)
            => string.IsNullOrEmpty(jefe) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(jefe));

        // Reputación con la tienda: cuánto ha gastado ese jugador aquí. El jugador la lleva encima (su custom data), así que viaja con él.
        const string ClaveReputacion = "mt_com_rep_";

        public static int Reputacion(Player p, PerfilComercio perfil)
        {
            string v;
            int g;
            // A missing or unparsable value reads as 0.
            return p != null && perfil != null && p.m_customData.TryGetValue(ClaveReputacion + perfil.Id, out v) && int.TryParse(v, out g) ? g : 0;
        }

        static void SumarReputacion(Player p, PerfilComercio perfil, int monedas)
        {
            // Reputation is capped at 20000 coins spent.
            int nueva = Mathf.Min(20000, Reputacion(p, perfil) + monedas);
            p.m_customData[ClaveReputacion + perfil.Id] = nueva.ToString();
        }

        /// <summary>
        /// Without EnvMan, a day is taken as 1800 seconds of game time.
        /// </summary>
        public long Dia => EnvMan.instance != null ? EnvMan.instance.GetDay() : (long)(Ahora() / 1800d);

        /// <summary>Semilla del mercader, derivada de algo estable suyo (su ZDO). Cada tienda
        /// tiene la suya: cada mercader su día. Se guarda una vez calculada con el ZDO.</summary>
        public int SemillaMercader
        {
            get
            {
                // 0 means "not computed yet", so a combined hash of exactly 0 is stored as 1.
                if (_semillaEstable != 0) return _semillaEstable;
                int semilla = Perfil != null ? Perfil.Id.GetStableHashCode() : 0;
                if (_nview == null) _nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
                ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
                // This provisional seed is not cached. Once the ZDO appears, rumors, demand and
                // rotation are computed from a different seed.
                if (zdo == null) return semilla ^ gameObject.name.GetStableHashCode();  // sin ZDO todavía: hash provisional
                semilla ^= SemillaNpc.De(zdo);
                _semillaEstable = semilla != 0 ? semilla : 1;
                return _semillaEstable;
            }
        }
        public PRIRONOR.Core.Economia.Categoria DemandaHoy
        {
            get
            {
                int demanda = ComercioRules.DemandaDelDia(Dia, SemillaMercader, Perfil != null ? Perfil.Demandables() : null);
                // A negative result means nothing is in demand today.
                return demanda >= 0 ? (PRIRONOR.Core.Economia.Categoria)demanda : PRIRONOR.Core.Economia.Categoria.Ninguna;
            }
        }

        // Descuento = reputación con la tienda + rango del oficio.
        public float Descuento(Player p) => ComercioRules.BonoReputacion(Reputacion(p, Perfil)) + Gremio.Discount(p) * (CoreConfig.DescuentosGremio.Value ? 1f : 0f);

        /// <summary>Lo que uno de estos cuesta comprarle, en base: mercado, bioma de la tienda y rumor del día.</summary>
        public float ValorBaseCompra(string id)
        {
            float valorBase = PRIRONOR.Comercio.Mercado.MercadoMundo.Valor(id);
            Categoria cat = PRIRONOR.Core.Economia.ValorObjeto.CategoriaDe(id);
            valorBase *= PRIRONOR.Comercio.Mercado.MercadoVivoRules.FactorBiomaCompra(BiomaInt, cat, id);
            PRIRONOR.Comercio.Mercado.RumorMercado r = RumorHoy;
            if (cat == r.CategoriaAfectada) valorBase *= r.FactorOferta;
            return valorBase;
        }
        public float ValorBaseVenta(ItemDrop.ItemData item)
        {
            float valorBase = PRIRONOR.Comercio.Mercado.MercadoMundo.Valor(item);
            Categoria cat = PRIRONOR.Core.Economia.ValorObjeto.CategoriaDe(item);
            string id = PRIRONOR.Core.Economia.ValorObjeto.Id(item);
            valorBase *= PRIRONOR.Comercio.Mercado.MercadoVivoRules.FactorBiomaVenta(BiomaInt, cat, id);
            PRIRONOR.Comercio.Mercado.RumorMercado r = RumorHoy;
            if (cat == r.CategoriaAfectada) valorBase *= r.FactorDemanda;
            return valorBase;
        }
        /// <summary>
        /// Prices a single unit at the current stock level; PrecioTotal prices several.
        /// </summary>
        public int PrecioCompra(Player p, Existencia e) => ComercioRules.PrecioCompra(ValorBaseCompra(e.Id), e.Cantidad, e.Objetivo, Descuento(p));

        /// <summary>Lo que este comerciante paga por un objeto concreto (el interactivo). 0 si no lo quiere.</summary>
        public int PrecioVenta(Player p, ItemDrop.ItemData item)
        {
            string id = PRIRONOR.Core.Economia.ValorObjeto.Id(item);
            // Equipped items and items without an id are never bought.
            if (id == null || item.m_equipped || Perfil == null) return 0;
            var cat = PRIRONOR.Core.Economia.ValorObjeto.CategoriaDe(item);
            int idx = ComercioRules.Buscar(_stock, id);
            int cant = idx >= 0 ? _stock[idx].Cantidad : 0;
            int obj = idx >= 0 ? _stock[idx].Objetivo : 0;
            return ComercioRules.PrecioVenta(ValorBaseVenta(item), cant, obj, Perfil.AfinidadCon(cat),
                cat == DemandaHoy, ComercioRules.BonoReputacion(Reputacion(p, Perfil)), PRIRONOR.Core.Economia.ValorObjeto.Estado(item));
        }

        /// <summary>Coste de llevarse N a la vez. Cada unidad hace subir el precio de la siguiente, sobre una copia de la
        /// existencia: el stock real no cambia al tomar cuentas.</summary>
        public int PrecioTotal(Player p, string id, int cantidad)
        {
            int idx = ComercioRules.Buscar(_stock, id);
            if (idx < 0) return 0;
            int total = 0;
            Existencia e = _stock[idx];
            float basePrecio = ValorBaseCompra(id);
            float desc = Descuento(p);
            // Existencia is a struct, so e is a copy: the decrement moves only the copy's stock.
            // Each unit i also applies a flow of -i to the base. The loop ends when the copy runs
            // out.
            for (int i = 0; i < cantidad && e.Cantidad > 0; i++)
            {
                total += ComercioRules.PrecioCompra(PRIRONOR.Comercio.Mercado.MercadoMundo.ValorTrasFlujo(id, basePrecio, -i), e.Cantidad, e.Objetivo, desc);
                e.Cantidad--;
            }
            return total;
        }

        /// <summary>No compra nada: sin oro ni categorías que demande.</summary>
        public bool SoloVende => Perfil != null && Perfil.OroMaximo <= 0 && Perfil.Demandables().Length == 0;

        public bool Comprar(Player p, string id, int cantidad, out string mensaje)
        {
            bool ok;
            mensaje = ComprarInterno(p, id, cantidad, out ok);
            return ok;
        }

        string ComprarInterno(Player p, string id, int cantidad, out bool ok)
        {
            ok = false;
            // Only the owner of the ZDO can trade; anyone else gets "busy".
            if (!EsPropio) return Tr.Get("com_busy");
            int idx = ComercioRules.Buscar(_stock, id);
            if (idx < 0 || _stock[idx].Cantidad <= 0)
                return Tr.Get("com_sold_out");
            if (!PuedeComprar(p, id)) return MotivoRango(id);
            // The request is trimmed to what is in stock before the price is computed.
            cantidad = Mathf.Min(cantidad, _stock[idx].Cantidad);

            // El prefab se busca antes de cobrar: que lo haya quitado un mod no debe cobrarle al jugador algo que no entregamos.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(id) : null;
            if (prefab == null || PRIRONOR.Core.Economia.ValorObjeto.ValorPrefab(id) <= 0f) return Tr.Get("com_sold_out");

            int total = PrecioTotal(p, id, cantidad);
            Inventory inv = p.GetInventory();
            if (!PRIRONOR.Core.Economia.Monedas.Tiene(inv, total)) return Tr.Get("com_no_gold", total);
            // Coins and room are both checked before anything moves. Coins are withdrawn, then the
            // item is added, then stock is reduced.
            if (!inv.CanAddItem(prefab, cantidad)) return Tr.Get("com_no_room");


            PRIRONOR.Core.Economia.Monedas.Retirar(inv, total);
            inv.AddItem(prefab, cantidad);
            ComercioRules.Restar(_stock, id, cantidad);
            // Reads Oro before the write; the till is capped at three times OroMaximo.
            Zdo().Set(ZdoOro, Mathf.Min(Perfil.OroMaximo * 3, Oro + total));  // lo que paga el jugador, la tienda lo guarda
            Guardar();
            SumarReputacion(p, Perfil, total);
            // Purchases push negative flow into the world market; sales push positive flow.
            PRIRONOR.Comercio.Mercado.MercadoMundo.Flujo(id, -cantidad);
            ok = true;
            return Tr.Get("com_bought", Localizar(prefab), cantidad, total);
        }

        /// <summary>Cuánto paga por la cantidad puesta a la venta, unidad a unidad con la curva de saturación, sobre una copia de la existencia.</summary>
        public int PrecioTotalVenta(Player p, ItemDrop.ItemData item, int cantidad)
        {
            // Asking for more than the stack holds yields 0 rather than a partial price.
            if (p == null || item == null || cantidad <= 0 || cantidad > item.m_stack) return 0;
            string id = PRIRONOR.Core.Economia.ValorObjeto.Id(item);
            int total = 0;
            int idx = ComercioRules.Buscar(_stock, id);
            // An item the shop does not stock is priced as zero stock with zero target.
            Existencia e = idx >= 0 ? _stock[idx] : new Existencia(id, 0, 0);
            float ventaBase = ValorBaseVenta(item);
            PRIRONOR.Core.Economia.Categoria catItem = PRIRONOR.Core.Economia.ValorObjeto.CategoriaDe(item);
            for (int i = 0; i < cantidad; i++)
            {
                int precio = ComercioRules.PrecioVenta(PRIRONOR.Comercio.Mercado.MercadoMundo.ValorTrasFlujo(id, ventaBase, i), e.Cantidad, e.Objetivo,
                    Perfil.AfinidadCon(catItem), catItem == DemandaHoy, ComercioRules.BonoReputacion(Reputacion(p, Perfil)), PRIRONOR.Core.Economia.ValorObjeto.Estado(item));
                if (precio <= 0) break;                      // llegó a la saturación: lo que falta no se paga
                total += precio;
                e.Cantidad++;
            }
            return total;
        }

        /// <summary>Este comerciante tiene ya todo lo que pide de este artículo.</summary>
        public bool Saturado(string id)
        {
            int idx = ComercioRules.Buscar(_stock, id);
            // A product not in stock is never saturated.
            return idx >= 0 && _stock[idx].Cantidad >= ComercioRules.Saturacion(_stock[idx].Objetivo);
        }

        /// <summary>Por qué no puede comprar este selecto estando bloqueado.</summary>
        public string MotivoRango(string id) => Tr.Get("com_selecto_rango", Gremio.Ranks[Mathf.Clamp(RangoRequerido(id), 0, Gremio.Ranks.Length - 1)]);

        public bool Vender(Player p, ItemDrop.ItemData item, int cantidad, out string mensaje)
        {
            bool ok;
            mensaje = VenderInterno(p, item, cantidad, out ok);
            return ok;
        }

        string VenderInterno(Player p, ItemDrop.ItemData item, int cantidad, out bool ok)
        {
            ok = false;
            if (p == null || item == null) return Tr.Get("com_sold_out");
            int total = PrecioTotalVenta(p, item, cantidad);
            if (total <= 0) return Tr.Get(Saturado(PRIRONOR.Core.Economia.ValorObjeto.Id(item)) ? "com_saturado" : "com_not_interested");
            return EjecutarVenta(p, item, cantidad, total, out ok);
        }

        /// <summary>
        /// Venta regateada: el jugador propone un precio POR UNIDAD; un PNJ puede aceptarlo, contraofertar o rechazarlo.
        /// </summary>
        public bool VenderRegateado(Player p, ItemDrop.ItemData item, int cantidad, int precioPropuestoUnidad, out string mensaje, out int nuevoPrecioSugerido)
        {
            nuevoPrecioSugerido = 0;
            if (p == null || item == null)
            {
                mensaje = Tr.Get("com_sold_out");
                return false;
            }
            string id = PRIRONOR.Core.Economia.ValorObjeto.Id(item);
            // Quantity is forced into 1..stack size.
            cantidad = Mathf.Clamp(cantidad, 1, item.m_stack);
            // This is the single-unit price. An accepted haggle multiplies it by quantity with no
            // per-unit saturation curve.
            int precioBase = PrecioVenta(p, item);
            if (precioBase <= 0)
            {
                mensaje = Tr.Get(Saturado(id) ? "com_saturado" : "com_not_interested");
                return false;
            }

            float nivelHabil = MTComercioPlugin.NivelHabilidad(p);
            // Converts the reputation bonus to units of 0.1: a bonus of 0.05 gives 0.5.
            float rep = ComercioRules.BonoReputacion(Reputacion(p, Perfil)) / 0.1f;   // proxy "amistad" por reputación con la tienda
            int rango = PRIRONOR.Core.Especialidades.Gremio.Rango(p);
            float toleranciaLiquidez = PRIRONOR.Comercio.Mercado.MercadoVivoRules.AjusteToleranciaLiquidez(Oro, Perfil != null ? Perfil.OroMaximo : 1000);

            EvaluacionRegateo ev = RegateoRules.Evaluar(precioBase, precioPropuestoUnidad, nivelHabil, rep, rango, toleranciaLiquidez);
            if (ev.Resultado == ResultadoRegateo.Rechazado)
            {
                mensaje = Tr.Get(ev.MensajeKey);
                nuevoPrecioSugerido = precioBase;
                return false;
            }
            if (ev.Resultado == ResultadoRegateo.Contraoferta)
            {
                nuevoPrecioSugerido = ev.PrecioAcordado;
                int totalC = ev.PrecioAcordado * cantidad;
                mensaje = Tr.Get(ev.MensajeKey, ev.PrecioAcordado, totalC);
                // A counteroffer sells nothing; the caller gets the suggested unit price.
                return false; // No vende todavía; muestra el mensaje de "demasiado alto" y le sugiere un precio.
            }

            // Aceptado: vende al precio acordado.
            int total = ev.PrecioAcordado * cantidad;
            bool venderOk;
            string res = EjecutarVenta(p, item, cantidad, total, out venderOk);
            if (venderOk)
            {
                MTComercioPlugin.SubirHabilidad(p, ev.Xp);
                // The haggle message replaces the sale message only when the agreed price beats
                // the trader's price.
                if (ev.PrecioAcordado > precioBase)
                {
                    mensaje = Tr.Get("com_haggle_accepted", total);
                    return true;
                }
            }
            mensaje = res;
            return venderOk;
        }

        string EjecutarVenta(Player p, ItemDrop.ItemData item, int cantidad, int total, out bool ok)
        {
            ok = false;
            if (!EsPropio) return Tr.Get("com_busy");
            Inventory inv = p.GetInventory();
            if (item == null || !inv.ContainsItem(item)) return Tr.Get("com_sold_out");
            if (item.m_equipped) return Tr.Get("com_equipped");
            cantidad = Mathf.Clamp(cantidad, 1, item.m_stack);
            string id = PRIRONOR.Core.Economia.ValorObjeto.Id(item);
            if (total <= 0) return Tr.Get(Saturado(id) ? "com_saturado" : "com_not_interested");
            if (Oro < total) return Tr.Get("com_trader_no_gold");
            GameObject oro = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            if (oro == null) return Tr.Get("com_sold_out");
            // Room for coins is checked only when part of the stack stays; selling the whole stack
            // frees its slot.
            if (item.m_stack > cantidad && !inv.CanAddItem(oro, total)) return Tr.Get("com_no_room");
            string nombre = Tr.Localize(item.m_shared.m_name);

            // Sumar can refuse the item. It runs before the inventory changes, so a refusal moves
            // nothing.
            if (!ComercioRules.Sumar(_stock, id, cantidad))
                return Tr.Get("com_not_interested");

            inv.RemoveItem(item, cantidad);
            inv.AddItem(oro, total);
            // The earlier Oro < total check keeps the till from going negative.
            Zdo().Set(ZdoOro, Oro - total);
            Guardar();
            SumarReputacion(p, Perfil, total);
            PRIRONOR.Comercio.Mercado.MercadoMundo.Flujo(id, cantidad);
            ok = true;
            return Tr.Get("com_sold", nombre, cantidad, total);
        }

        /// <summary>
        /// Compra de un PNJ para la simulación de economía: sin descuentos y sin abrir ventana. Compra unidad a unidad
        /// y se corta antes de pasar del oro disponible; los selectos nunca se venden así. Devuelve el oro empleado.
        /// </summary>
        public int ComprarParaNpc(string id, int cantidad, int oroDisponible)
        {
            if (!EsPropio || Perfil == null || cantidad <= 0) return 0;
            // Reloads so rotation and restock apply before any price is read.
            Cargar();
            int idx = ComercioRules.Buscar(_stock, id);
            if (idx < 0 || _stock[idx].Cantidad <= 0 || PRIRONOR.Core.Economia.ValorObjeto.ValorPrefab(id) <= 0f) return 0;
            if (_selectos.Contains(id)) return 0;
            cantidad = Mathf.Min(cantidad, _stock[idx].Cantidad);

            int gasto = 0;
            int hechas = 0;
            Existencia e = _stock[idx];
            for (int i = 0; i < cantidad; i++)
            {
                int precio = ComercioRules.PrecioCompra(ValorBaseCompra(id), e.Cantidad, e.Objetivo, 0f);
                // Stops before going over budget. Each unit is priced at the copy's falling stock,
                // with no flow adjustment.
                if (gasto + precio > oroDisponible) break;
                gasto += precio;
                e.Cantidad--;
                hechas++;
            }
            if (hechas == 0) return 0;

            ComercioRules.Restar(_stock, id, hechas);
            PRIRONOR.Comercio.Mercado.MercadoMundo.Flujo(id, -hechas);
            Zdo().Set(ZdoOro, Mathf.Min(Perfil.OroMaximo * 3, Oro + gasto));
            Guardar();
            // Set only on a purchase of at least one unit; otherwise the previous value stays.
            UltimaCompraNpc = hechas;
            return gasto;
        }

        /// <summary>Unidades compradas por ComprarParaNpc en la última compra realizada.</summary>
        public int UltimaCompraNpc { get; private set; }

        /// <summary>Lo que vende ahora mismo, sin ventana.</summary>
        public void ExistenciasNpc(List<string> ids)
        {
            // The caller's list is emptied first and stays empty without a profile.
            ids.Clear();
            if (Perfil == null) return;
            Cargar();
            for (int i = 0; i < _stock.Count; i++) if (_stock[i].Cantidad > 0) ids.Add(_stock[i].Id);
        }

        /// <summary>Precio de comprar una unidad de un artículo, sin descuentos y sin abrir ventana. 0 = no tiene.</summary>
        public int PrecioNpc(string id)
        {
            if (Perfil == null) return 0;
            Cargar();
            int idx = ComercioRules.Buscar(_stock, id);
            if (idx < 0 || _stock[idx].Cantidad <= 0) return 0;
            return ComercioRules.PrecioCompra(ValorBaseCompra(id), _stock[idx].Cantidad, _stock[idx].Objetivo, 0f);
        }

        public static string Localizar(GameObject prefab)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Uses the shared item name if there is one, else the prefab name, else an empty
            // string.
            return Tr.Localize(drop != null ? drop.m_itemData.m_shared.m_name : prefab != null ? prefab.name : "");
        }
    }
}
