using System.Collections.Generic;
using PRIRONOR.Core.Planos;
using PRIRONOR.Core.Viaje;
using PRIRONOR.Gremio.Pieces;
using UnityEngine;

namespace PRIRONOR.Gremio.Viajes {
    /// <summary>Puesto del Gremio junto a un círculo: la caja guarda el oro de los
    /// peajes entrantes y de los días pasados, y el puesto sube solo de etapa y de
    /// mejora sin jugadores cerca y con la caja pagada. Solo actúa el dueño de la ZDO.</summary>
    public class PuestoQueCrece : MonoBehaviour {
        /// <summary>
        /// ZDO keys are saved with the world and read by every peer. Renaming one drops the state
        /// already stored under it.
        /// </summary>
        const string ZdoEtapa = "mt_puesto_etapa";
        const string ZdoMejoras = "mt_puesto_mejoras";
        const string ZdoCaja = "mt_puesto_caja";
        const string ZdoDia = "mt_puesto_dia";
        /// <summary>
        /// -1 means the outpost has not been initialised yet. Iniciar writes the first-stage value
        /// here, and Avanzar and Estado read it back.
        /// </summary>
        const string ZdoGratis = "mt_puesto_gratis";

        /// <summary>
        /// Seconds between checks. Awake schedules the first check at a random 1 to 10 s, so
        /// outposts that load together do not all run in the same frame.
        /// </summary>
        const float Cada = 10f;
        const float RadioBase = 14f;
        const float DistanciaMejora = 10f;
        /// <summary>
        /// Caps how many stages or upgrades one check can build, even when the cash would pay for
        /// more.
        /// </summary>
        const int MaxPasosPorRevision = 6;

        /// <summary>
        /// A shared buffer that avoids a new list on every check. HayJugadorCerca clears it before
        /// each use.
        /// </summary>
        static readonly List<Player> _jugadores = new List<Player>();
        ZNetView _nview;
        ICirculoMundo _circulo;
        float _siguiente;
        bool _escudoRevisado;
        bool _serviciosRevisados;

        void Awake() {
            _nview = GetComponent<ZNetView>();
            _circulo = GetComponent(typeof(ICirculoMundo)) as ICirculoMundo;
            _siguiente = Time.time + Random.Range(1f, Cada);
        }

        void Update() {
            if (Time.time < _siguiente) return;
            _siguiente = Time.time + Cada;
            if (_circulo == null || _nview == null || !_nview.IsValid() || ZNet.instance == null) return;
            if (!_circulo.DelMundo || _circulo.Dueno != DuenoCirculo.Gremio) return;
            // Si hay peajes pendientes en este círculo, se toma la propiedad para cobrarlos.
            if (PeajeGremio.HayPendiente(transform.position) && !_nview.IsOwner()) _nview.ClaimOwnership();
            if (!_nview.IsOwner()) return;
            ZDO zdo = _nview.GetZDO();
            Iniciar(zdo);
            // Income is banked before the nearby-player and base checks, so cash keeps growing
            // while building is paused.
            Ingresar(zdo, PeajeGremio.Recoger(transform.position) + IngresoDeDias(zdo));
            if (HayJugadorCerca(transform.position, ConfigViajes.RadioSinJugadores.Value)) return;
            if (SitiosTerreno.HayBase(transform.position, RadioBase)) return; // no se construye encima de una base
            AsegurarEscudo(zdo);
            AsegurarServicios(zdo);
            // The body is empty on purpose: the loop condition does the work, and the loop stops
            // at the first step the cash cannot pay for.
            for (int n = 0; n < MaxPasosPorRevision && Avanzar(zdo); n++) {
                // si el oro alcanza, el mismo ciclo monta el siguiente salto
            }
        }

        /// <summary>Estado del puesto, para el comando <c>gremio_puesto</c>.</summary>
        public string Estado() {
            ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (zdo == null) return "not loaded";
            int etapa = zdo.GetInt(ZdoEtapa, 0);
            int mejoras = zdo.GetInt(ZdoMejoras, 0);
            int coste = CirculosRules.CosteSiguiente(etapa, mejoras,
                CirculosRules.LeerCostes(ConfigViajes.CostesEtapas.Value),
                ConfigViajes.CosteMejora.Value, ConfigViajes.MaxMejoras.Value);
            return "owner " + (_circulo != null ? _circulo.Dueno.ToString() : "?")
                + ", stage " + etapa + "/" + 5
                + ", upgrades " + mejoras + "/" + ConfigViajes.MaxMejoras.Value
                + " (" + ConstruccionesPuesto.Cuantas + " blueprints), cash " + zdo.GetInt(ZdoCaja, 0)
                + ", next " + (coste < 0 ? "done" : coste + " gold")
                + ", starts with " + zdo.GetInt(ZdoGratis, -1) + " free stage(s)";
        }

        void Iniciar(ZDO zdo) {
            // Runs once for each outpost ZDO. Writing ZdoGratis marks the outpost as initialised.
            if (zdo.GetInt(ZdoGratis, -1) >= 0) return;
            Vector3 p = transform.position;
            // Only circles that were never sold can start established. The roll depends on the
            // world UID and the position, so every peer gets the same answer.
            bool establecido = _circulo.Vendedor == 0
                && CirculosRules.Establecido(ZNet.instance.GetWorldUID(), p.x, p.z,
                    ConfigViajes.EstablecidosDeCadaDiez.Value);
            zdo.Set(ZdoGratis, CirculosRules.EtapaInicial(establecido));
            // The day count starts today, so a new outpost gets no back income.
            zdo.Set(ZdoDia, Hoy());
        }

        /// <summary>Los días del juego corren aunque el puesto no esté cargado: al
        /// volver, el puesto cobra los días pasados.</summary>
        int IngresoDeDias(ZDO zdo) {
            // Example: last seen on day 10, now day 13, so 3 days of income, which Ingreso limits
            // with MaxDiasRenta. If the clock reads an earlier day, nothing is paid and the stored
            // day is kept.
            int dia = Hoy();
            int visto = zdo.GetInt(ZdoDia, dia);
            if (dia <= visto) return 0;
            zdo.Set(ZdoDia, dia);
            return CirculosRules.Ingreso(dia - visto, ConfigViajes.IngresoPuestoPorDia.Value,
                ConfigViajes.MaxDiasRenta.Value);
        }

        static void Ingresar(ZDO zdo, int oro) {
            if (oro <= 0) return;
            // Saturates instead of overflowing. With the cash at int.MaxValue − 5 and oro 10, the
            // result is (int.MaxValue − 10) + 10 = int.MaxValue.
            zdo.Set(ZdoCaja, Mathf.Min(int.MaxValue - oro, zdo.GetInt(ZdoCaja, 0)) + oro);
        }

        /// <summary>Construye la siguiente etapa o mejora si la caja la paga; false si no.</summary>
        bool Avanzar(ZDO zdo) {
            int etapa = zdo.GetInt(ZdoEtapa, 0);
            int mejoras = zdo.GetInt(ZdoMejoras, 0);
            int caja = zdo.GetInt(ZdoCaja, 0);
            // Stages below the starting stage are free. Iniciar has already run, so the fallback
            // of 1 is only used for a ZDO that was not initialised.
            int inicial = zdo.GetInt(ZdoGratis, 1);
            int coste = etapa < inicial ? 0 : CirculosRules.CosteSiguiente(etapa, mejoras,
                CirculosRules.LeerCostes(ConfigViajes.CostesEtapas.Value), ConfigViajes.CosteMejora.Value,
                ConfigViajes.MaxMejoras.Value);
            // A negative cost means everything is built.
            if (coste < 0 || coste > caja) return false;
            // The five stages come first, then the upgrades. The stage counter stops at 5, which
            // matches the "/5" shown by Estado.
            if (etapa < 5) {
                ConstruirEtapa(etapa + 1);
                zdo.Set(ZdoEtapa, etapa + 1);
            } else {
                // When the upgrade does not fit, the counter and the cash stay as they are, and it
                // is tried again on the next check.
                if (!ConstruirMejora(mejoras)) return false;
                zdo.Set(ZdoMejoras, mejoras + 1);
            }
            // Cash is spent only after the step has been built.
            zdo.Set(ZdoCaja, caja - coste);
            return true;
        }

        /// <summary>Vincula y ajusta el escudo del puesto si ya existe; si no, lo crea
        /// en un hueco junto al puesto.</summary>
        void CrecerEscudo(Vector3 obra, float radio) {
            EscudoGremio escudo = EscudoGremio.DelPuesto(transform.position);
            if (escudo != null) { escudo.Vincular(transform.position); escudo.Ajustar(); return; }
            EscudoGremio.CrearEnHueco(transform.position, 9f);
        }

        /// <summary>Puesto con alguna etapa pero sin escudo: se le crea uno.
        /// Comprobado una vez por aparición.</summary>
        void AsegurarEscudo(ZDO zdo) {
            // These flags belong to the component, so a respawned outpost checks again once.
            if (_escudoRevisado || zdo.GetInt(ZdoEtapa, 0) < 1) return;
            _escudoRevisado = true;
            if (EscudoGremio.DelPuesto(transform.position) == null) CrecerEscudo(transform.position, 0f);
        }

        /// <summary>Puesto ya antiguo: si la etapa del mercadillo existe pero no tiene
        /// banco o buzón, se añade la pieza que falta y crece el escudo. Una revisión
        /// por aparición.</summary>
        void AsegurarServicios(ZDO zdo) {
            if (_serviciosRevisados || zdo.GetInt(ZdoEtapa, 0) < 4) return;
            _serviciosRevisados = true;
            // A 25 m radius covers the ring spots at 12.5 m and 13 m. Names are matched by prefix
            // because spawned instances carry a suffix.
            Collider[] hits = Physics.OverlapSphere(transform.position, 25f);
            bool tieneBanco = false;
            bool tieneBuzon = false;
            for (int i = 0; i < hits.Length; i++) {
                Piece pieza = hits[i].GetComponentInParent<Piece>();
                if (pieza == null) continue;
                string n = pieza.gameObject.name;
                if (n.StartsWith("MT_Banco")) tieneBanco = true;
                if (n.StartsWith("MT_BuzonGremio")) tieneBuzon = true;
            }
            List<PiezaPlano> faltan = new List<PiezaPlano>();
            if (!tieneBanco) faltan.Add(PlanoRules.EnCorro("MT_Banco", 310f, 13f, true));
            if (!tieneBuzon) faltan.Add(PlanoRules.EnCorro("MT_BuzonGremio", 345f, 12.5f, true));
            if (faltan.Count > 0) {
                int colocadas;
                Planos.Colocar(faltan, transform.position, transform.eulerAngles.y, 0L, false, false, out colocadas);
                Mundo.PiezasEscudoGremio.MarcarPlano(faltan, transform.position, transform.eulerAngles.y, transform.position);
                CrecerEscudo(transform.position, PlanoRules.Radio(faltan));
            }
        }

        void ConstruirEtapa(int etapa) {
            if (etapa == 1) {
                // The yard is flattened even when a player banner is present, and Avanzar still
                // counts stage 1 as built.
                SitiosTerreno.Alisar(transform.position, 10f, 15f, 0f); // el patio llano del puesto
                if (HayEstandarte()) return; // con un estandarte del jugador ya puesto, no se colocan las piezas de la etapa
            }
            // Stage 5 places no blueprint pieces, only the two guards.
            if (etapa == 5) { TraerGuardias(); return; }
            List<PiezaPlano> piezas = CirculosRules.Apartar(CirculosRules.Etapa(etapa), 6f);
            if (piezas.Count > 0) {
                int colocadas;
                Planos.Colocar(piezas, transform.position, transform.eulerAngles.y, 0L, false, false, out colocadas);
                Mundo.PiezasEscudoGremio.MarcarPlano(piezas, transform.position, transform.eulerAngles.y, transform.position);
                CrecerEscudo(transform.position, PlanoRules.Radio(piezas));
            }
        }

        /// <summary>Construye la mejora <paramref name="n"/> entera (no pieza a pieza) en
        /// su punto junto al círculo; no se construye encima de una base ni en lugar
        /// protegido sin escudo. False si no hay blueprints o no cabe (queda en espera).</summary>
        bool ConstruirMejora(int n) {
            Vector3 p = transform.position;
            List<PiezaPlano> piezas = ConstruccionesPuesto.ParaMejora(ZNet.instance.GetWorldUID(), p.x, p.z, n);
            if (piezas == null || piezas.Count == 0) return false;
            float radio = PlanoRules.Radio(piezas);
            float angulo = AnguloMejora(transform.eulerAngles.y, n);
            Vector3 libre = CentroMejora(p, transform.eulerAngles.y, radio, n);
            // These checks come before Suelo and Alisar, so a refused upgrade leaves the terrain
            // untouched.
            if (SitiosTerreno.HayBase(libre, radio + 2f)
                || (Location.IsInsideNoBuildLocation(libre) && !EscudoGremio.Protege(libre))) return false;
            libre = Planos.Suelo(libre);
            // se alisa del todo: colgarla por la orilla se veía zanja en algún flanco
            SitiosTerreno.Alisar(libre, radio + 1f, radio + 6f, 0f);
            // Espejada (180°) respecto al ángulo de la mejora.
            int colocadas;
            Planos.Colocar(piezas, libre, angulo + 180f, 0L, false, true, out colocadas);
            Mundo.PiezasEscudoGremio.MarcarPlano(piezas, libre, angulo + 180f, transform.position);
            CrecerEscudo(libre, radio);
            return true;
        }

        /// <summary>True si ya hay un estandarte del jugador en el puesto.</summary>
        bool HayEstandarte() {
            List<Piece> piezas = new List<Piece>();
            Piece.GetAllPiecesInRadius(transform.position, ConfigViajes.RadioEstandarte.Value, piezas);
            for (int i = 0; i < piezas.Count; i++)
                if (piezas[i] != null && piezas[i].GetComponent<EstandarteGuardia>() != null) return true;
            return false;
        }

        /// <summary>Ángulo del punto de la mejora <paramref name="n"/>: perpendicular al
        /// giro del puesto, alternando de lado (desde la tercera mejora, 60° más, para no
        /// repetirse línea sobre línea).</summary>
        public static float AnguloMejora(float giro, int n) { return giro + 90f + 180f * n + (n >= 2 ? 60f : 0f); }

        /// <summary>Centro del llano de la mejora: a 16 m más el radio del plano desde
        /// el círculo.</summary>
        public static Vector3 CentroMejora(Vector3 origen, float giro, float radio, int n) {
            // The distance grows with the blueprint radius. A 5 m blueprint is centred 21 m out,
            // so its edge stays about 16 m from the circle.
            return origen + Quaternion.Euler(0f, AnguloMejora(giro, n), 0f) * Vector3.forward * (16f + radio);
        }

        void TraerGuardias() {
            Traer("MT_Guardia_Infanteria",
                transform.position + transform.right * 3f + transform.forward * 3f);
            Traer("MT_Guardia_Arquero",
                transform.position - transform.right * 3f + transform.forward * 3f);
        }

        /// <summary>Instancia directa del prefab (como las delegaciones): con el flujo de
        /// SpawnObject la ZDO nueva le puede llegar al cliente sin los drops ya escritos y
        /// el guardia se queda como tótem sin loot.</summary>
        static void Traer(string prefab, Vector3 pos) {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            // Spawned 0.3 m above the ground, facing the world default direction.
            if (go != null) Object.Instantiate(go, Planos.Suelo(pos) + Vector3.up * 0.3f, Quaternion.identity);
        }

        /// <summary>
        /// One game day here is 1800 seconds of network time.
        /// </summary>
        static int Hoy() { return (int) (ZNet.instance.GetTimeSeconds() / 1800d); }

        static bool HayJugadorCerca(Vector3 pos, float radio) {
            _jugadores.Clear();
            Player.GetPlayersInRange(pos, radio, _jugadores);
            if (_jugadores.Count > 0) return true; // cualquier jugador presente: no levanta nada
            ZNet net = ZNet.instance;
            // The peer check runs only on the server, because only the server has the peer list.
            if (net == null || !net.IsServer()) return false;
            List<ZNetPeer> pares = net.GetPeers(); // el radar de Player no ve a un cliente dedicado lejano
            float r2 = radio * radio;
            for (int i = 0; i < pares.Count; i++)
                if (pares[i] != null && (pares[i].m_refPos - pos).sqrMagnitude < r2) return true;
            return false;
        }
    }
}
