/*
 * Drives a companion character on top of the game's MonsterAI. Each frame the network owner
 * decides whether it follows a leading player in a formation slot, holds an anchor point, or is
 * released. It then points the AI's follow target at a private marker placed on the chosen spot.
 * Shared state (id, leader, follow and anchor flags, anchor point, strength, rest and wake flags)
 * lives in the ZDO, while timers, combat memory and sitting are local fields. Player orders claim
 * ownership before writing, and non-owners push strength, wait and rest through the RPCs.
 * Targeting is gated by PuedePerseguir, and teleport regrouping uses BuscarPunto.
 */
using HarmonyLib;
using PRIRONOR.Core.I18n;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    // Comportamiento de un NPC acompañante: sigue a su líder en grupo, anclado en un
    // punto, o suelto. El estado vive en el ZDO.
    public class CompaneroNpc : MonoBehaviour
    {
        /// <summary>
        /// RPC names registered in RegistrarRpc; RpcFuerza and RpcEsperar are also invoked from
        /// RevisarGrupoLocal when this client is not the owner.
        /// </summary>
        private const string RpcFuerza = "MT_NpcFuerza";
        private const string RpcEsperar = "MT_NpcEsperar";

        /// <summary>
        /// ZDO keys are hashed with GetStableHashCode, so every client derives the same integer for
        /// each key and reads the same shared values.
        /// </summary>
        private static readonly int ZdoId = "mt_npc_id".GetStableHashCode();
        private static readonly int ZdoLider = "mt_npc_lider".GetStableHashCode();
        private static readonly int ZdoSigue = "mt_npc_sigue".GetStableHashCode();
        private static readonly int ZdoFuerza = "mt_npc_fuerza".GetStableHashCode();
        private static readonly int ZdoAnclado = "mt_npc_anclado".GetStableHashCode();
        private static readonly int ZdoAncla = "mt_npc_ancla".GetStableHashCode();
        private static readonly int ZdoDescanso = "mt_npc_descanso".GetStableHashCode();
        private static readonly int ZdoDespierta = "mt_npc_despierta".GetStableHashCode();

        /// <summary>
        /// Resolved once by reflection, because Desenfundar invokes the method dynamically; it
        /// stays null if the lookup finds nothing, and Desenfundar then skips the call.
        /// </summary>
        private static readonly MethodInfo MostrarManos = AccessTools.Method(typeof(Humanoid), "ShowHandItems");

        /// <summary>
        /// Layer masks start at -1 and are filled together by Mascaras on first use; _mascaraSuelo
        /// doubles as the "already resolved" flag.
        /// </summary>
        private static int _mascaraSuelo = -1;
        private static int _mascaraHueco = -1;
        private static int _mascaraFirme = -1;

        /// <summary>
        /// TierBase feeds FuerzaRules.Factor in RevisarGrupoLocal. RadioAncla replaces Correa as
        /// the anchor radius only when greater than zero.
        /// </summary>
        public int TierBase;
        public float RadioAncla;

        private ZNetView _nview;
        private MonsterAI _ai;
        private Player _lider;
        private GameObject _punto;
        private bool _rpcRegistrado;

        /// <summary>
        /// Cache for the enemy sweep in PeligroCombate: the sweep result is kept in _amenazaCercana
        /// and refreshed at most every 0.2 s.
        /// </summary>
        private float _buscarAmenazaEn;
        private bool _amenazaCercana;
        /// <summary>
        /// True from the moment combat pulls it out of rest until danger clears; PrepararCombate
        /// uses it so the stand-up happens once per fight.
        /// </summary>
        private bool _reposoInterrumpido;
        /// <summary>
        /// Set by PersecucionNpcRules.Regresando in Seguimiento; while true, no new pursuit starts
        /// and PuedePerseguir refuses anchored targets. Orders, new anchors, damage and Soltar
        /// reset it.
        /// </summary>
        private bool _regresandoAlPuesto;

        private float _revisarGrupoEn;
        private float _siguienteSalto;
        private float _fuerzaCalculadaEn;
        private float _huecoEn;
        private float _sinPersecucionHasta;
        private float _revisarPeligroEn;
        private float _revisarChoquesEn;
        /// <summary>
        /// Last ground position found clear of lava; EvitarPeligro snaps back here when the
        /// companion ends up near lava within 25 units of it.
        /// </summary>
        private Vector3 _ultimoSeguro;
        private bool _haySeguro;
        /// <summary>
        /// While the leader is absent or dead, the companion holds _puntoEspera, the position it
        /// had when the leader was first missed.
        /// </summary>
        private bool _esperandoLider;
        private Vector3 _destinoHueco;
        private Vector3 _puntoEspera;
        /// <summary>
        /// Next time the companion may call Descanso.Registrar; Seguir resets it to 0 so the next
        /// group check registers at once.
        /// </summary>
        private float _registroEn;

        // Armas y reposo.
        private float _revisarArmaEn;
        private float _ultimoCombate;
        private const float DistanciaSentarse = 6f;
        /// <summary>
        /// Walk and run speeds saved when sitting starts, so every stand-up path (RevisarSentado,
        /// PrepararCombate) can restore them.
        /// </summary>
        private bool _sentado;
        private OcioNpc _ocio;
        private MuebleNpc _mueble;
        private float _revisarSentadoEn;
        private float _velSentado;
        private float _correrSentado;

        // Lo que tiene que moverse el líder para recalcular el hueco.
        private const float MoverseSi = 5f;
        /// <summary>
        /// Chance of a travel remark after a regroup: ComentarViaje returns early when Random.value
        /// exceeds 0.6.
        /// </summary>
        private const float ProbComentario = 0.6f;
        private float _siguienteLlamada;
        private const int Comentarios = 8;

        /// <summary>
        /// ZDOID of the last tamed animal remarked on, so ApartarseDeDoma speaks only once per
        /// animal.
        /// </summary>
        private ZDOID _domaAnimada = ZDOID.None;
        /// <summary>
        /// Base swim speed, captured by NadarTrasLider on first use; -1 means not yet captured.
        /// </summary>
        private float _nadoBase = -1f;

        /// <summary>
        /// End time of the retreat order; -1 leaves Replegado false.
        /// </summary>
        private float _replegadoHasta = -1f;

        public bool Replegado => Time.time < _replegadoHasta;

        // Orden del jugador: resguardarse un rato.
        public void Replegarse(float segundos)
        {
            // Negative durations clamp to zero, so Replegarse(-5) ends the retreat immediately.
            // Clearing the AI target drops any fight in progress.
            _replegadoHasta = Time.time + Mathf.Max(0f, segundos);
            if (_ai != null) Campos.ObjetivoIA(_ai) = null;
        }

        // Sale del resguardo.
        public void VolverAlCombate() => _replegadoHasta = -1f;

        // Lo que avisa de que merece mirarse el mundo: pegarse o defender.
        public bool PeligroCombate
        {
            // Reading this property has side effects on the owner: when a threat is detected, it
            // may set the AI target. It returns true at once if the companion is attacking,
            // already has a target, or is still within the committed-combat window.
            get
            {
                if (Personaje == null || Personaje.IsDead()) return false;
                bool ataco = Personaje.InAttack() ||
                             (_ai != null && _ai.GetTargetCreature() != null) ||
                             Time.time < _combateComprometidoHasta;
                if (ataco) return true;

                // El barrido de enemigos cuesta: se hace como mucho cada 0,2 s.
                if (Time.time >= _buscarAmenazaEn)
                {
                    // The sweep result is cached; calls in between return the last _amenazaCercana
                    // without scanning.
                    _buscarAmenazaEn = Time.time + 0.2f;
                    _amenazaCercana = Presas.EnPeligro(Personaje, 30f);
                    if (_amenazaCercana && Propio() && _ai != null && !Replegado)
                    {
                        // Venganza antes de coger a lo primero que pase.
                        var mem = GetComponent<MemoriaEmocionalNpc>();
                        if (mem != null && mem.Estado == EstadoEmocional.EnfurecidoPorVenganza
                            && mem.AsesinoObjetivo != null && !mem.AsesinoObjetivo.IsDead()
                            && PuedePerseguir(mem.AsesinoObjetivo))
                        {
                            // A living killer from the emotional memory takes priority over the
                            // nearest enemy, but only if PuedePerseguir allows chasing it.
                            Campos.ObjetivoIA(_ai) = mem.AsesinoObjetivo;
                            _ai.Alert();
                        }
                        else
                        {
                            // Solo si no tiene ya un objetivo — no le robo el que eligió solo.
                            if (_ai.GetTargetCreature() == null)
                            {
                                // Searches within 30 units, the same radius as the threat check
                                // above, and assigns only a target that passes PuedePerseguir.
                                var malo = Presas.EnemigoCercano(Personaje, 30f, true);
                                if (malo != null && PuedePerseguir(malo))
                                {
                                    Campos.ObjetivoIA(_ai) = malo;
                                    _ai.Alert();
                                }
                            }
                        }
                    }
                }
                return _amenazaCercana;
            }
        }

        // ¿Puede ir a por este objetivo? Solo si no se le va de su radio ni del líder.
        internal bool PuedePerseguir(Character objetivo)
        {
            // Any active no-pursuit block or retreat forbids chasing, whatever the mode. Free
            // companions (neither anchored nor following) may chase anything that passes this
            // first check.
            if (objetivo == null || objetivo.IsDead() || Time.time < _sinPersecucionHasta || Replegado) return false;
            if (Anclado)
            {
                // Regresando al puesto no salta hacia nada.
                if (_regresandoAlPuesto) return false;
                // El ancla lleva centro en el ZDO; sin él, el punto del puesto.
                var centro = Zdo()?.GetVec3(ZdoAncla, transform.position) ?? transform.position;
                // Anchored radius: RadioAncla when positive, else the leash, so a target counts as
                // inside only within that distance of the ZDO anchor.
                float radio = RadioAncla > 0f ? RadioAncla : Correa;
                return PersecucionNpcRules.ObjetivoDentro(
                    Vector3.Distance(objetivo.transform.position, centro), radio);
            }
            if (Siguiendo)
            {
                Player l = Lider;
                // Pursuit is measured from the live leader; if the leader is missing, from the
                // waiting point, or from the companion itself when it is not waiting.
                Vector3 cen = l != null && !l.IsDead() ? l.transform.position
                    : (_esperandoLider ? _puntoEspera : transform.position);
                float dPropio = Vector3.Distance(transform.position, cen);
                // Beyond 48 units from that centre the companion never chases, even an attacker
                // that just hit it.
                if (dPropio > 48f) return false;
                // Un agresor reciente puede salir fuera de radio. Estar pegándole ya es tirar del hilo.
                if (EsAgresorReciente(objetivo) || (Personaje.InAttack() && _ai != null
                        && _ai.GetTargetCreature() == objetivo)) return true;
                float dObjetivo = Vector3.Distance(transform.position, objetivo.transform.position);
                // A target within 12 units is always allowed, whatever the leader distance.
                if (dObjetivo <= DemasiadoLejos) return true;
                // With the default leash of 30, radio = max(45, 40) = 45. The companion must be
                // within 45 of the centre, and the target within 51 of it or within 28 of the
                // companion.
                float radio = Mathf.Max(Correa + 15f, 40f);
                float dLider = Vector3.Distance(objetivo.transform.position, cen);
                return dPropio <= radio && (dLider <= radio + 6f || dObjetivo <= 28f);
            }
            return true;  // libre
        }

        /// <summary>
        /// Runs every frame on the owner; reading PeligroCombate here also refreshes the AI target.
        /// OcioRules.Interrumpir decides from danger, the interruption flag and the resting state
        /// whether to stand up for combat.
        /// </summary>
        internal void InterrumpirSiHayPeligro()
        {
            if (!Propio()) return;
            bool peligro = PeligroCombate;
            if (OcioRules.Interrumpir(peligro, _reposoInterrumpido,
                    _sentado || (_ocio != null && _ocio.Activo) || (_mueble != null && _mueble.DescansandoEnTierra))) PrepararCombate();

            // En cuanto se despeja el peligro, cerramos la interrupción y se avisa a la memoria emocional.
            if (!peligro && _reposoInterrumpido)
            {
                _reposoInterrumpido = false;
                GetComponent<MemoriaEmocionalNpc>()?.NotificarFinCombate();
            }
        }

        // Se incorpora si estaba en reposo, quitando la pose.
        internal void PrepararCombate()
        {
            // Raises the companion from any kind of rest and drops its follow target so the AI is
            // free to fight.
            if (!Propio() || Personaje == null || Personaje.IsDead()) return;
            // Once interrupted and no longer resting in any form, repeated calls return here, so
            // each fight triggers the stand-up only once.
            if (_reposoInterrumpido && !_sentado
                && !(_ocio != null && _ocio.Activo)
                && !(_mueble != null && _mueble.DescansandoEnTierra)) return;   // aviso ya dado
            _reposoInterrumpido = true;
            _ocio?.InterrumpirParaCombate();
            _mueble?.InterrumpirParaCombate();   // se baja del mueble
            // Restores the speeds saved in RevisarSentado; without this the companion would stay
            // at speed 0 after being pulled off the seat.
            if (_sentado)
            {
                _sentado = false;
                Personaje.m_speed = _velSentado;
                Personaje.m_runSpeed = _correrSentado;
            }
            if (_ocio == null)
                Levantar(Personaje.GetComponent<ZSyncAnimation>());
            if (_ai != null && _ai.GetFollowTarget() != null) _ai.SetFollowTarget(null);
        }

        // Claves del ZDO para quien las necesite fuera.
        internal static int HLider => ZdoLider;
        internal static int HSigue => ZdoSigue;
        internal static int HDescanso => ZdoDescanso;
        internal static int HDespierta => ZdoDespierta;

        public Character Personaje { get; private set; }
        /// <summary>
        /// 0 means no valid ZDO or no id assigned yet; RevisarGrupoLocal skips registry work on 0.
        /// </summary>
        public long Id => Zdo()?.GetLong(ZdoId) ?? 0L;

        public long LiderId => Zdo()?.GetLong(ZdoLider) ?? 0L;
        public bool Siguiendo => Zdo()?.GetBool(ZdoSigue) ?? false;
        public bool Anclado => Zdo()?.GetBool(ZdoAnclado) ?? false;
        /// <summary>
        /// Without a stored anchor, or without a ZDO, the current position is the anchor.
        /// </summary>
        public Vector3 Ancla => Zdo()?.GetVec3(ZdoAncla, transform.position) ?? transform.position;
        // Pelea desarmada. Local a este cliente.
        public bool LuchaDesarmado { get; set; } = false;

        internal bool EsPropio => Propio();

        // Referencia del líder para decidir si recalcular el hueco, y cuándo toca pasear.
        private Vector3 _refLider;
        private bool _hayRef;
        private float _paseoEn;
        /// <summary>
        /// Leash: the follow radius when following, and the anchor radius when RadioAncla is not
        /// positive.
        /// </summary>
        public float Correa = 30f;

        private const float DemasiadoLejos = 12f;
        /// <summary>
        /// Spacing passed to GrupoRules.Hueco to place formation slots around the leader.
        /// </summary>
        public float Separacion = 2.5f;

        // Atasco: segundos sin acercarse y distancia mínima al líder.
        private const int SegundosAtascado = 8;
        /// <summary>
        /// Used by both ProgresoPorSegundo (leader-idle test) and Seguimiento (the stuck teleport
        /// needs more than 10 units).
        /// </summary>
        private const float DistAtascado = 10f;  // y estar más lejos que esto
        private const float PausaLlamada = 25f;  // pausa entre llamadas junto al líder

        // El hueco de formación lo decide el registro compartido.
        private int _hueco = -1;

        // Factor de fuerza leído del ZDO (entre 1 y 8).
        public float Fuerza { get; private set; } = 1f;

        // Si puede saltar para soltarse cuando se atasca.
        public bool PuedeSaltar = true;

        // Multiplicadores: rango de la habilidad × multiplicador del rol. Se combinan con Fuerza
        // y son locales a este cliente.
        public float MultRango = 1f;
        public float MultVidaRol = 1f;
        public float MultDanoRol = 1f;

        // Último golpe recibido de un enemigo.
        private float _ultimoDanioRecibidoEn;

        // Hasta cuándo se le considera comprometido en combate.
        private float _combateComprometidoHasta;
        private Character _ultimoAgresor;

        private const float RadioBordeLava = 2.5f;

        // Lo que tarda en enfundar tras el combate, para no enfundar y desenfundar a cada golpe.
        private const float EsperaEnfundar = 6f;

        /// <summary>
        /// Caches the sibling components and adds the helper behaviours before RegistrarRpc and
        /// Companeros.Alta, so the registry sees a fully set-up companion.
        /// </summary>
        private void Awake()
        {
            Personaje = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();

            // Hambre: los solemnes no comen.
            if (PersonalidadNpc.De(Personaje) != ArquetipoConducta.Solemne
                && GetComponent<HambreNpc>() == null)
                gameObject.AddComponent<HambreNpc>();
            // El mueble antes que el ocio: el ocio pregunta si hay ya banco libre.
            _mueble = GetComponent<MuebleNpc>() ?? gameObject.AddComponent<MuebleNpc>();
            _ocio = GetComponent<OcioNpc>() ?? gameObject.AddComponent<OcioNpc>();
            if (GetComponent<PocionNpc>() == null)
                gameObject.AddComponent<PocionNpc>();
            if (GetComponent<ArbitroIntencionNpc>() == null)
                gameObject.AddComponent<ArbitroIntencionNpc>();

            if (_ai != null)
            {
                _ai.m_avoidLava = true;             // no caminar a la lava
                _ai.m_skipLavaTargets = true;       // ni atacar al que esté en ella
                _ai.m_avoidLavaFlee = true;         // ni huir hacia ella
            }

            // Subscribed here and removed in OnDestroy; AlMorir reports the loss to the leader's
            // group.
            if (Personaje != null) Personaje.m_onDeath += AlMorir;

            RegistrarRpc();
            Companeros.Alta(this);
        }

        /// <summary>
        /// RegistrarRpc is idempotent through _rpcRegistrado, so the second call only does work if
        /// Awake found the view invalid.
        /// </summary>
        private void Start() => RegistrarRpc();  // por si el NView no era válido en Awake

        /// <summary>
        /// Destroys the marker GameObject created in Seguimiento, which is not parented to the
        /// companion.
        /// </summary>
        private void OnDestroy()
        {
            if (Personaje != null) Personaje.m_onDeath -= AlMorir;
            if (_punto != null) Destroy(_punto);
            Companeros.Baja(this);
        }

        /// <summary>
        /// Handlers register only once and only on a valid view; until then, RPCs sent to this
        /// companion have no handler here.
        /// </summary>
        private void RegistrarRpc()
        {
            if (_rpcRegistrado || _nview == null || !_nview.IsValid()) return;
            _nview.Register<float>(RpcFuerza, RPC_Fuerza);
            _nview.Register(RpcEsperar, RPC_Esperar);
            _nview.Register("MT_NpcDescanso", RPC_Descansar);
            _rpcRegistrado = true;
        }

        /// <summary>
        /// All ZDO reads and writes go through here; a null result makes the callers fall back to
        /// defaults or return.
        /// </summary>
        private ZDO Zdo()
        {
            if (_nview == null || !_nview.IsValid()) return null;
            return _nview.GetZDO();
        }

        private bool Propio() => _nview != null && _nview.IsValid() && _nview.IsOwner();

        // El Id se asigna por si acaso no lo dio quien lo fichó.
        private void AsegurarId(ZDO zdo)
        {
            // Keeps an existing non-zero id. Otherwise it mixes a random value shifted left by 31
            // bits with the UTC tick count, and forces a zero result to 1 because 0 means "no id".
            if (zdo.GetLong(ZdoId, 0L) != 0L) return;
            long v = ((long)UnityEngine.Random.Range(1, int.MaxValue) << 31) ^ DateTime.UtcNow.Ticks;
            zdo.Set(ZdoId, v == 0L ? 1L : v);
        }

        /// <summary>
        /// Order matters: the wake check can block everything; group and collision checks run on
        /// every client; health, danger, sitting, weapon and movement only on the owner; and
        /// movement is skipped while sitting.
        /// </summary>
        private void Update()
        {
            if (Personaje == null || Personaje.IsDead()) return;
            float t = Time.time;

            // Hasta que se coloque al despertar no hace nada más.
            if (_comprobarDespierta && Propio())
            {
                // ColocarAlDespertar clears _comprobarDespierta when it finishes; until then the
                // rest of Update is skipped.
                ColocarAlDespertar(t);
                if (_comprobarDespierta) return;   // aún esperando
            }

            // Se revisa si este acompañante sigue entre los del grupo local.
            if (t >= _revisarGrupoEn)
            {
                // The group check runs on every client, since it acts for the local player whether
                // or not that client owns the companion.
                _revisarGrupoEn = t + 2f;
                RevisarGrupoLocal();
            }

            bool propio = Propio();
            if (propio) InterrumpirSiHayPeligro();

            if (t >= _cadaSegundo)
            {
                _cadaSegundo = t + 1f;
                var zCada = Zdo();
                // Strength is re-read from the ZDO each second and clamped to 1..8; with no ZDO it
                // falls back to 1.
                Fuerza = zCada != null ? Mathf.Clamp(zCada.GetFloat(ZdoFuerza, 1f), 1f, 8f) : 1f;
                if (propio)
                {
                    AplicarVida();
                    ProgresoPorSegundo();   // detección de atasco
                }
            }

            // Colisión entre aliados: se ignoran mutuamente para no quedarse enganchados.
            if (t >= _revisarChoquesEn)
            {
                _revisarChoquesEn = t + 2f;
                IgnorarChoquesAliados();
            }

            if (propio && t >= _revisarPeligroEn)
            {
                _revisarPeligroEn = t + 0.2f;
                EvitarPeligro();
            }
            if (propio && t >= _revisarSentadoEn)
            {
                _revisarSentadoEn = t + 0.5f;
                RevisarSentado();
            }
            if (propio && t >= _revisarArmaEn)
            {
                _revisarArmaEn = t + 0.5f;
                RevisarArma(t);
            }
            // Movement runs every frame, unthrottled, unlike the checks above.
            if (propio && !_sentado) Seguimiento(t);
        }

        /// <summary>
        /// Every 2 s, turns off physics contact between this capsule and the local player and every
        /// other character in the Players faction; new allies are picked up on the next pass.
        /// </summary>
        private void IgnorarChoquesAliados()
        {
            if (Personaje == null) return;
            CapsuleCollider propio = Campos.Colision(Personaje);
            if (propio == null) return;

            Player local = Player.m_localPlayer;
            if (local != null)
            {
                CapsuleCollider delJugador = Campos.Colision(local);
                if (delJugador != null) Physics.IgnoreCollision(propio, delJugador, true);
            }

            foreach (Character otro in Character.GetAllCharacters())
            {
                if (otro == null || otro == Personaje || otro.m_faction != Character.Faction.Players) continue;
                CapsuleCollider col = Campos.Colision(otro);
                if (col != null) Physics.IgnoreCollision(propio, col, true);
            }
        }

        // --- Órdenes del jugador -------------------------------------------

        // Solo manda quien es su líder, o cualquiera si no tiene.
        public bool PuedeMandar(Player jugador)
        {
            // An unled companion (leader id 0) accepts orders from anyone; otherwise only the
            // player whose id matches.
            if (jugador == null) return false;
            long lider = LiderId;
            return lider == 0L || lider == jugador.GetPlayerID();
        }

        public string MotivoAjeno() =>
            Tr.Get("core_companion_not_yours", Personaje != null ? Personaje.GetHoverName() : "");

        /// <summary>
        /// On success the companion owns its ZDO, has an id and a registry slot, and follows the
        /// player unanchored. On failure motivo holds the refusal text: not yours, or party full.
        /// </summary>
        public bool Seguir(Player jugador, out string motivo)
        {
            motivo = null;
            var zdo = Zdo();
            if (jugador == null || zdo == null) return false;
            if (!PuedeMandar(jugador))
            {
                motivo = MotivoAjeno();
                return false;
            }
            // Ownership is claimed before writing, since ZDO changes are expected from the owner.
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            AsegurarId(zdo);

            long miId = zdo.GetLong(ZdoId, 0L);
            // Companeros.Entrar refuses when the group is full; the message passes 4 as the group
            // size.
            if (!Companeros.Entrar(jugador, miId))   // grupo lleno
            {
                motivo = Tr.Get("core_party_full", 4);
                return false;
            }
            zdo.Set(ZdoLider, jugador.GetPlayerID());
            zdo.Set(ZdoSigue, true);
            zdo.Set(ZdoAnclado, false);
            _registroEn = 0f;     // que el registro compartido se entere en seguida
            _lider = jugador;
            // The slot index comes from the shared registry, so companions of one leader take
            // different places in the formation.
            _hueco = Companeros.IndiceHueco(jugador, miId);
            _segundosAtascado = 0;
            _esperandoLider = false;
            _regresandoAlPuesto = false;   // una orden nueva empieza el ciclo desde cero
            return true;
        }

        // El jugador le manda quedarse en el sitio donde está.
        public bool Esperar(Player jugador)
        {
            // Stops following and anchors at the current position. A null player (the RPC path)
            // skips the permission check and the registry removal, and keeps the stored leader.
            var zdo = Zdo();
            if (zdo == null) return false;
            if (jugador != null && !PuedeMandar(jugador)) return false;

            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            AsegurarId(zdo);
            if (jugador != null)
            {
                Companeros.Salir(jugador, zdo.GetLong(ZdoId, 0L));
                zdo.Set(ZdoLider, jugador.GetPlayerID());   // se queda con su líder
            }
            zdo.Set(ZdoSigue, false);
            Anclar(transform.position);
            return true;
        }

        /// <summary>
        /// Writes a new anchor point and the anchored flag; the follow flag is left unchanged, so
        /// callers clear it first when needed.
        /// </summary>
        public void Anclar(Vector3 punto)
        {
            var zdo = Zdo();
            if (zdo == null) return;

            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            _regresandoAlPuesto = false;   // el nuevo ancla ya es otro ciclo
            zdo.Set(ZdoAncla, punto);
            zdo.Set(ZdoAnclado, true);
        }

        /// <summary>
        /// Releases the companion fully: no leader, no follow, no anchor, strength back to 1. The
        /// registry entry is removed only on the client of the former leader.
        /// </summary>
        public void Despedir()
        {
            var zdo = Zdo();
            if (zdo == null) return;
            long antiguoLider = zdo.GetLong(ZdoLider, 0L);
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == antiguoLider)
                Companeros.Salir(Player.m_localPlayer, zdo.GetLong(ZdoId, 0L));
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            zdo.Set(ZdoLider, 0L);
            zdo.Set(ZdoSigue, false);
            zdo.Set(ZdoAnclado, false);
            // Strength returns to 1 so FactorVida and FactorDano stop scaling once there is no
            // leader.
            zdo.Set(ZdoFuerza, 1f);
            _lider = null;   // no arrastrar la referencia a donde ya no manda
            Soltar();
        }

        // Le asigna líder si no lo tiene.
        public void Migrar(long jugadorId, bool siguiendo)
        {
            // Adopts a leader only on the owner and only when none is stored, so an existing
            // leader is never overwritten.
            var zdo = Zdo();
            if (zdo == null || jugadorId == 0L) return;
            if (!Propio() || zdo.GetLong(ZdoLider, 0L) != 0L) return;
            AsegurarId(zdo);
            zdo.Set(ZdoLider, jugadorId);
            zdo.Set(ZdoSigue, siguiendo);
        }

        // --- Líder ---------------------------------------------------------

        // Cacheado: se consulta mucho.
        private float _buscarLiderEn;

        /// <summary>
        /// Returns the cached player while its id still matches. Otherwise it rescans the player
        /// list at most every 0.5 s and returns null in between, so callers must tolerate a brief
        /// null after the leader changes.
        /// </summary>
        public Player Lider
        {
            get
            {
                long id = LiderId;
                if (id == 0L) { _lider = null; return null; }
                if (_lider != null && _lider.GetPlayerID() == id) return _lider;
                _lider = null;
                if (Time.time < _buscarLiderEn) return null;
                _buscarLiderEn = Time.time + 0.5f;
                List<Player> all = Player.GetAllPlayers();
                for (int i = 0; i < all.Count; i++)
                {
                    if (all[i] != null && all[i].GetPlayerID() == id) { _lider = all[i]; break; }
                }
                return _lider;
            }
        }

        /// <summary>
        /// Reports the death to the leader's group only when both ids are set.
        /// </summary>
        private void AlMorir()
        {
            long lider = LiderId;
            long id = Id;
            if (lider != 0L && id != 0L) Companeros.AvisarBaja(lider, id);
        }

        // --- RPC -----------------------------------------------------------

        private void RPC_Fuerza(long remitente, float f)
        {
            // Rejects NaN and companions without a leader, and clamps to 1..8 so a remote value
            // cannot push strength outside the range Update uses.
            var zdo = Zdo();
            if (zdo == null || !Propio() || zdo.GetLong(ZdoLider, 0L) == 0L || float.IsNaN(f)) return;
            zdo.Set(ZdoFuerza, Mathf.Clamp(f, 1f, 8f));
        }

        private void RPC_Esperar(long remitente)
        {
            // Sent by a non-owner leader when the group is full; only a following owner obeys.
            if (Propio() && Siguiendo) Esperar(null);
        }

        private void RPC_Descansar(long remitente)
        {
            if (Propio() && Siguiendo) IrADescanso();
        }

        // Lo manda al limbo de descanso.
        internal void IrADescanso()
        {
            // Parks the companion at the Descanso.Limbo position and sets the rest flag.
            // Transform, rigidbody and ZDO are all moved, so physics and network sync agree on the
            // new place.
            var zdo = Zdo();
            if (zdo == null) return;
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            zdo.Set(ZdoDescanso, true);
            Soltar();
            transform.position = Descanso.Limbo;
            Rigidbody cuerpo = Campos.Cuerpo(Personaje);
            if (cuerpo != null)
            {
                cuerpo.position = Descanso.Limbo;
                cuerpo.velocity = Vector3.zero;
            }
            zdo.SetPosition(Descanso.Limbo);
        }

        // Al despertar lo coloca junto al líder; mientras no haya líder estable lo mantiene quieto un rato.
        private void ColocarAlDespertar(float t)
        {
            // Runs while the wake flag is set. The first call opens a 20 s window and records the
            // current spot. With a stable leader it teleports beside it and finishes; otherwise it
            // pins the companion in place until the window ends, then gives up and clears the
            // flag.
            var zdo = Zdo();
            if (zdo == null || !zdo.GetBool(ZdoDespierta, false))
            {
                _comprobarDespierta = false;
                return;
            }
            if (_despiertaHasta < 0f)
            {
                _despiertaHasta = t + 20f;
                _puntoDespierta = transform.position;
            }
            Player lider = Lider;
            if (lider != null && LiderEstable(lider))
            {
                TraerJunto(lider);
            }
            else if (t < _despiertaHasta)
            {
                // Transform and rigidbody are both reset each frame, with zero velocity, so the
                // companion cannot drift or fall while waiting.
                transform.position = _puntoDespierta;
                Rigidbody cuerpo = Campos.Cuerpo(Personaje);
                if (cuerpo != null)
                {
                    cuerpo.position = _puntoDespierta;
                    cuerpo.velocity = Vector3.zero;
                }
                return;
            }
            // Reached after TraerJunto or once the 20 s expire; clearing the ZDO flag stops the
            // check on every later owner.
            zdo.Set(ZdoDespierta, false);
            _comprobarDespierta = false;
        }

        // --- Vida ----------------------------------------------------------

        private float _cadaSegundo;
        // El factor de vida que ya hay aplicado.
        private float _fuerzaAplicada = 1f;
        /// <summary>
        /// Starts true, so the first owner Update always checks the wake flag once.
        /// </summary>
        private bool _comprobarDespierta = true;

        // Hasta cuándo se le mantiene en su sitio al despertar.
        private float _despiertaHasta = -1f;
        private Vector3 _puntoDespierta;

        // Factor de salud y daño: fuerza × rango de habilidad × rol. Local a este cliente.
        internal float FactorVida => (LiderId != 0L ? Fuerza : 1f) * MultRango * MultVidaRol;
        /// <summary>
        /// Scaling only applies with a leader. Example: Fuerza 2, MultRango 1.2 and a health role
        /// multiplier of 1.5 give a health factor of 3.6.
        /// </summary>
        internal float FactorDano => (LiderId != 0L ? Fuerza : 1f) * MultRango * MultDanoRol;

        internal UnityEngine.GameObject PuntoSeguimiento => _punto;

        internal Character UltimoAgresor => _ultimoAgresor;

        /// <summary>
        /// True for the last attacker or current target, but only within 6 s of the last hit or
        /// while still attacking; PuedePerseguir lets such a target go beyond the normal radius.
        /// </summary>
        internal bool EsAgresorReciente(Character c)
        {
            if (c == null || c.IsDead()) return false;
            bool agresor = _ultimoAgresor == c || (_ai != null && _ai.GetTargetCreature() == c);
            return agresor && (Time.time - _ultimoDanioRecibidoEn < EsperaEnfundar || (Personaje != null && Personaje.InAttack()));
        }

        // Se llama cada vez que recibe daño.
        internal void NotificarDanioRecibido(Character atacante)
        {
            // Damage from itself, from the dead or from non-enemies is ignored. A real hit commits
            // it to combat for 6 s, lifts any pursuit block and forces the attacker as target.
            if (atacante == null || atacante.IsDead() || atacante == Personaje) return;
            if (Personaje != null && !BaseAI.IsEnemy(Personaje, atacante)) return;   // daño de amigo, no agresión
            _ultimoDanioRecibidoEn = Time.time;
            _combateComprometidoHasta = Time.time + EsperaEnfundar;
            _ultimoAgresor = atacante;
            _regresandoAlPuesto = false;      // vuelve a combatir
            _sinPersecucionHasta = 0f;
            if (_ai != null)
            {
                Campos.ObjetivoIA(_ai) = atacante;
                _ai.Alert();
                _ai.SetFollowTarget(null);
            }
            PrepararCombate();
        }

        private void AplicarVida()
        {
            float factor = FactorVida;
            // Health is rescaled only when FuerzaRules.CambioNotable sees a meaningful change from
            // the factor already applied, so small drifts do not reset health each second.
            if (!FuerzaRules.CambioNotable(_fuerzaAplicada, factor)) return;
            float porcentaje = Personaje.GetHealthPercentage();
            if (!CompaneroVidaPatch.Recalcular(Personaje))
            {
                // Fallback when CompaneroVidaPatch.Recalcular returns false. Example: m_health
                // 200, level 2 and factor 1.5 give a maximum of 600; if the base is not positive
                // nothing changes.
                float vidaBase = Personaje.m_health * Mathf.Max(1, Personaje.GetLevel());
                if (vidaBase <= 0f) return;
                Personaje.SetMaxHealth(vidaBase * factor);
            }
            _fuerzaAplicada = factor;
            // Keeps the same health fraction: at 50% of an old maximum of 400 and a new one of
            // 600, health becomes 300.
            Personaje.SetHealth(Personaje.GetMaxHealth() * porcentaje);
        }

        /// <summary>
        /// Lets outside code record a factor it has already applied, so AplicarVida does not apply
        /// it again.
        /// </summary>
        internal void VidaAplicada(float f) => _fuerzaAplicada = f;

        // --- Grupo ---------------------------------------------------------

        private void RevisarGrupoLocal()
        {
            // Runs on each client for that client's local player. If it leads and the companion
            // follows, it joins or keeps the registry slot; a full group makes it wait. Any other
            // case removes it from the local registry.
            Player local = Player.m_localPlayer;
            if (local == null) return;
            long id = Id;
            if (id == 0L) return;

            bool esLider = LiderId == local.GetPlayerID();
            if (esLider && Siguiendo)
            {
                // When the group is full, the owner anchors directly, while a non-owner asks the
                // owner through RpcEsperar.
                if (Companeros.Entrar(local, id))
                {
                    _hueco = Companeros.IndiceHueco(local, id);
                    if (Time.time >= _registroEn)
                    {
                        _registroEn = Time.time + 10f;
                        Descanso.Registrar(Zdo().m_uid);
                    }
                }
                else
                {
                    // Grupo lleno: se queda esperando.
                    if (Propio()) Esperar(local);
                    else _nview.InvokeRPC(RpcEsperar);
                    local.Message(MessageHud.MessageType.Center, Tr.Get("core_party_full", 4), 0, null, false);
                }
            }
            else
            {
                Companeros.Salir(local, id);
            }

            if (esLider && Time.time >= _fuerzaCalculadaEn)
            {
                _fuerzaCalculadaEn = Time.time + 5f;
                // Every 5 s the leader's client recomputes strength from world tier, TierBase and
                // its own mastery, and pushes it only on a notable change, directly or by RPC.
                float fuerza = FuerzaRules.Factor(Companeros.TierMundo(), TierBase, Companeros.Maestria(local));
                var zdo = Zdo();
                if (zdo != null && FuerzaRules.CambioNotable(zdo.GetFloat(ZdoFuerza, 1f), fuerza))
                {
                    if (Propio()) zdo.Set(ZdoFuerza, fuerza);
                    else _nview.InvokeRPC(RpcFuerza, fuerza);
                }
            }
        }

        // --- Peligros ------------------------------------------------------

        private void EvitarPeligro()
        {
            // Every 0.2 s on the owner. It records a safe position, snaps back to it when lava is
            // within 1.2 units, and then drops targets that are to be ignored or can only be
            // reached across lava.
            if (_ai == null) return;
            Vector3 pos = transform.position;
            if (!CercaDeLava(pos, 1.2f))
            {
                if (Personaje.IsOnGround())
                {
                    _ultimoSeguro = pos;
                    _haySeguro = true;
                }
            }
            else if (_haySeguro && Vector3.Distance(pos, _ultimoSeguro) < 25f)
            {
                // Junto a la lava: vuelve al último punto seguro.
                Campos.ObjetivoIA(_ai) = null;
                // After a snap-back, pursuit is blocked for 2 s so the AI does not head straight
                // back toward the lava.
                _sinPersecucionHasta = Time.time + 2f;
                Rigidbody rb = GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.position = _ultimoSeguro;
                    rb.velocity = Vector3.zero;
                }
                transform.position = _ultimoSeguro;
                return;
            }

            Character objetivo = _ai.GetTargetCreature();
            if (objetivo != null && Presas.Ignorar(Personaje, objetivo))
            {
                Campos.ObjetivoIA(_ai) = null;
                objetivo = null;
            }
            // Unreachable targets are dropped and pursuit is paused 1.5 s, so the nearest-enemy
            // search does not pick the same target again at once.
            if (objetivo != null && !ObjetivoAlcanzableSinLava(pos, objetivo.transform.position))
            {
                Campos.ObjetivoIA(_ai) = null;
                _sinPersecucionHasta = Time.time + 1.5f;
            }
        }

        /// <summary>
        /// Tests the point and eight points on a circle at 45° steps around it. With radius 1.2,
        /// lava within that ring at any of those nine samples counts as near.
        /// </summary>
        public static bool CercaDeLava(Vector3 punto, float radio)
        {
            if (!SinLava(punto)) return true;
            for (int i = 0; i < 8; i++)
            {
                float angulo = i * Mathf.PI / 4f;
                if (!SinLava(punto + new Vector3(Mathf.Cos(angulo), 0f, Mathf.Sin(angulo)) * radio)) return true;
            }
            return false;
        }

        public static bool ObjetivoAlcanzableSinLava(Vector3 desde, Vector3 objetivo)
        {
            if (CercaDeLava(objetivo, RadioBordeLava)) return false;
            float dist = Vector3.Distance(desde, objetivo);
            // Samples roughly every 1.5 units, capped at 40 steps. For 9 units, pasos = 6 and the
            // interior points 1/6..5/6 are checked. A zero distance skips the loop, leaving only
            // the target-area check.
            int pasos = Mathf.Min(40, Mathf.CeilToInt(dist / 1.5f));
            for (int i = 1; i < pasos; i++)
            {
                if (!SinLava(Vector3.Lerp(desde, objetivo, (float)i / pasos))) return false;
            }
            return true;
        }

        // --- Armas ---------------------------------------------------------

        private static void Desenfundar(Humanoid h)
        {
            // Builds one boolean per parameter of the reflected method, true only at index 1.
            // Errors are passed to AvisoUnaVez.Log, and the weapon check below still runs.
            ParameterInfo[] pars = MostrarManos?.GetParameters();
            if (pars != null)
            {
                var args = new object[pars.Length];
                for (int i = 0; i < pars.Length; i++) args[i] = i == 1;
                try
                {
                    MostrarManos.Invoke(h, args);
                }
                catch (Exception e)
                {
                    AvisoUnaVez.Log("CompaneroNpc.Desenfundar", e);
                }
            }
            // If hands are still empty or only hold the unarmed weapon, EquipBestWeapon picks a
            // weapon against the current AI target, or against none.
            ItemDrop.ItemData arma = h.GetCurrentWeapon();
            if (arma == null || arma == h.m_unarmedWeapon?.m_itemData)
            {
                MonsterAI ai = h.GetComponent<MonsterAI>();
                Character objetivo = ai != null ? ai.GetTargetCreature() : null;
                h.EquipBestWeapon(objetivo, null, null, null);
            }
        }

        /// <summary>
        /// Hides hand items only when a real weapon is held, so an unarmed companion is left
        /// untouched.
        /// </summary>
        private static void Enfundar(Humanoid h)
        {
            ItemDrop.ItemData arma = h.GetCurrentWeapon();
            if (arma != null && arma != h.m_unarmedWeapon?.m_itemData)
                h.HideHandItems(false, true);
        }

        /// <summary>
        /// Runs every 0.5 s on the owner. Unarmed mode or swimming keep hands empty; combat draws a
        /// weapon and switches by distance; guard roles stay armed; otherwise it sheathes 6 s after
        /// the last combat.
        /// </summary>
        private void RevisarArma(float t)
        {
            var h = Personaje as Humanoid;
            if (h == null || h.IsDead()) return;

            // Desarmado o nadando: manos vacías.
            if (LuchaDesarmado || h.IsSwimming())
            {
                Enfundar(h);
                return;
            }

            Character objetivo = _ai != null ? _ai.GetTargetCreature() : null;
            if (objetivo != null || h.InAttack())
            {
                _ultimoCombate = t;
                ItemDrop.ItemData arma = h.GetCurrentWeapon();
                if (arma == null || arma == h.m_unarmedWeapon?.m_itemData)
                {
                    Desenfundar(h);
                    arma = h.GetCurrentWeapon();
                }
                if (objetivo != null)
                {
                    float dist = Vector3.Distance(transform.position, objetivo.transform.position);
                    // The gap between 4.5 and 6.5 units keeps the current weapon, so a target
                    // hovering near one distance does not cause constant switching.
                    if (dist <= 4.5f)
                    {
                        if (ArmaNpc.EsArmaRango(arma)) ArmaNpc.EmpunarMelee(h);
                    }
                    else if (dist >= 6.5f && ArmaNpc.EsArmaMelee(arma) && TieneArco(h))
                    {
                        ArmaNpc.EmpunarRango(h);
                    }
                }
                return;
            }

            // De guardia va siempre armado.
            if (Anclado || (_ocio != null && _ocio.Vigia) || PersonalidadNpc.De(Personaje) == ArquetipoConducta.Marcial)
            {
                // Anchored companions, lookouts and the Marcial archetype stay armed out of
                // combat, but only draw when holding the unarmed weapon.
                if (h.GetCurrentWeapon() == h.m_unarmedWeapon?.m_itemData) Desenfundar(h);
                return;
            }

            if (t - _ultimoCombate < EsperaEnfundar) return;
            Enfundar(h);
        }

        private static bool TieneArco(Humanoid h)
        {
            Inventory inv = h?.GetInventory();
            if (inv == null) return false;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (ArmaNpc.EsArmaRango(item)) return true;
            }
            return false;
        }

        // --- Reposo --------------------------------------------------------

        public bool Sentado => _sentado || (_mueble != null && _mueble.Usando);

        /// <summary>
        /// Clears every emote pose flag and fires the stop trigger, so any sit, kneel, rest or
        /// relax pose ends.
        /// </summary>
        private static void Levantar(ZSyncAnimation zanim)
        {
            if (zanim == null) return;
            zanim.SetBool("emote_sit", false);
            zanim.SetBool("emote_kneel", false);
            zanim.SetBool("emote_rest", false);
            zanim.SetBool("emote_relax", false);
            zanim.SetTrigger("emote_stop");
        }

        // Se sienta si el líder está sentado o acostado cerca, o si toca comer.
        private void RevisarSentado()
        {
            // Every 0.5 s. A reserved piece of furniture wins: the companion stands up and leaves
            // seating to MuebleNpc. Otherwise it sits when following a living, nearby leader
            // outside danger, on the ground and either told to eat or next to a sitting or
            // sleeping leader.
            Player lider = Lider;
            if (_mueble != null && _mueble.Reservado)
            {
                if (_sentado)
                {
                    _sentado = false;
                    Personaje.m_speed = _velSentado;
                    Personaje.m_runSpeed = _correrSentado;
                    Levantar(Personaje.GetComponent<ZSyncAnimation>());
                }
                return;
            }

            bool puede = Siguiendo && lider != null && !lider.IsDead() && !PeligroCombate && Personaje.IsOnGround();
            bool aComer = HambreNpc.Sitio(this, out Vector3 _);
            Vector3 mirarA;
            bool sentarse = puede && (aComer
                ? HambreNpc.Sentarse(this, out mirarA)
                : (lider.IsSitting() || lider.InBed())
                  && Vector3.Distance(transform.position, lider.transform.position) <= DistanciaSentarse);
            // The facing point is the eating target when one is given, otherwise the leader, or
            // its own position when there is no leader.
            if (!aComer || !HambreNpc.Sentarse(this, out mirarA))
                mirarA = lider != null ? lider.transform.position : transform.position;

            ZSyncAnimation zanim = Personaje.GetComponent<ZSyncAnimation>();
            // Sitting saves the current speeds and zeroes them so the AI cannot walk it away, then
            // turns it to face mirarA if that point is more than 0.1 units away horizontally.
            if (sentarse && !_sentado)
            {
                _sentado = true;
                _velSentado = Personaje.m_speed;
                _correrSentado = Personaje.m_runSpeed;
                Personaje.m_speed = 0f;
                Personaje.m_runSpeed = 0f;
                Personaje.SetMoveDir(Vector3.zero);
                Vector3 dir = mirarA - transform.position;
                dir.y = 0f;
                if (dir.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(dir.normalized);
                zanim?.SetBool("emote_sit", true);
            }
            else if (!sentarse && _sentado)
            {
                _sentado = false;
                Personaje.m_speed = _velSentado;
                Personaje.m_runSpeed = _correrSentado;
                Levantar(zanim);
            }

            // Each check heals 1% of maximum health, so at the 0.5 s cadence a seated companion
            // with 400 maximum regains 8 health per second.
            if (_sentado)
            {
                Personaje.SetMoveDir(Vector3.zero);
                Personaje.Heal(Personaje.GetMaxHealth() * 0.01f, false);
            }
        }

        // Se aparta del animal que se está domando, y lo comenta una vez por animal.
        private Vector3 ApartarseDeDoma(Vector3 destino)
        {
            // Within 18 units of an animal being tamed, the destination is moved by
            // DomaNpc.Apartar, and a single remark is shown per animal.
            Character animal = DomaNpc.AnimalEnDoma(transform.position, 18f);
            if (animal == null) return destino;
            ZNetView nv = animal.GetComponent<ZNetView>();
            ZDOID uid = nv != null && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None;
            if (uid != _domaAnimada)
            {
                _domaAnimada = uid;
                Chat.instance?.SetNpcText(gameObject, Vector3.up * 2.2f, 20f, 4f,
                    Personaje.GetHoverName(), DomaNpc.Animo(), false);
            }
            return DomaNpc.Apartar(destino, animal);
        }

        // --- IA ------------------------------------------------------------

        private void Seguimiento(float t)
        {
            // Chooses a destination and facing point by mode, places the marker there, handles
            // target choice within its radius, switches the AI between fighting and following the
            // marker, and teleports to the leader when too far behind or stuck.
            if (_ai == null) return;

            Vector3 want, mira;
            float radio = Correa;
            Player lider = null;
            if (Siguiendo)
            {
                lider = Lider;
                if (lider == null || lider.IsDead())
                {
                    // Sin líder presente: le espera donde estaba.
                    if (!_esperandoLider)
                    {
                        // The waiting point is fixed on the first frame without a leader and kept
                        // until the leader returns.
                        _esperandoLider = true;
                        _puntoEspera = transform.position;
                    }
                    want = mira = _puntoEspera;
                    lider = null;
                }
                else
                {
                    _esperandoLider = false;
                    // The formation slot is re-evaluated at most every 0.25 s, not every frame.
                    if (t >= _huecoEn)
                    {
                        _huecoEn = t + 0.25f;
                        ElegirSitio(lider, t);
                    }
                    // Mueble, ocio y comida mandan sobre el hueco de formación.
                    if (_mueble != null && _mueble.Destino(out Vector3 posMueble))
                        want = DestinoSeguro(transform.position, posMueble);
                    else if (_ocio != null && _ocio.Destino(out Vector3 posRutina))
                        want = DestinoSeguro(transform.position, posRutina);
                    else if (HambreNpc.Sitio(this, out Vector3 posComer))
                        want = DestinoSeguro(transform.position, posComer);
                    else
                        want = _destinoHueco;
                    mira = lider.transform.position;
                }
            }
            else if (Anclado)
            {
                // Anchored mode faces and returns to the ZDO anchor; only the idle routine can
                // send it elsewhere, still measured against the anchor radius.
                var dAncla = Zdo();
                Vector3 c = dAncla != null ? dAncla.GetVec3(ZdoAncla, transform.position) : transform.position;
                mira = c;
                want = c;
                if (RadioAncla > 0f) radio = RadioAncla;
                // A su sitio, salvo que el ocio le lleve a otro.
                if (_ocio != null && _ocio.Destino(out Vector3 posOcio))
                    want = DestinoSeguro(transform.position, posOcio);
            }
            else
            {
                Soltar();
                return;
            }

            want = ApartarseDeDoma(want);

            // The marker is created lazily and reused; OnDestroy destroys it.
            if (_punto == null) _punto = new GameObject("MT_PuntoCompanero");
            _punto.transform.position = want;

            // Distance to the facing point: the leader, the waiting point or the anchor, depending
            // on mode.
            float dLider = Vector3.Distance(transform.position, mira);

            Character enemigo = _ai.GetTargetCreature();
            // Un combate propio o reciente amplía el radio mientras sigue al líder.
            bool enCombatePropio = Siguiendo
                && (enemigo != null || Personaje.InAttack() || t < _combateComprometidoHasta);
            // Fighting widens the radius. With a leash of 30, 30 + 15 = 45 is used, and never less
            // than 40.
            float radioEfectivo = enCombatePropio ? Mathf.Max(radio + 15f, 40f) : radio;
            _regresandoAlPuesto = PersecucionNpcRules.Regresando(_regresandoAlPuesto, dLider, radioEfectivo);
            // A following companion in its own fight is not forced back while within 42 units,
            // unless it has been told to retreat.
            if (Siguiendo && _regresandoAlPuesto && dLider <= 42f && enCombatePropio && !Replegado)
                _regresandoAlPuesto = false;

            if (enemigo != null && !PuedePerseguir(enemigo))
            {
                Campos.ObjetivoIA(_ai) = null;
                enemigo = null;
            }

            // Busca enemigo cercano si no tiene.
            if (enemigo == null && !_regresandoAlPuesto && t >= _sinPersecucionHasta && !Replegado)
            {
                // In combat the search radius is at least 32; the new target commits it to combat
                // for 4 s.
                float radioBusca = enCombatePropio ? Mathf.Max(radio, 32f) : radio;
                enemigo = Presas.EnemigoCercano(Personaje, radioBusca, true);
                if (enemigo != null && PuedePerseguir(enemigo))
                {
                    Campos.ObjetivoIA(_ai) = enemigo;
                    _ai.Alert();
                    _combateComprometidoHasta = t + 4f;
                }
                else enemigo = null;
            }

            // While fighting, the follow target is cleared so the AI chases freely; otherwise the
            // marker is set only when it is not already the follow target.
            bool peleando = enemigo != null || Personaje.InAttack() || t < _combateComprometidoHasta;
            if (peleando || enemigo != null)
            {
                if (_ai.GetFollowTarget() != null) _ai.SetFollowTarget(null);
            }
            else if (_ai.GetFollowTarget() != _punto)
            {
                _ai.SetFollowTarget(_punto);
            }

            if (lider == null) return;   // vigilancia sin líder: ya está todo dicho
            // No regroup while the leader is teleporting, is very high up, or is more than 500
            // units away vertically.
            if (lider.IsTeleporting() || lider.transform.position.y > 2500f ||
                Mathf.Abs(lider.transform.position.y - transform.position.y) > 500f) return;

            // Cuándo traerlo junto al líder; la llamada tiene enfriamiento propio.
            float dy = lider.transform.position.y - transform.position.y;
            // Regroup cases: more than 45 behind out of combat, more than 90 away at any time, or
            // stuck for several seconds, with a height gap, or in water while the leader is not.
            // The last three respect the 25 s pause.
            bool seHaQuedadoAtras = dLider > 45f && !peleando;
            bool extraviado = dLider > 90f;
            bool enPausa = t < _siguienteLlamada;
            bool atorado = _segundosAtascado >= SegundosAtascado && dLider > DistAtascado && !peleando && !enPausa;
            bool desnivel = Mathf.Abs(dy) > 2.8f && dLider > 6f && _segundosAtascado >= 6 && !peleando && !enPausa;
            bool aguaDistinta = Personaje.IsSwimming() && !lider.IsSwimming() && dLider > 5f
                                && _segundosAtascado >= 5 && !peleando && !enPausa;
            // Teleporting requires a stable leader; the pause is set even when TraerJunto finds no
            // free point.
            if ((seHaQuedadoAtras || extraviado || atorado || desnivel || aguaDistinta) && LiderEstable(lider))
            {
                TraerJunto(lider);
                _siguienteLlamada = t + PausaLlamada;
                ComentarViaje();
            }
        }

        // A veces dice algo al llegar.
        private void ComentarViaje()
        {
            // Picks one of eight localised lines, keys core_viaje_0 to core_viaje_7, since
            // Random.Range excludes its upper bound.
            if (UnityEngine.Random.value > ProbComentario || Personaje == null) return;
            Vector3 top = Vector3.up * 2.2f;
            Chat.instance?.SetNpcText(gameObject, top, 20f, 5f,
                Personaje.GetHoverName(), Tr.Get("core_viaje_" + UnityEngine.Random.Range(0, Comentarios)), false);
        }

        // El hueco es donde se coloca; de vez en cuando pasea cerca del líder.
        private void ElegirSitio(Player lider, float t)
        {
            Vector3 actual = lider.transform.position;
            // The slot is recomputed when there is no reference yet, when the leader moved more
            // than 5 units from it, or when the companion is more than 12 away.
            bool seMovio = !_hayRef || (actual - _refLider).sqrMagnitude > MoverseSi * MoverseSi;
            bool lejos = (transform.position - actual).sqrMagnitude > DemasiadoLejos * DemasiadoLejos;
            if (seMovio || lejos)
            {
                _refLider = actual;
                _hayRef = true;
                _destinoHueco = PuntoHueco(lider);
                // After a recompute, the first stroll waits 6 to 12 s.
                _paseoEn = t + UnityEngine.Random.Range(6f, DemasiadoLejos);
                return;
            }

            if (t >= _paseoEn)
            {
                // A stroll picks a point 2.5 to 5 units from the leader. It is kept only if ground
                // is found within 2 units of the leader's height, above water and off lava;
                // otherwise the old slot remains.
                _paseoEn = t + UnityEngine.Random.Range(8f, 15f);
                Vector2 d = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(RadioBordeLava, 5f);
                Vector3 pasea = actual + new Vector3(d.x, 0f, d.y);
                Mascaras();
                if (Physics.Raycast(pasea + Vector3.up * 3f, Vector3.down, out var hit, 6f, _mascaraSuelo)
                    && Mathf.Abs(hit.point.y - actual.y) < 2f && hit.point.y > NivelAgua() && SinLava(hit.point))
                    _destinoHueco = hit.point;
            }
        }

        // Nada detrás del líder a su ritmo.
        internal void NadarTrasLider()
        {
            // Runs only for a following owner that is swimming with no AI target; once out of
            // water it restores the base swim speed captured on the first call.
            if (!Propio() || Personaje == null || _sentado) return;
            if (_nadoBase < 0f) _nadoBase = Personaje.m_swimSpeed;

            // En combate manda la IA.
            Player l = Siguiendo ? Lider : null;
            if (!Personaje.IsSwimming() || l == null
                || (_ai != null && _ai.GetTargetCreature() != null))
            {
                if (!Personaje.IsSwimming()) Personaje.m_swimSpeed = _nadoBase;
                return;
            }

            Vector3 dir = (_punto != null ? _punto.transform.position : l.transform.position) - transform.position;
            dir.y = 0f;
            float dist = dir.magnitude;
            Vector3 vel = l.GetVelocity(); vel.y = 0f;
            // Matches the leader's swim pace, or its horizontal speed if higher. More than 8 units
            // behind gives 1.3×: a leader pace of 2 becomes 2.6.
            float ritmo = l.IsSwimming() ? Mathf.Max(vel.magnitude, l.m_swimSpeed) : l.m_swimSpeed;
            Personaje.m_swimSpeed = ritmo * (dist > 8f ? 1.3f : 1f);
            // Within 2 units it stops steering, to avoid jitter around the marker.
            Personaje.SetMoveDir(dist > 2f ? dir / dist : Vector3.zero);
        }

        private void Soltar()
        {
            // Drops the return flag and takes the marker away as follow target only if it is the
            // current one, so a follow target set elsewhere is left alone.
            _regresandoAlPuesto = false;
            // Si le habíamos dado un punto a seguir, se lo quitamos.
            if (_ai != null && _punto != null && _ai.GetFollowTarget() == _punto)
                _ai.SetFollowTarget(null);
        }

        // --- Huecos --------------------------------------------------------

        private int Hueco()
        {
            // Without a registry slot, the low two bits of the id give a slot from 0 to 3; id 14
            // gives 2.
            if (_hueco < 0) return (int)(Id & 3L);   // sin registro: según el Id
            return _hueco;
        }

        private Vector3 PuntoHueco(Player lider)
        {
            // Raycasts down from 3 units above the slot offset. A hit within 2.5 units of the
            // leader's height and off lava wins; otherwise the leader's own position, or the
            // companion's if the leader stands on lava.
            Mascaras();
            GrupoRules.Hueco(Hueco(), Separacion, out float aLado, out float aAtras);
            Vector3 p = lider.transform.position;
            if (Physics.Raycast(p + lider.transform.right * aLado + lider.transform.forward * aAtras + Vector3.up * 3f,
                    Vector3.down, out var hit, 6f, _mascaraSuelo)
                && Mathf.Abs(hit.point.y - p.y) < RadioBordeLava && SinLava(hit.point))
                return hit.point;
            if (SinLava(p)) return p;
            return transform.position;   // el líder está sobre lava
        }

        // Distancia al líder del segundo anterior; -1 = sin medir.
        private float _distAnterior = -1f;
        /// <summary>
        /// Stuck counter: consecutive seconds without real progress toward the leader; -1 in
        /// _distAnterior means no previous measurement.
        /// </summary>
        private int _segundosAtascado = 0;

        private void ProgresoPorSegundo()
        {
            // Called once per second by Update. Without a following leader, or with both swimming,
            // the counters reset.
            Player lider = Siguiendo ? Lider : null;
            if (lider == null) { _segundosAtascado = 0; _distAnterior = -1f; return; }
            // Nadando los dos no cuenta como atasco.
            if (Personaje.IsSwimming() && lider.IsSwimming())
            { _segundosAtascado = 0; _distAnterior = -1f; return; }

            float d = Vector3.Distance(transform.position, lider.transform.position);
            float dy = lider.transform.position.y - transform.position.y;

            // En ocio, o cerca de un líder quieto: está descansando, no atascado.
            bool liderQuieto = lider.GetVelocity().sqrMagnitude < 0.25f;
            // Idle activity, or standing within 10 units of a nearly still leader (speed below
            // 0.5) on a similar level and out of water, counts as resting and resets the count.
            if ((_ocio != null && _ocio.Ocupado)
                || (liderQuieto && d < DistAtascado && Mathf.Abs(dy) < 2.2f && !Personaje.IsSwimming()))
            {
                _segundosAtascado = 0;
                _distAnterior = d;
                return;
            }

            bool lejos = d > 4.5f;
            bool desnivel = Mathf.Abs(dy) > 2.2f && d > RadioBordeLava;
            bool aguaDistinta = Personaje.IsSwimming() && !lider.IsSwimming() && d > 4f;
            // A second counts as stuck if the distance did not shrink by more than 0.4. From 12 to
            // 11.7 counts, because 11.7 > 11.6; from 12 to 11.5 resets.
            if ((lejos || desnivel || aguaDistinta) && _distAnterior >= 0f && d > _distAnterior - 0.4f)
                _segundosAtascado++;   // se ha quedado parado o se ha alejado
            else
                _segundosAtascado = 0;
            _distAnterior = d;

            // Si lleva unos segundos sin acercarse, intenta un salto para soltarse.
            if (_segundosAtascado >= 2 && PuedeSaltar && Time.time >= _siguienteSalto
                && Personaje.IsOnGround() && SinLava(transform.position + transform.forward * 2f))
            {
                // After 2 stuck seconds it jumps, on the ground and with no lava 2 units ahead, at
                // most once every 2 s.
                Personaje.Jump(false);
                _siguienteSalto = Time.time + 2f;
            }
        }

        // Prolonga el destino 2,7 u en la dirección de marcha.
        private static Vector3 DestinoSeguro(Vector3 origen, Vector3 objetivo)
        {
            // Pushes the destination 2.7 units past the target horizontally. From (0,0,0) to
            // (4,0,3) it gives (6.16,0,4.62). Within 0.5 units horizontally the target is returned
            // unchanged.
            Vector3 to = objetivo - origen; to.y = 0f;
            if (to.sqrMagnitude <= 0.25f) return objetivo;
            return objetivo + to.normalized * 2.7f;
        }

        // Máscaras resueltas una vez, por layer nombrado.
        private static void Mascaras()
        {
            // All three masks are set together, so one check of the first covers them. The firm
            // mask leaves out vehicles; the free-space mask adds characters.
            if (_mascaraSuelo >= 0) return;
            _mascaraSuelo = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
            _mascaraFirme = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            _mascaraHueco = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle", "character", "character_net");
        }

        /// <summary>
        /// Falls back to 30 when ZoneSystem is not available.
        /// </summary>
        private static float NivelAgua() => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        public static bool SinLava(Vector3 punto)
        {
            // En interiores no hay lava.
            if (Character.InInterior(punto)) return true;
            // Interiors count as lava-free. Outside, a point with no heightmap counts as not
            // lava-free.
            var hm = Heightmap.FindHeightmap(punto);
            return hm != null && !hm.IsLava(punto, 0.01f);
        }

        // --- Reagrupar (solo dueño) ----------------------------------------

        // El líder está en suelo firme, fuera de la lava y del agua.
        private static bool LiderEstable(Player lider)
        {
            // The local leader is checked by its state flags. A remote one by a short downward ray
            // (0.5 up, 1.1 long) onto firm layers, above water level minus 0.2.
            if (!SinLava(lider.transform.position)) return false;
            if (lider == Player.m_localPlayer)
                return lider.IsOnGround() && !lider.IsSwimming() && !lider.IsAttached() && !lider.IsTeleporting();
            Mascaras();
            return Physics.Raycast(lider.transform.position + Vector3.up * 0.5f, Vector3.down, out var hit, 1.1f, _mascaraFirme)
                   && hit.point.y > NivelAgua() - 0.2f;
        }

        // Lo teletransporta a un hueco libre junto al líder.
        private void TraerJunto(Player lider)
        {
            // Teleports only when BuscarPunto finds a spot. Moving transform, rigidbody and ZDO,
            // then resetting the stuck counters, the slot timer and the leader reference, makes
            // the next frames start fresh.
            if (!BuscarPunto(lider, Hueco(), out Vector3 destino)) return;
            Vector3 origen = transform.position;
            transform.position = destino;
            Rigidbody cuerpo = Campos.Cuerpo(Personaje);
            if (cuerpo != null)
            {
                cuerpo.position = destino;
                cuerpo.velocity = Vector3.zero;
            }
            var zdo = Zdo();
            if (zdo != null) zdo.SetPosition(destino);
            _segundosAtascado = 0;
            _distAnterior = -1f;
            _huecoEn = 0f;
            _hayRef = false;
            LlegadaNpc.Acudir(Personaje, origen, destino);
        }

        public void Reagrupar(Player lider)
        {
            // Only for the stored leader while following; ownership is claimed here, since
            // teleporting needs the owner.
            if (lider == null || lider.IsDead() || LiderId != lider.GetPlayerID() || !Siguiendo) return;
            if (!Propio() && _nview != null && _nview.IsValid()) _nview.ClaimOwnership();
            if (!LiderEstable(lider)) return;
            TraerJunto(lider);
        }

        private bool BuscarPunto(Player lider, int hueco, out Vector3 punto)
        {
            // Tries the registry slot and the next three indices in turn. Each needs ground hit
            // from 4 above within 10 down, within 2.5 of the leader's height, a normal y of at
            // least 0.6, at or above water level minus 0.2, and off lava.
            Mascaras();
            Vector3 p = lider.transform.position;
            Vector3 dEsp = lider.transform.right, dDel = lider.transform.forward;

            // Los cuatro huecos, no solo el del registro: si el que toca da a lava o al vacío, prueba otro.
            float nivelAgua = NivelAgua();
            for (int k = 0; k < 4; k++)
            {
                GrupoRules.Hueco(hueco + k, Separacion, out float aLado, out float aAtras);
                if (Physics.Raycast(p + dEsp * aLado + dDel * aAtras + Vector3.up * 4f,
                        Vector3.down, out var hit, 10f, _mascaraSuelo)
                    && Mathf.Abs(hit.point.y - p.y) <= RadioBordeLava
                    && hit.normal.y >= 0.6f
                    && hit.point.y >= nivelAgua - 0.2f
                    && SinLava(hit.point))
                {
                    Vector3 y = hit.point + Vector3.up * 0.1f;
                    // The capsule, radius 0.4, spans 0.7 to 1.8 units above the ground and must be
                    // free of characters and solid layers.
                    if (!Physics.CheckCapsule(y + Vector3.up * 0.6f, y + Vector3.up * 1.7f, 0.4f, _mascaraHueco))
                    {
                        punto = y;
                        return true;
                    }
                }
            }

            // Nada libre: justo detrás del líder.
            punto = p - dDel * 1.2f + Vector3.up * 0.1f;
            // Last try, 1.2 units behind the leader, with a tighter 1.5 height limit and a shorter
            // ray.
            if (Physics.Raycast(punto + Vector3.up * 2f, Vector3.down, out var atras, 4f, _mascaraSuelo)
                && Mathf.Abs(atras.point.y - p.y) < 1.5f
                && atras.normal.y >= 0.6f
                && atras.point.y >= nivelAgua - 0.2f
                && SinLava(atras.point))
            {
                punto = atras.point + Vector3.up * 0.1f;
                if (!Physics.CheckCapsule(punto + Vector3.up * 0.6f, punto + Vector3.up * 1.7f, 0.4f, _mascaraHueco))
                    return true;
            }

            // Sin sitio pisable: se queda donde está.
            punto = transform.position;
            // Returning false makes TraerJunto leave the companion where it is.
            return false;
        }
    }
}
