using PRIRONOR.Core.Npc;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Potencias.Components
{
    /// <summary>
    /// Orsted's brain. Order and leader live in the ZDO so every peer agrees, and only the ZDO
    /// owner fights, heals or moves her.
    /// </summary>
    public class PotenciaBrain : MonoBehaviour, Interactable, Hoverable, global::PRIRONOR.Core.Companions.ICompanionEntity, global::PRIRONOR.Core.Companions.IHealerCompanion, global::PRIRONOR.Core.Companions.ICompanionLocomotion
    {
        /// <summary>
        /// Stored in the ZDO as an int and clamped to 0..2 when read, so renumbering these changes
        /// what saved worlds mean.
        /// </summary>
        public enum AllyOrder
        {
            Hostile = 0,
            Follow = 1,
            Guard = 2,
        }

        /// <summary>
        /// The technique scorers see these as Fase 1..3, the enum value plus one.
        /// </summary>
        public enum CombatPhase
        {
            Phase1_Unarmed = 0,
            Phase2_DragonGate = 1,
            Phase3_GodSword = 2,
        }

        private const string ZdoOrden       = "mt_pot_orden";
        private const string ZdoLider       = "mt_pot_lider";
        private const string ZdoLiderJugador = "mt_pot_lider_player_id";
        /// <summary>
        /// Her rank in the Potencias ranking, used for the insignia, the title, the defeat record
        /// and the recruit check.
        /// </summary>
        private const int    RangoOrsted   = 2;

        /// <summary>
        /// The ZDO order is re-read every 0.5 s on every peer, owner or not.
        /// </summary>
        private const float CadaSincro = 0.5f;

        // Cuenta en consola y en pantalla lo que decide.
        public static bool Depurar;

        // Pausa mínima entre dos técnicas. Los tiempos de recitado varían con la fase y con la urgencia;
        // un recitado lento sin esta pausa dejaba a Orsted lanzar casi sin parar.
        private const float PausaEntreAtaques = 1.4f;
        // Cada cuánto puede esquivar seguido.
        private const float EsperaEsquiva = 3.5f;
        // La Puerta del Dragón es su recurso estrella: no puede estar abriéndola sin parar.
        private const float EsperaPuerta = 14f;

        private readonly List<IAtaquePotencia> _ataques    = new List<IAtaquePotencia>();
        /// <summary>
        /// Time at which each technique is ready again. A technique with no entry is ready.
        /// </summary>
        private readonly Dictionary<IAtaquePotencia, float> _listoEn = new Dictionary<IAtaquePotencia, float>();

        private readonly SituacionCombate _s = new SituacionCombate();
        /// <summary>
        /// Kept out of _ataques: it scores 0 and only fires from Esquivar.
        /// </summary>
        private readonly Contraataque     _contra = new Contraataque();

        private MonsterAI        _ai;
        private CompaneroNpc     _comp;
        private PRIRONOR.Core.Economia.ITienda _tienda;
        private bool             _tiendaBuscada;

        private PRIRONOR.Core.Economia.ITienda Tienda
        {
            get
            {
                // The lookup happens once. A missing shop stays null without being searched for
                // again.
                if (!_tiendaBuscada) { _tienda = GetComponent<PRIRONOR.Core.Economia.ITienda>(); _tiendaBuscada = true; }
                return _tienda;
            }
        }

        public bool PuedeComerciar(Player p) => p != null && CurrentOrder != AllyOrder.Hostile;
        private ZNetView         _nview;
        private Rigidbody        _rb;
        private IAtaquePotencia  _ultimo;

        private float _siguienteAtaque;
        private float _siguienteEsquiva;
        private float _siguientePuerta;
        private bool  _ataqueVisto;
        private float _sincro;
        /// <summary>
        /// −1 means the base speeds have not been captured yet. Quieto restores them after a
        /// recital.
        /// </summary>
        private float _velAndar = -1f, _velCorrer = -1f;
        private Player _liderResuelto;
        private float  _buscarLiderEn;

        // Mientras recita, no se mueve ni cambia de arma: el arma de recitado es su propio NPC.
        private float _recitandoHasta;
        public bool Recitando => Time.time < _recitandoHasta;

        // Su pin en el mapa: lo usa el ranking para saber dónde está la cabeza de su raza.
        private Minimap.PinData _pin;
        private float _siguienteChequeoMinimapa;

        private float _siguienteSalto;

        private static readonly string[] Espadas = { "SwordMistwalker", "SwordSilver", "SwordBlackmetal" };

        public CombatPhase CurrentPhase { get; private set; } = CombatPhase.Phase1_Unarmed;
        public AllyOrder   CurrentOrder { get; private set; }
        public Character   Personaje    { get; private set; }
        public DragonGate  Puerta       { get; private set; }

        public string    CompanionId   => "MT_Orsted";
        public string    CompanionName => global::PRIRONOR.Core.I18n.Tr.Get("potencias_orsted_name");
        public Character CharacterInstance => Personaje;
        public bool      IsAllied => CurrentOrder != AllyOrder.Hostile;
        public Player    Leader   => ObtenerLider();
        public Vector3   Position => transform.position;
        /// <summary>Avisa de que acaba de nacer, para que el recipiente adapte su propio BaseAI.</summary>
        public static event System.Action<PotenciaBrain> AlPreparar;

        void Awake()
        {
            Personaje = GetComponent<Character>();
            _ai       = GetComponent<MonsterAI>();
            _nview    = GetComponent<ZNetView>();
            _rb       = GetComponent<Rigidbody>();
            Puerta    = gameObject.AddComponent<DragonGate>();
            _comp     = GetComponent<CompaneroNpc>() ?? gameObject.AddComponent<CompaneroNpc>();
            // The companion values are set before AlPreparar fires so that listeners see a
            // configured companion.
            _comp.TierBase = 7;

            // Ella es muy letal cuerpo a cuerpo: de lejos no vale la pena. Si se aleja, la deja y vuelve al punto.
            _comp.Correa = 28f;
            _comp.Separacion = 3f;
            // Antes de pedirle carácter, deja listo su BaseAI.
            AlPreparar?.Invoke(this);

            (GetComponent<InsigniaNpc>() ?? gameObject.AddComponent<InsigniaNpc>()).Icono = Iconos.Get("insignia_potencia_" + RangoOrsted);

            FichaNpc.De(gameObject).Cargo = global::PRIRONOR.Core.I18n.Tr.Get("potencias_cargo",
                (int)RangoOrsted, global::PRIRONOR.Potencias.Ranking.RankingPotencias.Titulo(RangoOrsted));

            (GetComponent<PersonalidadNpc>() ?? gameObject.AddComponent<PersonalidadNpc>()).Arquetipo = ArquetipoConducta.Marcial;
            // Removed so hunger logic never runs on her.
            HambreNpc hambre = GetComponent<HambreNpc>(); if (hambre != null) Destroy(hambre);

            // Order here only breaks exact ties. The pick goes by score.
            _ataques.Add(new GolpeTelegrafiado());
            _ataques.Add(new TajoVolador());
            _ataques.Add(new BalaDePiedra());
            _ataques.Add(new HechizoCompartido("bola_fuego", 2f)); // bola de fuego
            _ataques.Add(new HechizoCompartido("lanza_hielo", 2f)); // lanza de hielo
            _ataques.Add(new PasoRapido()); // su movilidad de Fenrir
            _ataques.Add(new EspadaDiosDragon());

            if (_ai != null)
            {
                // Wider senses than default, and she does not target player-built objects.
                _ai.m_viewRange    = 45f;
                _ai.m_hearRange    = 45f;
                _ai.m_alertRange   = 40f;
                _ai.m_attackPlayerObjects = false;
            }

            if (Personaje != null) Personaje.m_onDeath += OnCharacterDeath;

            // Guarda sus velocidades: las recupera al volver de un movimiento de posición.
            if (Personaje != null) { _velAndar = Personaje.m_speed; _velCorrer = Personaje.m_runSpeed; }

            ZDO zdo = Zdo();
            // −1 marks a missing key. Only the owner writes the Hostile default, so a fresh spawn
            // starts as an enemy.
            if (zdo != null && _nview.IsOwner() && zdo.GetInt(ZdoOrden, -1) < 0)
                zdo.Set(ZdoOrden, (int)AllyOrder.Hostile);

            LeerEstado();

            // Orden y líder están en el ZDO: los guards la recuerdan entre mil partidas. Lo que no estaba
            // es el componente que la sigue. Sin esto, guardaba lealtad y se quedaba quieta.
            if (zdo != null && _nview.IsOwner() && CurrentOrder != AllyOrder.Hostile)
                _comp.Migrar(zdo.GetLong(ZdoLiderJugador, 0), CurrentOrder == AllyOrder.Follow);

            if (_comp != null) _comp.LuchaDesarmado = CurrentPhase == CombatPhase.Phase1_Unarmed;
        }

        void Start()
        {
            if (CurrentPhase == CombatPhase.Phase1_Unarmed && Personaje is Humanoid h)
                h.HideHandItems(false, true);
        }

        /// <summary>Llamado por PotenciaDamageFilter cuando recibe un golpe.</summary>
        public void AlRecibirDano(HitData hit)
        {
            if (hit == null || CurrentOrder == AllyOrder.Hostile) return;
            Character atacante = hit.GetAttacker();
            // Player-side hits return early. The shown code does nothing further for other
            // attackers.
            if (atacante is Player || atacante != null && atacante.m_faction == Character.Faction.Players) return;
            // Un aliado no se rebela por el tiro de un NPC.
        }

        /// <summary>Pierde la lealtad tras provocarla (un jugador ataca a un aliado suyo).</summary>
        public void VolverHostil(Character atacante)
        {
            // The ZDO is written first so the next 0.5 s sync does not put the old order back.
            ZDO zdo = Zdo(); if (zdo != null) zdo.Set(ZdoOrden, (int)AllyOrder.Hostile);
            CurrentOrder = AllyOrder.Hostile;
            _comp?.Despedir();
            // The Boss faction makes her an enemy again. The attacker becomes her AI target and
            // the AI is alerted.
            if (Personaje != null) Personaje.m_faction = Character.Faction.Boss;
            if (_ai != null && atacante != null)
            {
                PRIRONOR.Core.Campos.ObjetivoIA(_ai) = atacante;
                PRIRONOR.Core.Campos.Alertar(_ai, true);
            }
            Contar("¡Provocado!", "un enemigo le ha atacado");
        }

        void OnDestroy()
        {
            if (Personaje != null) Personaje.m_onDeath -= OnCharacterDeath;
            if (_pin != null && Minimap.instance != null) { Minimap.instance.RemovePin(_pin); _pin = null; }
        }

        /// <summary>
        /// Null whenever the net view is missing or invalid. Every ZDO read goes through this.
        /// </summary>
        private ZDO Zdo() => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

        /// <summary>Su líder: vivo, está en otra punta del mundo. Se resuelve por identidad, no por cercanía.</summary>
        public Player ObtenerLider()
        {
            Player dueno = _comp != null ? _comp.Lider : null;
            if (dueno != null) return dueno;

            ZDO zdo = Zdo(); if (zdo == null) return null;
            long ownerId = zdo.GetLong(ZdoLiderJugador, 0L);
            if (_liderResuelto != null && ownerId != 0L && _liderResuelto.GetPlayerID() == ownerId) return _liderResuelto;
            _liderResuelto = null;
            if (Time.time < _buscarLiderEn) return null;
            _buscarLiderEn = Time.time + 0.5f;

            ZDOID liderId = zdo.GetZDOID(ZdoLider);
            if (liderId != ZDOID.None && ZNetScene.instance != null)
            {
                GameObject obj = ZNetScene.instance.FindInstance(liderId);
                Player p = obj != null ? obj.GetComponent<Player>() : null;
                if (p != null && (ownerId == 0L || p.GetPlayerID() == ownerId))
                {
                    // Adopta el líder al anclarlo: así, a partir de ese momento ya no dependería del ZDOID.
                    if (ownerId == 0L && _nview.IsOwner()) zdo.Set(ZdoLiderJugador, p.GetPlayerID());
                    _liderResuelto = p; return p;
                }
            }

            if (ownerId != 0L)
            {
                var todos = Player.GetAllPlayers();
                for (int i = 0; i < todos.Count; i++)
                    if (todos[i] != null && todos[i].GetPlayerID() == ownerId) { _liderResuelto = todos[i]; return _liderResuelto; }
            }
            return null;
        }

        private void OnCharacterDeath()
        {
            // Fuera de hilo de actividad el pin se queda clavado: gastaba un slot del mapa de los jugadores.
            if (_pin != null && Minimap.instance != null) { Minimap.instance.RemovePin(_pin); _pin = null; }

            // Defeat only counts while she is hostile, and only when the last hit came from a
            // player.
            if (CurrentOrder != AllyOrder.Hostile) return;
            HitData golpe = PRIRONOR.Core.Campos.UltimoGolpe(Personaje);
            Character atacante = golpe?.GetAttacker();
            if (atacante is Player jugador)
            {
                global::PRIRONOR.Potencias.Ranking.RankingPotencias.RegistrarDerrota(RangoOrsted, jugador);
                global::PRIRONOR.Core.Diario.Cronica.AnotarUnaVez(jugador, "orsted.defeated", "cronica_orsted_defeated");
            }
        }

        void Update()
        {
            if (Personaje == null || Personaje.IsDead()) return;

            _sincro -= Time.deltaTime;
            // Syncing and pin upkeep run on every peer. The early return below keeps all decisions
            // to the owner.
            if (_sincro <= 0f) { _sincro = CadaSincro; LeerEstado(); }

            if (Time.time >= _siguienteChequeoMinimapa) { _siguienteChequeoMinimapa = Time.time + 1f; ActualizarMinimapa(); }

            if (_nview != null && !_nview.IsOwner()) return;

            ActualizarFase();

            // Durante un recitado no actúa: el recitado es el aviso, y su fase 3 no debe cambiarlo.
            bool acorralada = _ai != null && _ai.GetTargetCreature() != null && Personaje.GetHealthPercentage() <= 0.50f;
            // Cornered means she has a target and health at or below 50 %.
            PRIRONOR.Core.Vfx.ToukiVisual.Publicar(Personaje, acorralada ? 1f : 0f, acorralada, 10);

            ActualizarSeguimiento();
            ActualizarSoporte();
            OjoTactico();
            Combatir();
        }

        private void LeerEstado()
        {
            ZDO zdo = Zdo(); if (zdo == null) return;

            // A missing key reads as Guard here, not Hostile.
            var leida = (AllyOrder)Mathf.Clamp(zdo.GetInt(ZdoOrden, (int)AllyOrder.Guard), 0, 2);
            var teNuevo = leida != CurrentOrder;
            CurrentOrder = leida;

            // Faction follows the order: Boss when hostile, Players otherwise.
            Personaje.m_faction = leida == AllyOrder.Hostile ? Character.Faction.Boss : Character.Faction.Players;

            // Solo el dueño decide qué hace: con dos guards compartiendo el ZDO, ambos se colgaban de él.
            if (_ai == null || !_nview.IsOwner()) return;

            // Deja de seguir al líder cuando el orden ya no es seguir (lo sigue tras hablarle). Solo al cambiar de orden.
            if (leida != AllyOrder.Follow && teNuevo) _ai.SetFollowTarget(null);
        }

        private void ActualizarFase()
        {
            float pct = Personaje.GetHealthPercentage();
            // Health above 60 % is phase 1, above 30 % phase 2, otherwise phase 3. It is
            // recomputed from current health, so healing can move her back to a lower phase.
            CombatPhase nueva = pct > 0.60f ? CombatPhase.Phase1_Unarmed
                              : pct > 0.30f ? CombatPhase.Phase2_DragonGate
                              :               CombatPhase.Phase3_GodSword;
            if (nueva == CurrentPhase) return;

            CombatPhase antigua = CurrentPhase;
            CurrentPhase = nueva;

            // El escudo evita tumbos solo al pelear desarmada de verdad.
            if (_comp != null) _comp.LuchaDesarmado = nueva == CombatPhase.Phase1_Unarmed;

            if (nueva != CombatPhase.Phase1_Unarmed && Personaje is Humanoid h)
                ArmaNpc.Empunar(h, Skills.SkillType.Swords, Espadas);
            if (nueva == CombatPhase.Phase2_DragonGate)
                Contar("Fase 2", "vida bajo el 60 %: abre la Puerta y ataca a distancia");
            if (nueva == CombatPhase.Phase3_GodSword)
                Contar("Fase 3", "vida bajo el 30 %: Espada del Dios Dragón, más rápido");

            // The gate opens by itself only on the 1 → 2 step, for 4 s.
            if (nueva == CombatPhase.Phase2_DragonGate && antigua == CombatPhase.Phase1_Unarmed)
                AbrirPuerta(4.0f, "entra en fase 2");
        }

        public void UpdateFollowing(Player lider, float deltaTime) { }

        private void ActualizarSeguimiento()
        {
            if (CurrentOrder != AllyOrder.Follow) return;
            // Lo migra solo un poseedor que la ve de verdad: un guard a lo lejos o un modelo fuera del 3000 m
            // sacan a todos de su órbita y aquí empieza la carrera sin fin.
            if (_comp != null && _comp.LiderId == 0 && _nview.IsOwner())
            {
                ZDO zdo = Zdo();
                if (zdo != null) _comp.Migrar(zdo.GetLong(ZdoLiderJugador, 0), true);
                ObtenerLider();
                return;
            }

            // A bound leader that is no longer being followed turns Follow into Guard.
            if (_comp != null && !_comp.Siguiendo && _comp.LiderId != 0 && _nview.IsOwner())
            {
                // Su líder quedó fuera de alcance o murió: vuelve a la guardia.
                ZDO zdo = Zdo(); if (zdo != null) zdo.Set(ZdoOrden, (int)AllyOrder.Guard);
                LeerEstado();
            }
        }

        // ---------------------------------------------------------------- Curación

        public bool CanHeal() => Time.time >= _siguienteCuraAliado;

        /// <summary>Cura a un aliado con efecto visual de energía divina / magia de Ullr</summary>
        public void HealTarget(Character target, float amount)
        {
            if (target == null || target.IsDead()) return;
            // Por el sistema: el varita el Dios Dragón brilla mientras se lanza.
            if (!global::PRIRONOR.Core.Npc.PoderesNpc.LanzarHechizo("curar", Personaje, target, amount / 20f))
            {
                target.Heal(amount, showText: true);
                OrstedVfx.Onda(GolpesPotencia.Suelo(target.transform.position) + Vector3.up, 3.2f, false);
            }
            EventosNpc.Curo(Personaje, target);
        }

        private void ActualizarSoporte()
        {
            if (CurrentOrder == AllyOrder.Hostile) return;

            // Cura a su Líder si la vida está por debajo del 50 % o tiene un veneno o fuego
            Player lider = ObtenerLider();
            if (lider != null && !((Character)lider).IsDead() && CanHeal())
            {
                float vida = ((Character)lider).GetHealthPercentage();
                SEMan seman = ((Character)lider).GetSEMan();
                // Status effects are looked up by the stable hash of their names.
                int fuego = "Burning".GetStableHashCode();
                int veneno = ("Poison".GetStableHashCode());
                bool quemando = seman != null && seman.HaveStatusEffect(fuego);
                bool envenenado = seman != null && seman.HaveStatusEffect(veneno);

                // She heals the leader below 50 % health or while burning or poisoned, within 22 m
                // and at most once every 12 s. The two effects are then removed.
                if ((vida < 0.50f || quemando || envenenado) && Vector3.Distance(transform.position, lider.transform.position) <= 22f)
                {
                    Mirar(lider.transform.position - transform.position);
                    HealTarget(lider, 75f * Fuerza()); // curación intensa
                    if (quemando && seman != null) seman.RemoveStatusEffect(fuego, quiet: true);
                    if (envenenado && seman != null) seman.RemoveStatusEffect(veneno, quiet: true);
                    _siguienteCuraAliado = Time.time + 12f;
                    Contar("Curación y Purificación", "soporte vital al líder");
                }
            }

            // Auto-cura cuando está herida
            float umbral = _ai != null && _ai.GetTargetCreature() != null ? 0.60f : 0.85f;
            float faltan = Personaje.GetHealthPercentage() < umbral ? PRIRONOR.Core.Companions.CompanionRecoveryRules.HealAmount(Personaje.GetHealth(), Personaje.GetMaxHealth(), 120f * Fuerza()) : 0.0f;
            if (faltan > 0f && Time.time >= _siguienteAutoCura)
            {
                // From phase 2 on, a self-heal also opens the gate for 3.5 s if its 14 s cooldown
                // has passed.
                if (CurrentPhase >= CombatPhase.Phase2_DragonGate && Time.time >= _siguientePuerta)
                    AbrirPuerta(EsperaEsquiva, "defensa táctica al curarse");
                HealTarget(Personaje, faltan);
                _siguienteAutoCura = Time.time + 15f;
                Contar("Sanación Divina", "auto-recuperación del Dios Dragón");
            }
        }

        private float _siguienteCuraAliado, _siguienteAutoCura;
        private float Fuerza() => _comp != null ? _comp.Fuerza : 1f;

        private void ActualizarMinimapa()
        {
            // Muere o se retira: el pin se va con ella.
            if (_pin == null || Minimap.instance == null) return;
            Minimap.instance.RemovePin(_pin); _pin = null;
        }

        private void Combatir()
        {
            // No new technique starts while she is reciting, staggered, mid-attack or swimming.
            if (_ai == null || Recitando || Personaje.IsStaggering() || Personaje.InAttack()) return;
            if (Personaje.IsSwimming()) return; // En agua no lanza técnicas

            Character objetivo = _ai.GetTargetCreature();
            if (objetivo == null || objetivo.IsDead()) return;

            // Si ya no hay enemigos reales, suelta el falso objetivo que se use de señuelo de seguimiento.
            if (CurrentOrder != AllyOrder.Hostile && (objetivo is Player || objetivo.m_faction == Character.Faction.Players || objetivo.IsTamed()))
            {
                PRIRONOR.Core.Campos.ObjetivoIA(_ai) = null;
                return;
            }

            Leer(objetivo);

            // With no line of sight she does not attack. She tries to reposition, at most every
            // 2.5 s.
            if (!_s.Visible) { Reposicionar(objetivo); return; }

            // ---- Reacción a que ataquen: esquiva o sorpresa ----
            if (_s.ObjetivoAtacando && !_ataqueVisto)
            {
                _ataqueVisto = true;
                // Cuerpo a cuerpo te pilla a menudo: si no te apartas va a por ti. El tiro a distancia no admite réplica.
                float prob = _s.Fase == 1 ? 0.40f : _s.Fase == 2 ? 0.60f : 0.80f;
                if (_s.Distancia < 4f && Time.time >= _siguienteEsquiva && UnityEngine.Random.value < prob)
                {
                    Esquivar();
                    return;
                }
            }
            if (!_s.ObjetivoAtacando) _ataqueVisto = false;

            // Contra quien pelea a distancia respondes abriendo la Puerta, no custodiándola: por eso cierra sin entrar.
            if (_s.ObjetivoADistancia && _s.Fase >= 2 && _s.Distancia > 6f && Time.time >= _siguientePuerta)
                AbrirPuerta(3f, "le atacas a distancia");

            if (Time.time < _siguienteAtaque) return;

            // Con la vista tapada no ataca a ciegas.
            if (!_s.Visible) return;

            // ---- Elige técnica: puntúa cada una con la situación y la fase ----
            IAtaquePotencia mejor = null;
            // Starting at 0 means a technique is chosen only when some score is positive. If all
            // are 0, nothing is used.
            float mejorValor = 0f;
            for (int i = 0; i < _ataques.Count; i++)
            {
                IAtaquePotencia a = _ataques[i];
                if (_listoEn.TryGetValue(a, out float cuando) && Time.time < cuando) continue;
                float puntos = a.Puntuar(_s);
                if (puntos <= 0f) continue;
                // The last technique used counts 40 % and every score varies by ±15 %. A 5 just
                // used lands between 1.7 and 2.3.
                if (a == _ultimo) puntos *= 0.4f;
                puntos *= UnityEngine.Random.Range(0.85f, 1.15f);
                if (puntos > mejorValor) { mejorValor = puntos; mejor = a; }
            }
            if (mejor != null) Usar(mejor, Razon(mejor));
        }

        private void Leer(Character objetivo)
        {
            _s.Yo = Personaje;
            _s.Objetivo = objetivo;
            _s.Distancia = Vector3.Distance(transform.position, objetivo.transform.position);
            _s.ObjetivoAtacando = objetivo.InAttack();
            _s.ObjetivoBloqueando = objetivo.IsBlocking();
            _s.Visible = PRIRONOR.Core.Npc.LineaVision.Libre(Personaje, objetivo);
            // Phase 1..3 for the scorers, not the 0-based enum.
            _s.Fase = (int)CurrentPhase + 1;

            ItemDrop.ItemData arma = (objetivo as Humanoid)?.GetCurrentWeapon();
            Skills.SkillType habilidad = arma != null ? arma.m_shared.m_skillType : Skills.SkillType.None;
            // Bows, crossbows and both magic skills count as ranged. No weapon counts as melee.
            _s.ObjetivoADistancia = habilidad == Skills.SkillType.BloodMagic || habilidad == Skills.SkillType.ElementalMagic
                                 || habilidad == Skills.SkillType.Bows || habilidad == Skills.SkillType.Crossbows;
        }

        private void Usar(IAtaquePotencia a, string razon)
        {
            _ultimo = a;
            // Cooldown and recital both shrink as Agresividad grows. With Espera 12 and
            // Agresividad 1.5, the cooldown is 8 s.
            _listoEn[a] = Time.time + a.Espera / _s.Agresividad;

            // El recitado también se acorta al entrar en fase 3.
            float tiempoRecitado = a.Recitado / _s.Agresividad;
            // La espera mínima la reparte la agresividad; el recitado nunca baja del suyo. Los tres juntos era un invierno.
            _siguienteAtaque = Time.time + tiempoRecitado + PausaEntreAtaques / _s.Agresividad;

            // Cada técnica se recita con su hechizo. El arma no: el arma es lo que pintaba otra varita.
            string hechizo = HechizoDe(a);
            PrepararArma(a, hechizo);

            // Zero-recital techniques fire at once, with no stop and no later recheck.
            if (tiempoRecitado <= 0f)
            {
                a.Ejecutar(this, _s);
                Contar(a.Nombre, razon);
                TrasLanzar(hechizo);
                return;
            }

            Contar("Recitando " + a.Nombre, razon);

            Character objetivo = _s.Objetivo;
            Mirar(objetivo.transform.position - transform.position);
            Quieto(tiempoRecitado);
            // While reciting, Combatir and OjoTactico do nothing and Quieto holds her still.
            _recitandoHasta = Time.time + tiempoRecitado;

            // Su recitado, por el sistema. Sin sistema, la animación del bastón de fuego y el resplandor propio.
            if (hechizo == null || !PoderesNpc.RecitarHechizo(hechizo, Personaje, tiempoRecitado))
            {
            string animacion = ObjectDB.instance?.GetItemPrefab("StaffFireball")?.GetComponent<ItemDrop>()
                ?.m_itemData?.m_shared?.m_attack?.m_attackAnimation;
            ZSyncAnimation anim = Personaje.GetZAnim();
            if (!string.IsNullOrEmpty(animacion) && anim != null && anim.HasParameter(animacion, AnimatorControllerParameterType.Trigger))
                anim.SetTrigger(animacion);
            OrstedVfx.Recitar(transform.position, transform.position + transform.forward * 0.6f + Vector3.up * 1.6f, tiempoRecitado);
            }

            Despues(tiempoRecitado, () =>
            {
                // La magia puede fallar: si el objetivo murió, se apartó o le interrumpieron mientras recitaba, no lanza.
                if (objetivo == null || objetivo.IsDead() || Personaje.IsStaggering() || Personaje.IsSwimming() || !BaseAI.IsEnemy(Personaje, objetivo)) return;
                // _s is read again because Ejecutar uses the current distance and visibility, not
                // the values from the start of the recital.
                Leer(objetivo);
                if (!_s.Visible) { Contar(a.Nombre, "cancelado: algo lo tapa"); return; }

                Mirar(((Component)objetivo).transform.position - ((Component)this).transform.position);
                a.Ejecutar(this, _s);
                Contar(a.Nombre, "¡lanzado!");
                TrasLanzar(hechizo);
            });
        }

        /// <summary>El hechizo para recitar una técnica. <c>null</c> si la técnica no es un hechizo.</summary>
        private static string HechizoDe(IAtaquePotencia a)
        {
            switch (a)
            {
                case BalaDePiedra _: return "bala_piedra";
                case HechizoCompartido h: return h.Id;
            }
            return null;
        }

        /// <summary>La técnica de arma de una maniobra, o <c>null</c> si se vale de un hechizo.</summary>
        private static string TecnicaDe(IAtaquePotencia a)
        {
            switch (a)
            {
                case GolpeTelegrafiado _: return "potencias_tech_golpe";
                case TajoVolador _: return "potencias_tech_tajo";
                case EspadaDiosDragon _: return "potencias_tech_espada";
            }
            return null;
        }

        private void PrepararArma(IAtaquePotencia a, string hechizo = null)
        {
            if (!(Personaje is Humanoid h)) return;
            // Su movilidad no cambia lo que lleva en las manos.
            if (a is PasoRapido) return;

            // In phase 1 she fights barehanded, except for TajoVolador, which draws a sword.
            if (CurrentPhase == CombatPhase.Phase1_Unarmed && !(a is TajoVolador))
                h.HideHandItems(false, true);
            else
                ArmaNpc.Empunar(h, Skills.SkillType.Swords, Espadas);

            // Vocea qué se está usando, con la voz del juego.
            string tecnica = TecnicaDe(a);
            if (tecnica != null) global::PRIRONOR.Core.Npc.EventosNpc.Lanzo(Personaje, global::PRIRONOR.Core.I18n.Tr.Token(tecnica));
        }

        private void TrasLanzar(string hechizo)
        {
            // El hechizo no se le suelta: el halo se deshace solo a los 0,8 s. La espada se la vuelve a atar.
            if (hechizo == null) return;
            // 0.8 s after a spell the sword is put back, or the hands hidden in phase 1. This is
            // skipped if a new recital has already begun.
            Despues(0.8f, () =>
            {
                if (Recitando || !(Personaje is Humanoid hz)) return;
                if (CurrentPhase == CombatPhase.Phase1_Unarmed) hz.HideHandItems(false, true);
                else ArmaNpc.Empunar(hz, Skills.SkillType.Swords, Espadas);
            });
        }

        /// <summary>Se para mientras recita: la localomoción la pisaba cada ocho décimas, así que no quedaba quieta.</summary>
        private void Quieto(float segundos)
        {
            // The base speeds are captured only once, so a second Quieto during a stop never saves
            // the zeroed values.
            if (_velAndar < 0f && Personaje != null) { _velAndar = Personaje.m_speed; _velCorrer = Personaje.m_runSpeed; }
            if (Personaje != null) { Personaje.m_speed = 0f; Personaje.m_runSpeed = 0f; }
            // Tras runs this only while this peer owns a living character.
            Despues(segundos, () => { if (Personaje != null) { Personaje.m_speed = _velAndar; Personaje.m_runSpeed = _velCorrer; }});
        }

        private string Razon(IAtaquePotencia a)
        {
            string d = _s.Distancia.ToString("0") + " m";
            if (a is PasoRapido) return _s.ObjetivoADistancia ? "usas arma a distancia: se acerca (" + d + ")" : "estás lejos (" + d + ")";
            if (a is BalaDePiedra) return "estás lejos (" + d + ")";
            if (a is TajoVolador) return "media distancia (" + d + ")";
            if (a is EspadaDiosDragon) return "fase 3";
            return "estás cerca (" + d + ")";
        }

        /// <summary>Se aparta de golpe a un lado y le castiga con un golpe tras lanzarse contra el vacío.</summary>
        private void Esquivar()
        {
            Vector3 paraEl = (_s.Objetivo.transform.position - transform.position).normalized;
            paraEl.y = 0f;
            // y is zeroed and the vector normalized again, so vertical offset never shortens the
            // sidestep.
            paraEl.Normalize();
            Vector3 costado = Vector3.Cross(Vector3.up, paraEl) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            // She moves 4 m to a random side and 1.5 m back from the target.
            Desplazar(transform.position + costado * 4f - paraEl * 1.5f);

            _siguienteEsquiva = Time.time + EsperaEsquiva;
            Contar("Esquiva", "le atacas cuerpo a cuerpo");

            // Y castiga con un golpe telegrafiado al aterrizar: no gratis.
            Character objetivo = _s.Objetivo;
            Despues(0.35f, () =>
            {
                if (objetivo == null || objetivo.IsDead()) return;
                Leer(objetivo);
                // Leer refreshes _s so the counter circle centres on where the target is 0.35 s
                // later.
                _contra.Ejecutar(this, _s);
                Contar(_contra.Nombre, "tras esquivar");
            });
        }

        private void AbrirPuerta(float segundos, string razon)
        {
            Puerta.Activate(segundos);
            // The cooldown is always 14 s from opening, however long the gate stays open.
            _siguientePuerta = Time.time + EsperaPuerta;
            OrstedVfx.Puerta(transform.position + transform.forward * 1.2f + Vector3.up * 1.2f,
                transform.rotation, segundos);
            Contar("Puerta del Dragón", razon);
        }

        // ------------------------------------------------------------------ Ojo táctico

        /// <summary>
        /// Orsted defiende a su líder: fija el objetivo táctico, prioriza al jefe o a élites, o custodia los tesoros.
        /// </summary>
        private float _siguienteTactica;
        private float _siguienteEscudo;
        private float _fijadoHasta;
        private float _siguienteReposicion;

        // ------------------------------------------------------------------ Espacio y escondites
        //
        // Acercarse a su blanco puede ser meterse en una cueva o asomar por detrás de un pilar: no ve al que
        // ataca y no puede llegar. Antes volvía al punto de la guardia —una decisión estática que guardaba
        // la última dirección conocida— y se quedaba mirando la piedra.

        // Rodea por el lado que tenga libre y vuelve a su distancia.

        // Los únicos obstáculos, no el terreno entero. Con LayerMask.GetMask("Air") el rayo del frente
        // interpretó casi todo como muro y giraba hacia atrás incluso en campo abierto; por eso también
        // era lento. Así, marcha sin estorbo y sólo rodea cuando de verdad hay algo delante.
        private static readonly float[] AngulosRodeo = { 40f, -40f, 75f, -75f, 110f, -110f };
        private static int _mascaraParedes = -1;
        private const float RadioTactico = 25f;

        private void OjoTactico()
        {
            // Allies only, every 0.75 s, and never mid-attack or while reciting.
            if (CurrentOrder == AllyOrder.Hostile || _ai == null || Time.time < _siguienteTactica || Personaje.InAttack() || Recitando) return;
            _siguienteTactica = Time.time + 0.75f;

            Player lider = ObtenerLider();
            Vector3 mio = transform.position;
            Character amenazaImportante = null;
            float prioridad = 0f;

            Character jefe = null;

            List<Character> todosLosPersonajes = Character.GetAllCharacters();
            for (int i = 0; i < todosLosPersonajes.Count; i++)
            {
                Character otro = todosLosPersonajes[i];
                // Only living characters within 25 m are considered. Players, tamed creatures and
                // dummies never become threats.
                if (otro == null || otro == Personaje || otro.IsDead()) continue;
                float distancia = Vector3.Distance(mio, otro.transform.position);
                if (distancia > RadioTactico) continue;
                if (BaseAI.IsEnemy(Personaje, otro) && !(otro is Player) && !otro.IsTamed() && !PRIRONOR.Core.Npc.Presas.EsMuneco(otro))
                {
                    // Ha entrado en su recinto: ya no es un aviso, es un problema. Y se hace con su radio real: el
                    // error redondeaba a murciélagos y duendes, que vagan por medio mundo.
                    {
                        // ¿Es alguien en quien reparar? Antes sólo contaba el que IBA a por un jugador, así que un
                        // necio que la golpeaba se quedaba sin sitio en el recinto y seguía pegándole sin ella.
                        BaseAI suyo = otro.GetBaseAI();
                        bool iraAMi = lider != null && suyo != null && suyo.GetTargetCreature() == lider;
                        // Example: at 10 m, going for the leader, level 2, half health gives 10 −
                        // 3 + 40 + 6 + 6 = 59.
                        float puntuacion = 10f - distancia * 0.3f;
                        // jefe is the nearest enemy going for the leader.
                        if (iraAMi) { puntuacion += 40f; if (jefe == null || distancia < Vector3.Distance(mio, jefe.transform.position)) jefe = otro; }
                        if (suyo != null && suyo.GetTargetCreature() == Personaje) puntuacion += 8f;
                        // Bosses get +25, the value of RadioTactico.
                        if (otro.IsBoss()) puntuacion += RadioTactico;
                        puntuacion += (otro.GetLevel() - 1) * 6f;
                        puntuacion += (1f - otro.GetHealthPercentage()) * 12f;
                        if (puntuacion > prioridad) { prioridad = puntuacion; amenazaImportante = otro; }
                    }
                }
            }

            Character fijado = _ai.GetTargetCreature();
            bool llevaUnoSuyo = fijado != null && !fijado.IsDead() && Vector3.Distance(mio, fijado.transform.position) <= RadioTactico
                && BaseAI.IsEnemy(Personaje, fijado) && !PRIRONOR.Core.Npc.Presas.EsMuneco(fijado);

            // Le pegan a su líder estando ella lejos: es el aviso que merece. Antes no se miraba nunca y,
            // con tres o más enemigos cerca, el valor de éste se diluía y ganaba otro cualquiera.
            var liderHeridoRemoto = lider != null && jefe != null && lider.GetHealthPercentage() < 0.45f;

            // No se pelea si ya se lleva uno que le toca: cambiar de presa la dejaba dando pasos entre dos sin llegar a ninguno, y reparaba primero siempre
            // al que estaba más cerca. Con ella: para, le pega y al que iba a por su líder le alcanza más adelante.
            // Queda solteta cada pocos segundos y mira: sigue saliendo a reparar. Estando concentrada, reparar
            // cortaba la que llevaba y le daba a todos la vuelta una y otra vez, sin llegar a pegarle a ninguno.
            if (llevaUnoSuyo && Time.time < _fijadoHasta && !liderHeridoRemoto) return;

            // A new target is taken only with line of sight. It is locked for 2.5 s. Keeping the
            // same one extends the lock by 2 s.
            if (amenazaImportante != null && amenazaImportante != fijado
                && PRIRONOR.Core.Npc.LineaVision.Libre(Personaje, amenazaImportante))
            {
                // Elige a quién enfrentarse y lo fija durante unos segundos.
                PRIRONOR.Core.Campos.ObjetivoIA(_ai) = amenazaImportante;
                _fijadoHasta = Time.time + 2.5f;
                Contar("Ojo táctico", jefe == amenazaImportante ? "va a por su líder" : amenazaImportante.IsBoss() ? "el más peligroso" : "mejor objetivo");
            }
            else if (amenazaImportante != null && amenazaImportante == fijado)
            {
                _fijadoHasta = Time.time + 2.0f;
            }

            // ---- Escudo Divino: si su líder está gravemente herida, se planta entre ella y sus agresores ----
            if (lider != null && jefe != null && lider.GetHealthPercentage() < 0.35f && Time.time >= _siguienteEscudo && !Personaje.IsSwimming())
            {
                Vector3 puesto = Vector3.Lerp(lider.transform.position, jefe.transform.position, 0.4f);
                if (Vector3.Distance(mio, puesto) > 3f)
                {
                    _siguienteEscudo = Time.time + 5f;
                    Desplazar(puesto);
                    Mirar(jefe.transform.position - transform.position);
                    Contar("Escudo del Dragón", "su líder está muy herido");
                }
            }
        }

        // ------------------------------------------------------------------ Auxiliares

        public void Despues(float segundos, System.Action accion)
        {
            StartCoroutine(Tras(segundos, accion));
        }

        private System.Collections.IEnumerator Tras(float s, System.Action a)
        {
            yield return new WaitForSeconds(s);
            // A scheduled action is dropped if she died, the view became invalid, or this peer no
            // longer owns her.
            if (Personaje != null && !Personaje.IsDead() && _nview != null && _nview.IsValid() && _nview.IsOwner()) a();
        }

        /// <summary>
        /// Busca otro sitio por donde llegar a su blanco. Cada pocos segundos, no cada cuadro: el rayo es barato y
        /// buscar cada frame la dejaba dudando entre dos huecos.
        /// </summary>
        private void Reposicionar(Character objetivo)
        {
            if (Time.time < _siguienteReposicion || objetivo == null) return;
            _siguienteReposicion = Time.time + 2.5f;

            Vector3 paraEl = objetivo.transform.position;
            Vector3 apartarse = transform.position - paraEl;
            apartarse.y = 0f;
            // The orbit radius is her current flat distance, kept between 6 and 14 m. If she
            // stands on the target, she uses the side behind it.
            float radio = Mathf.Clamp(apartarse.magnitude, 6f, EsperaPuerta);
            if (apartarse.sqrMagnitude < 0.01f) apartarse = -objetivo.transform.forward;

            // Angles alternate left and right, widening, so the smallest turn around the target is
            // tried first.
            foreach (float grados in AngulosRodeo)
            {
                Vector3 puesto = GolpesPotencia.Suelo(paraEl + Quaternion.Euler(0f, grados, 0f) * apartarse.normalized * radio);
                // Spots more than 4 m above or below her are skipped, as are spots on lava or
                // without a view from 1.6 m up.
                if (Mathf.Abs(puesto.y - transform.position.y) > 4f) continue;
                // Que tenga línea: ir a otro escondite y seguir sin ver no cambiaba nada.
                if (!PRIRONOR.Core.Npc.CompaneroNpc.SinLava(puesto) || !PRIRONOR.Core.Npc.LineaVision.Libre(puesto + Vector3.up * 1.6f, objetivo)) continue;

                Contar("Paso Rápido", "lo tapa algo: se coloca donde lo ve");
                Desplazar(puesto);
                Mirar(paraEl - transform.position);
                return;
            }
        }

        public void Mirar(Vector3 dir)
        {
            if (dir.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z), Vector3.up);
        }

        public void Desplazar(Vector3 destino)
        {
            Vector3 actual = transform.position;
            if (Personaje.IsSwimming()) return;

            Vector3 direccion = destino - actual;
            direccion.y = 0f;
            // Moves under 0.5 m (0.25 squared) are ignored.
            if (direccion.sqrMagnitude < 0.25f) return;
            // Sólo paredes, suelo y piezas: ni criaturas ni la capa «Air».
            if (_mascaraParedes < 0)
                _mascaraParedes = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");

            // Una pared sólo se rodea si entre sus pies y el destino la hay: un rayo horizontal alzado a su tórax
            // pasaba por encima de los animales y los bichos, y la daba por acorralada sin motivo.
            RaycastHit choque;
            // The ray starts 1 m up and only hits walls, ground and pieces. On a hit she stops 0.8
            // m short of it, or in place if closer.
            if (Physics.Raycast(actual + Vector3.up, direccion.normalized, out choque, direccion.magnitude, _mascaraParedes))
                destino = actual + direccion.normalized * Mathf.Max(0f, choque.distance - 0.8f);

            destino = GolpesPotencia.Suelo(destino);
            // No landing more than 0.3 m under water level, and no lava at the destination.
            if (ZoneSystem.instance != null && destino.y < ZoneSystem.instance.m_waterLevel - 0.3f) return;
            if (!PRIRONOR.Core.Npc.CompaneroNpc.SinLava(destino)) return;
            // The path is sampled about every metre. For 5.3 m, pasos = 6 and the checks fall at
            // 1/6 … 5/6.
            int pasos = Mathf.CeilToInt(Vector3.Distance(actual, destino));
            for (int p = 1; p < pasos; p++)
                if (!PRIRONOR.Core.Npc.CompaneroNpc.SinLava(Vector3.Lerp(actual, destino, (float)p / pasos))) return;

            // Both the rigidbody and the transform are moved, making the jump instant.
            if (_rb != null) { _rb.position = destino; }
            transform.position = destino;
            Mirar(destino - actual);

            // Con el sistema se desliza entre dos puntos, dejando a su paso su llama de plata. Sin él, el brinco y el rastro si salda la distancia.
            if (!PoderesNpc.Rastro(Personaje, actual, destino)
                && !PoderesNpc.Area(Personaje, actual + Vector3.up, 1f, FormaAreaNpc.Paso))
                OrstedVfx.Estela(actual, destino);
        }

        private void Contar(string que, string porque)
        {
            // Output only when Depurar is on: speech over her head and a console line.
            if (!Depurar) return;

            string linea = "[F" + ((int)CurrentPhase + 1) + "] " + que + (string.IsNullOrEmpty(porque) ? "" : " — " + porque);
            Chat.instance?.SetNpcText(gameObject, Vector3.up * 2.6f, 40f, 2.5f, "", linea, false);
            Console.instance?.Print("Orsted: " + linea);
        }

        // ---- Interactable / Hoverable ----

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player p)) return false;

            // Without a ZDO there is nothing to store an order in, so nothing happens.
            ZDO zdo = Zdo(); if (zdo == null) return false;
            global::PRIRONOR.Core.Diario.Cronica.AnotarUnaVez(p, "orsted.met", "cronica_orsted_met");

            // L.Shift aparta a comerciar; pulsa el compañero. Corcel y Orsted tienen una mercancía distinta.
            if (alt) return PuedeComerciar(p) && Tienda != null && Tienda.Abrir(p);

            // Allí donde no manda él, una orden suya la recoge el siguiente que mande —sus cofres y sus guards—:
            // ella se queda donde estaba y eso parecía un olvido suyo. La niega y dice quién ordena.
            if (CurrentOrder != AllyOrder.Hostile && !_comp.PuedeMandar(p))
            { p.Message(MessageHud.MessageType.Center, _comp.MotivoAjeno()); return false; }

            AllyOrder siguiente;
            if (CurrentOrder == AllyOrder.Hostile)
            {
                // Aún irreclutable: reclúyela matándola. Hasta entonces es solo observable.
                if (!global::PRIRONOR.Potencias.Ranking.RankingPotencias.ReclamadoPorJugador(RangoOrsted))
                { p.Message(MessageHud.MessageType.Center, global::PRIRONOR.Core.I18n.Tr.Get("potencias_cannot_recruit")); return false; }
                siguiente = AllyOrder.Follow;
            }
            else siguiente = CurrentOrder == AllyOrder.Follow ? AllyOrder.Guard : AllyOrder.Follow;

            // Quien manda es el dueño del ZDO; si recluta ella sin ser dueño, el cambio se perdía enseguida y volvía a por ti.
            if (!_nview.IsOwner()) _nview.ClaimOwnership();

            // Seguirla a ella. Si no puede, avisa y se queda donde estaba —antes sólo hablaba y se quedaba quieta—.
            string avisolargo = null;
            // If following fails she falls back to Guard. If she was already guarding, nothing
            // changes and false is returned.
            if (siguiente == AllyOrder.Follow && !_comp.Seguir(p, out avisolargo))
            { p.Message(MessageHud.MessageType.Center, avisolargo); if (CurrentOrder == AllyOrder.Guard) return false; siguiente = AllyOrder.Guard; }

            // …donde la ordenaste quedarte.
            if (siguiente == AllyOrder.Guard) _comp.Esperar(p);

            // Order, leader ZDOID and player id are written together. The cache is set to this
            // player and the lookup throttle cleared.
            zdo.Set(ZdoOrden, (int)siguiente);
            zdo.Set(ZdoLider, p.GetZDOID());
            zdo.Set(ZdoLiderJugador, p.GetPlayerID());
            _liderResuelto = p; _buscarLiderEn = 0f;
            LeerEstado();

            // Si la convencieron, ya se explican ellas —y dicen si ordenan o si es él el que manda—.
            if (avisolargo == null) p.Message(MessageHud.MessageType.Center, global::PRIRONOR.Core.I18n.Tr.Get(siguiente == AllyOrder.Follow ? "potencias_cmd_follow" : "potencias_cmd_guard"));
            return true;
        }

        /// <summary>Su conversación: las órdenes, en el orden del contrato. Sin ellas no se le puede mandar hablando.</summary>
        internal static void Conversacion(Character npc, Player p, System.Collections.Generic.List<PRIRONOR.Core.Rueda.RuedaOpcion> lista)
        {
            var b = npc.GetComponent<PotenciaBrain>();
            // Options appear only for an allied Orsted and a player allowed to command her.
            if (b == null || b.CurrentOrder == AllyOrder.Hostile || b._comp == null || !b._comp.PuedeMandar(p)) return;
            bool sigue = b.CurrentOrder == AllyOrder.Follow;
            var ocio = b.GetComponent<OcioNpc>(); bool fuera = ocio != null && ocio.Descansa;
            // El orden de la rueda es el del aspa: seguir, acampar y descansar. Su movilidad no va aparte: va en seguir.
            if (!sigue)
                lista.Add(PRIRONOR.Dialogos.Rueda.ConversacionNpc.Opcion(
                    global::PRIRONOR.Core.I18n.Tr.Get("potencias_talk_follow"), null,
                    j => { ocio?.Descansar(false); b.Interact(j, false, false); },
                    new Color(0.5f, 1f, 0.6f), grupo: "ordenes", icono: "seguir"));
            if (sigue || fuera)
                lista.Add(PRIRONOR.Dialogos.Rueda.ConversacionNpc.Opcion(
                    global::PRIRONOR.Core.I18n.Tr.Get("core_order_guard"), null,
                    j => { ocio?.Descansar(false); if (b.CurrentOrder == AllyOrder.Follow) b.Interact(j, false, false); },
                    new Color(0.6f, 0.75f, 1f), grupo: "ordenes", icono: "guardia"));
            if (!fuera)
                lista.Add(PRIRONOR.Dialogos.Rueda.ConversacionNpc.Opcion(
                    global::PRIRONOR.Core.I18n.Tr.Get("core_order_rest"), global::PRIRONOR.Core.I18n.Tr.Get("core_order_rest_d"),
                    j => { if (b.CurrentOrder == AllyOrder.Follow) b.Interact(j, false, false); ocio?.Descansar(true); },
                    new Color(1f, 0.75f, 0.45f), grupo: "ordenes", icono: "descansar"));
        }

        /// <summary>Guarda en su bagaje: si está reclutada, lo que le des va a sus cofres.</summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Items are accepted only while allied, from a player, and only if she has a pack.
            if (CurrentOrder == AllyOrder.Hostile || !(user is Player jugador)) return false;
            var mochila = GetComponent<MochilaNpc>();
            return mochila != null && mochila.Recibir(jugador, item);
        }

        public string GetHoverText()
        {
            string titulo = global::PRIRONOR.Core.I18n.Tr.Get("potencias_orsted_name");
            if (CurrentOrder == AllyOrder.Hostile)
                return global::PRIRONOR.Potencias.Ranking.RankingPotencias.ReclamadoPorJugador(RangoOrsted)
                    ? titulo + "\n[<color=yellow><b>" + global::PRIRONOR.Core.TeclasHover.Usar + "</b></color>] " + global::PRIRONOR.Core.I18n.Tr.Get("potencias_hover_recruit")
                    : titulo;

            string orden = global::PRIRONOR.Core.I18n.Tr.Get(CurrentOrder == AllyOrder.Follow ? "potencias_cmd_follow" : "potencias_cmd_guard");
            string texto = global::PRIRONOR.Core.I18n.Tr.Get("potencias_orsted_allied", titulo) + " — " + orden +
                   "\n[<color=yellow><b>" + global::PRIRONOR.Core.TeclasHover.Usar + "</b></color>] " + global::PRIRONOR.Core.I18n.Tr.Get("potencias_hover_order");
            // The trade line appears only when she has a shop.
            return Tienda != null ? texto + "\n[<color=yellow><b>L.Shift + " + global::PRIRONOR.Core.TeclasHover.Usar + "</b></color>] " + global::PRIRONOR.Core.I18n.Tr.Get("com_trade_action") : texto;
        }

        public string GetHoverName() => global::PRIRONOR.Core.I18n.Tr.Get("potencias_orsted_name");
        public float  GetHoverOffset() => 1.5f;
    }
}
