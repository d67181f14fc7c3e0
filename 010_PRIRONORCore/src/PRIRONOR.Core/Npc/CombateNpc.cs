/*
 * Runs melee defense and simple tactics for an NPC humanoid, only on the ZNetView owner and only
 * while the CombateNpcActivo config switch is on. Update carries out a pending dodge every frame
 * and does the rest on a 0.12 s tick: it refreshes the combat profile, scans for incoming attacks
 * to choose guard or dodge, then runs retreat, back-off, taunt and toki. Incoming hits go through
 * AlRecibir, which can cancel, reduce or pass them, and block and parry visuals reach every peer
 * by RPC. Dodge, retreat and back-off movement is published in the static Maniobrando map and
 * applied by Mover.
 */
using System;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    public class CombateNpc : MonoBehaviour
    {
        /// <summary>
        /// Seconds between decision ticks; only a pending dodge is checked more often.
        /// </summary>
        private const float Tic = 0.12f;
        private const float RevisarPerfilCada = 2f;
        private const float RadioCuerpo = 6f;
        /// <summary>
        /// Ranged attackers are noticed up to this distance, melee attackers only within
        /// RadioCuerpo.
        /// </summary>
        private const float RadioDistancia = 30f;
        private const float AtaqueVistoExtra = 0.3f;
        /// <summary>
        /// Seconds an enemy hit keeps EnCombate true even without an AI target.
        /// </summary>
        private const float GolpeadoCombate = 5f;

        /// <summary>
        /// Registered in RegistrarRpc and sent by Efecto with EfectoBloqueo or EfectoParry as the
        /// payload; RPC_Defensa ignores any other value.
        /// </summary>
        private const string RpcDefensa = "MT_NpcDefensa";
        private const int EfectoBloqueo = 0;
        private const int EfectoParry = 1;
        private const float SueloMax = 1.5f;
        /// <summary>
        /// Taunt only pulls enemies whose current target stands within this distance of this NPC.
        /// </summary>
        private const float RadioAliadoProvocar = 14f;
        /// <summary>
        /// Cooldown used when a taunt pulled nobody, shorter than the profile's cooldown after a
        /// successful one.
        /// </summary>
        private const float ReintentoProvocar = 1.5f;
        /// <summary>
        /// Degrees turned left or right when the straight escape direction ends in lava.
        /// </summary>
        private const float Rodeo = 60f;

        private Humanoid _h;
        private MonsterAI _ai;
        private ZNetView _view;
        private CompaneroNpc _comp;
        private FichaNpc _ficha;
        private ZSyncAnimation _anim;
        /// <summary>
        /// Set once the defense RPC is registered, so the Awake and Start calls never register it
        /// twice.
        /// </summary>
        private bool _rpc;
        /// <summary>
        /// False until ActualizarPerfil has filled Perfil once; UmbralPocion falls back to its
        /// default until then.
        /// </summary>
        private bool _perfilListo;
        /// <summary>
        /// These timestamps are Time.time values; fields at -1 mean inactive.
        /// </summary>
        private float _siguienteTic;
        private float _perfilEn;
        private float _golpeadoHasta;
        /// <summary>
        /// Dodge cooldown: Reaccionar only allows a dodge once t has reached this value.
        /// </summary>
        private float _esquivaLista;
        private Character _esquivaDe;
        private Character _contraA;
        private Vector3 _dirEsquiva;
        private bool _poseGuardia;
        private float _repliegueListo;
        private float _recularListo;
        private float _provocarListo;
        private float _tokiListo;
        private bool _tokiPublicado;
        /// <summary>
        /// Direction and look target that Mover applies while this NPC is registered in
        /// Maniobrando.
        /// </summary>
        private Vector3 _dirManiobra;
        private Character _mirarManiobra;

        /// <summary>
        /// Reads the shared Perfil, so it holds the default value until ActualizarPerfil has run.
        /// </summary>
        public EspecialidadCombate Especialidad => Perfil.Especialidad;
        public bool EnCombate { get; private set; }

        /// <summary>Pega y el rival se queda un instante abierto.</summary>
        public event Action<Character> Paro;
        /// <summary>El atacante cuenta el final de la animación y resbala contra nada.</summary>
        public event Action<Character> Esquivo;

        /// <summary>
        /// Finds the component registered for a Character in Awake; null for null or unregistered
        /// characters.
        /// </summary>
        public static CombateNpc De(Character c)
        {
            return c != null && PorPersonaje.TryGetValue(c, out CombateNpc combate) ? combate : null;
        }

        /// <summary>
        /// True when any living enemy within radio threatens c: a player only when inside 0.6 of
        /// the radius, any other character only when its MonsterAI targets c. For example, with
        /// radio 10 a player counts at 6 m or less. Enemies without a MonsterAI never count.
        /// </summary>
        public static bool Amenazado(Character c, float radio)
        {
            if (c == null || c.IsDead()) return false;
            // Squared distances avoid a square root per character.
            float radio2 = radio * radio;
            Vector3 centro = c.transform.position;
            var personajes = Character.GetAllCharacters();
            for (int i = 0; i < personajes.Count; i++)
            {
                Character otro = personajes[i];
                if (otro == null || otro == c || otro.IsDead()) continue;
                if ((otro.transform.position - centro).sqrMagnitude > radio2) continue;
                if (!BaseAI.IsEnemy(c, otro)) continue;

                if (otro is Player)
                {
                    // 0.36 is 0.6 squared, so this checks 60% of the radius.
                    if ((otro.transform.position - centro).sqrMagnitude <= radio2 * 0.36f) return true;
                    continue;
                }
                MonsterAI ai = otro.GetComponent<MonsterAI>();
                if (ai != null && ai.GetTargetCreature() == c) return true;
            }
            return false;
        }

        /// <summary>
        /// Profile-driven potion threshold once the profile exists, otherwise the caller's default.
        /// </summary>
        public static float UmbralPocion(Character c, float porDefecto)
        {
            CombateNpc combate = De(c);
            return combate != null && combate._perfilListo ? combate.Perfil.UmbralPocion : porDefecto;
        }

        /// <summary>
        /// Caches sibling components and indexes this component by its Humanoid so De and
        /// UmbralPocion can find it.
        /// </summary>
        private void Awake()
        {
            _h = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            _view = GetComponent<ZNetView>();
            _comp = GetComponent<CompaneroNpc>();
            _ficha = GetComponent<FichaNpc>();
            _anim = GetComponent<ZSyncAnimation>();
            if (_h != null) PorPersonaje[_h] = this;
            // The view may not be valid yet in Awake, so Start tries again; the _rpc flag makes
            // the second call a no-op once it succeeded.
            RegistrarRpc();
        }

        private void Start()
        {
            RegistrarRpc();
        }

        private void OnDestroy()
        {
            if (_h != null) PorPersonaje.Remove(_h);
            // Drops any pending movement entry so Mover is no longer asked for a destroyed object.
            Maniobrando.Remove(gameObject);
        }

        private void RegistrarRpc()
        {
            if (_rpc || _view == null || !_view.IsValid()) return;
            _view.Register<int>(RpcDefensa, RPC_Defensa);
            _rpc = true;
        }

        private void Update()
        {
            float t = Time.time;
            bool puede = Puede();
            // Una esquiva que el tic deja colgada se resuelve en cada frame,
            // no cuando le toque al reloj.
            if (puede) CumplirEsquiva(t);
            // Everything below runs at most once per Tic seconds.
            if (t < _siguienteTic) return;
            _siguienteTic = t + Tic;

            // The profile refresh runs even when combat is off, as long as the view is valid.
            if (_view != null && _view.IsValid()) ActualizarPerfil(t);

            // Off, not owner or dead: all combat state is reset each tick instead of decided.
            if (!puede)
            {
                Calmar();
                return;
            }

            Character objetivo = _ai.GetTargetCreature();
            if (objetivo != null && objetivo.IsDead()) objetivo = null;
            // EnCombate is rebuilt every tick from a living AI target or the post-hit window;
            // TicTactica can still force it true for a close enemy.
            EnCombate = objetivo != null || t < _golpeadoHasta;

            LeerGolpes(t);
            TicDefensa(t);
            TicTactica(t, objetivo);
        }

        /// <summary>
        /// All combat logic requires ownership of the network object, so only one peer decides and
        /// the others only see RPCs and synced animation.
        /// </summary>
        private bool Puede()
        {
            return _h != null && _ai != null && _view != null && _view.IsValid() && _view.IsOwner()
                   && !_h.IsDead()
                   && CoreConfig.CombateNpcActivo != null && CoreConfig.CombateNpcActivo.Value;
        }

        /// <summary>
        /// Clears guard and pending dodge, ends a retreat with its cooldown, lowers the blocking
        /// pose and toki on the owner, and releases movement.
        /// </summary>
        private void Calmar()
        {
            EnCombate = false;
            _guardiaDesde = _guardiaHasta = _esquivaEn = -1f;
            if (Replegado) TerminarRepliegue(Time.time);
            if (_view != null && _view.IsValid() && _view.IsOwner())
            {
                if (_poseGuardia) Pose(false);
                ApagarToki();
            }
            DejarDeManiobrar();
        }

        /// <summary>
        /// Runs every RevisarPerfilCada seconds and rebuilds Perfil only when rank, role or skill
        /// setting changed. The -2 sentinels in the *Visto fields and _perfilListo make the first
        /// call always build it.
        /// </summary>
        private void ActualizarPerfil(float t)
        {
            if (_perfilListo && t < _perfilEn) return;
            _perfilEn = t + RevisarPerfilCada;
            if (_ficha == null) _ficha = GetComponent<FichaNpc>();
            // RangoFijo and RolFijo override the sheet when 0 or more.
            int rango = RangoFijo >= 0 ? RangoFijo : RangoDeFicha();
            int rol = RolFijo >= 0 ? RolFijo : _ficha != null && _ficha.Rol >= 0 ? _ficha.Rol : 0;
            float habilidad = CoreConfig.CombateNpcHabilidad != null ? CoreConfig.CombateNpcHabilidad.Value : 1f;
            if (_perfilListo && rango == _rangoVisto && rol == _rolVisto && Mathf.Approximately(habilidad, _habilidadVista)) return;
            _rangoVisto = rango;
            _rolVisto = rol;
            _habilidadVista = habilidad;
            // The specialty is seeded with the ZDO uid hash, so the same NPC keeps the same pick
            // while its rank and role stay the same.
            EspecialidadCombate especialidad = CombateRules.EspecialidadDe(rango, rol, _view.GetZDO().m_uid.GetHashCode());
            // Fills the existing Perfil object in place rather than replacing it.
            CombateRules.Perfil(rango, rol, especialidad, habilidad, Perfil);
            _perfilListo = true;
        }

        /// <summary>
        /// Rank is the index of the sheet's rank text in FuerzaRules.RangosAventurero; missing or
        /// unknown text gives 0 because IndexOf returns -1 and is clamped.
        /// </summary>
        private int RangoDeFicha()
        {
            if (_ficha == null || string.IsNullOrEmpty(_ficha.Rango)) return 0;
            return Mathf.Max(0, Array.IndexOf(FuerzaRules.RangosAventurero, _ficha.Rango));
        }

        /// <summary>El golpe grande lo avisa el cuerpo antes de pegar.</summary>
        private void LeerGolpes(float t)
        {
            // Picks the nearest enemy currently in an attack that faces this NPC and has not been
            // reacted to yet, then lets Reaccionar decide once.
            Character mejor = null;
            bool cuerpo = false;
            float mejorDist = float.MaxValue;
            Vector3 yo = transform.position;
            var personajes = Character.GetAllCharacters();
            for (int i = 0; i < personajes.Count; i++)
            {
                Character otro = personajes[i];
                if (otro == null || otro == _h || otro.IsDead() || !otro.InAttack()) continue;
                Vector3 hacia = yo - otro.transform.position;
                float d = hacia.sqrMagnitude;
                if (d > RadioDistancia * RadioDistancia) continue;
                if (!BaseAI.IsEnemy(_h, otro)) continue;
                bool tira = UsaDistancia(otro);
                // Melee attackers only count within RadioCuerpo; ranged ones up to RadioDistancia.
                if (!tira && d > RadioCuerpo * RadioCuerpo) continue;
                hacia.y = 0f;
                if (hacia.sqrMagnitude < 0.01f) continue;
                // Ranged attackers must aim almost straight at this NPC (dot 0.92, roughly 23
                // degrees); melee ones only need to face within about 60 degrees.
                if (Vector3.Dot(otro.transform.forward, hacia.normalized) < (tira ? 0.92f : 0.5f)) continue;
                // Called only for candidates that passed every other check, so only those get a
                // memory slot.
                if (YaVisto(otro, t)) continue;
                if (d < mejorDist)
                {
                    mejorDist = d;
                    mejor = otro;
                    cuerpo = !tira;
                }
            }
            if (mejor != null) Reaccionar(mejor, cuerpo, t);
        }

        /// <summary>
        /// Remembers up to six attackers for AtaqueVistoExtra seconds. A known attacker still in
        /// its window has the window extended and returns true, so one long attack checked every
        /// 0.12 s stays seen until 0.3 s after it stops. Otherwise the first empty or expired slot
        /// is taken, or slot 0 when all six are busy, and false means a new attack.
        /// </summary>
        private bool YaVisto(Character c, float t)
        {
            int libre = -1;
            for (int i = 0; i < _vistos.Length; i++)
            {
                if (_vistos[i] == c && t < _vistoHasta[i])
                {
                    _vistoHasta[i] = t + AtaqueVistoExtra;
                    return true;
                }
                if (libre < 0 && (_vistos[i] == null || t >= _vistoHasta[i])) libre = i;
            }
            if (libre < 0) libre = 0;
            _vistos[libre] = c;
            _vistoHasta[libre] = t + AtaqueVistoExtra;
            return false;
        }

        /// <summary>
        /// Bows, crossbows and both magic skills count as ranged; anything without a current weapon
        /// counts as melee.
        /// </summary>
        private static bool UsaDistancia(Character c)
        {
            ItemDrop.ItemData arma = (c as Humanoid)?.GetCurrentWeapon();
            if (arma == null) return false;
            switch (arma.m_shared.m_skillType)
            {
                case Skills.SkillType.Bows:
                case Skills.SkillType.Crossbows:
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Nearest living enemy within 12 m (144 is 12 squared), skipping training dummies;
        /// distance is float.MaxValue and cuerpo false when none.
        /// </summary>
        private Character EnemigoCercano(out float distancia, out bool cuerpo)
        {
            Character mejor = null;
            float mejorDist = 144f;
            Vector3 yo = transform.position;
            var personajes = Character.GetAllCharacters();
            for (int i = 0; i < personajes.Count; i++)
            {
                Character otro = personajes[i];
                if (otro == null || otro == _h || otro.IsDead()) continue;
                float d = (otro.transform.position - yo).sqrMagnitude;
                // Testing distance first skips the enemy check for farther characters.
                if (d >= mejorDist || !BaseAI.IsEnemy(_h, otro) || Presas.EsMuneco(otro)) continue;
                mejorDist = d;
                mejor = otro;
            }
            distancia = mejor != null ? Mathf.Sqrt(mejorDist) : float.MaxValue;
            cuerpo = mejor != null && !UsaDistancia(mejor);
            return mejor;
        }

        /// <summary>
        /// Raises an event so that a failing subscriber is logged through AvisoUnaVez instead of
        /// breaking the combat tick.
        /// </summary>
        private void Avisar(Action<Character> evento, Character quien, string donde)
        {
            if (evento == null) return;
            try
            {
                evento(quien);
            }
            catch (Exception e)
            {
                AvisoUnaVez.Log(donde, e);
            }
        }

        /// <summary>
        /// Turns to face a point on the horizontal plane only; points almost straight above or
        /// below are ignored.
        /// </summary>
        private void MirarA(Vector3 punto)
        {
            Vector3 dir = punto - transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.01f) _h.SetLookDir(dir.normalized, 0f);
        }

        // ---- cuerpo a cuerpo: parar y esquivar ------------------------

        public bool Esquivando => Time.time < _esquivaHasta;

        internal Vector3 DireccionEsquiva => _dirEsquiva;

        /// <summary>
        /// Guard counts only inside its time window and while the NPC is neither attacking nor
        /// staggered.
        /// </summary>
        private bool GuardiaAlta(float t)
        {
            return t >= _guardiaDesde && t <= _guardiaHasta && !_h.InAttack() && !_h.IsStaggering();
        }

        /// <summary>
        /// Chooses guard, dodge or nothing for one new attack. Both start after the profile's
        /// reaction delay: guard opens a 0.9 s window, and dodge is only scheduled here and carried
        /// out later by CumplirEsquiva.
        /// </summary>
        private void Reaccionar(Character atacante, bool cuerpo, float t)
        {
            // No new reaction while busy, swimming, already dodging or with a dodge still pending.
            if (_h.InAttack() || _h.IsStaggering() || _h.IsSwimming() || Esquivando || _esquivaEn > 0f) return;
            Defensas(out bool arma, out bool escudo);
            ReaccionCombate cual = CombateRules.Reaccionar(Perfil, UnityEngine.Random.value, UnityEngine.Random.value,
                cuerpo, arma, escudo, t >= _esquivaLista);
            if (cual == ReaccionCombate.Guardia)
            {
                _guardiaDesde = t + Perfil.Reaccion;
                _guardiaHasta = _guardiaDesde + 0.9f;
                MirarA(atacante.transform.position);
            }
            else if (cual == ReaccionCombate.Esquiva)
            {
                _esquivaEn = t + Perfil.Reaccion;
                _esquivaDe = atacante;
            }
        }

        /// <summary>
        /// Keeps the blocking animation in step with the guard window and fires a scheduled
        /// counterattack when it is due.
        /// </summary>
        private void TicDefensa(float t)
        {
            bool alta = GuardiaAlta(t);
            if (alta != _poseGuardia) Pose(alta);
            if (_contraEn > 0f && t >= _contraEn) Contraatacar();
        }

        /// <summary>
        /// Sets the synced "blocking" animation bool and remembers it so the pose is only sent on
        /// change.
        /// </summary>
        private void Pose(bool alta)
        {
            _poseGuardia = alta;
            if (_anim != null) _anim.SetBool("blocking", alta);
        }

        /// <summary>
        /// Shield means a shield in the left hand; arma means a main-hand weapon that is neither
        /// unarmed, bow, crossbow nor magic.
        /// </summary>
        private void Defensas(out bool arma, out bool escudo)
        {
            ItemDrop.ItemData izquierda = Campos.ManoIzquierda(_h);
            escudo = izquierda != null && izquierda.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            ItemDrop.ItemData principal = _h.GetCurrentWeapon();
            Skills.SkillType skill = principal != null ? principal.m_shared.m_skillType : Skills.SkillType.None;
            arma = principal != null
                   && skill != Skills.SkillType.Unarmed
                   && skill != Skills.SkillType.Bows && skill != Skills.SkillType.Crossbows
                   && skill != Skills.SkillType.ElementalMagic && skill != Skills.SkillType.BloodMagic;
        }

        /// <summary>Lo que realmente se choca de frente.</summary>
        private ItemDrop.ItemData Bloqueador()
        {
            ItemDrop.ItemData izquierda = Campos.ManoIzquierda(_h);
            if (izquierda != null && izquierda.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                return izquierda;
            return _h.GetCurrentWeapon();
        }

        // ---- lo que pasa cuando te pegan ------------------------------

        internal bool AlRecibir(HitData hit)
        {
            // Return value decides whether the hit goes through: false cancels it, true lets it
            // pass, possibly with reduced damage. With no hit or while combat is off, it always
            // passes unchanged.
            if (hit == null || !Puede()) return true;
            Character atacante = hit.GetAttacker();
            float t = Time.time;
            if (atacante != null && atacante != _h && BaseAI.IsEnemy(_h, atacante))
                _golpeadoHasta = t + GolpeadoCombate;
            // While the dodge lasts, every hit that has an attacker is cancelled.
            if (Esquivando && atacante != null) return false;

            // Blocking needs an enemy attacker, a blockable hit, a raised guard and a hit
            // travelling against the NPC's facing, so it came from the front.
            if (atacante != null && atacante != _h && BaseAI.IsEnemy(_h, atacante) && hit.m_blockable
                && GuardiaAlta(t) && Vector3.Dot(hit.m_dir, transform.forward) < 0f && PuedeParar(atacante))
            {
                if (CombateRules.EsParry(Perfil, UnityEngine.Random.value))
                {
                    Parry(atacante, hit);
                    return false;
                }
                // A plain block only lowers damage, so the hit still passes below.
                Bloquear(hit);
            }
            // Toki scales all remaining damage: ToukiReduccion 0.3 leaves 70%.
            if (ToukiActivo) hit.m_damage.Modify(1f - Perfil.ToukiReduccion);
            return true;
        }

        /// <summary>
        /// A shield stops anything, while a weapon only parries melee attackers within RadioCuerpo.
        /// </summary>
        private bool PuedeParar(Character atacante)
        {
            Defensas(out bool arma, out bool escudo);
            bool cuerpo = (atacante.transform.position - transform.position).sqrMagnitude
                          <= RadioCuerpo * RadioCuerpo;
            return escudo || (arma && cuerpo && !UsaDistancia(atacante));
        }

        /// <summary>
        /// Extends the guard for 0.25 s, staggers a non-boss attacker away along the reversed hit
        /// direction, shows the parry to everyone and may schedule a counter 0.15 s later.
        /// </summary>
        private void Parry(Character atacante, HitData hit)
        {
            _guardiaHasta = Time.time + 0.25f;
            if (!atacante.IsBoss()) atacante.Stagger(-hit.m_dir);
            Efecto(1);
            if (CombateRules.Contraataca(Perfil, UnityEngine.Random.value))
            {
                _contraA = atacante;
                _contraEn = Time.time + 0.15f;
            }
            Avisar(Paro, atacante, "CombateNpc.Paro");
        }

        private void Bloquear(HitData hit)
        {
            ItemDrop.ItemData bloqueador = Bloqueador();
            // Block power grows with item quality: base 10, 5 per level and quality 3 give 10 + 2
            // × 5 = 20.
            float poder = bloqueador != null
                ? bloqueador.m_shared.m_blockPower +
                  Mathf.Max(0, bloqueador.m_quality - 1) * bloqueador.m_shared.m_blockPowerPerLevel
                : 0f;
            // Companions scale block power by their FactorVida, others by 1.
            float total = CombateRules.PoderBloqueo(Perfil, poder, _comp != null ? _comp.FactorVida : 1f);
            hit.m_damage.Modify(CombateRules.DanoTrasBloqueo(hit.GetTotalDamage(), total, out bool rompe));
            hit.m_pushForce *= 0.5f;
            Efecto(0);
            // A broken guard closes the window and staggers the NPC itself along the hit.
            if (rompe)
            {
                _guardiaHasta = -1f;
                _h.Stagger(hit.m_dir);
            }
        }

        /// <summary>
        /// One-shot: the schedule and target are cleared before any check, so a counter that cannot
        /// start is dropped.
        /// </summary>
        private void Contraatacar()
        {
            _contraEn = -1f;
            Character a = _contraA;
            _contraA = null;
            if (a == null || a.IsDead() || _h.InAttack() || _h.IsStaggering() || Esquivando) return;
            MirarA(a.transform.position);
            _h.StartAttack(a, false);
        }

        /// <summary>
        /// Called every frame, so a dodge begins and ends on time even between ticks.
        /// </summary>
        private void CumplirEsquiva(float t)
        {
            if (_esquivaHasta > 0f && t >= _esquivaHasta) TerminarEsquiva();
            if (_esquivaEn <= 0f || t < _esquivaEn) return;
            // The pending dodge is consumed here even if Esquivar then finds no way out.
            _esquivaEn = -1f;
            Esquivar(_esquivaDe, t);
        }

        /// <summary>
        /// Dodges sideways and slightly back from the attacker, trying a random side, then the
        /// other side, then straight back; if no route is clear, nothing happens.
        /// </summary>
        private void Esquivar(Character atacante, float t)
        {
            if (_h.InAttack() || _h.IsStaggering() || _h.IsSwimming() || !_h.IsOnGround()) return;
            Vector3 haciaEl = atacante != null
                ? atacante.transform.position - transform.position
                : transform.forward;
            haciaEl.y = 0f;
            haciaEl = haciaEl.sqrMagnitude > 0.01f ? haciaEl.normalized : transform.forward;
            // Cross with up gives the horizontal perpendicular; the sign picks the side at random.
            Vector3 lado = Vector3.Cross(Vector3.up, haciaEl) * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
            Vector3 dir;
            if (!RutaLibre(dir = (lado - haciaEl * 0.4f).normalized)
                && !RutaLibre(dir = (-lado - haciaEl * 0.4f).normalized)
                && !RutaLibre(dir = -haciaEl)) return;
            _dirEsquiva = dir;
            // The dodge lasts 0.4 s, and the next one may only be chosen after the profile's
            // EsperaEsquiva.
            _esquivaHasta = t + 0.4f;
            _esquivaLista = t + Perfil.EsperaEsquiva;
            _guardiaDesde = _guardiaHasta = -1f;
            _h.SetLookDir(dir, 0f);
            if (_anim != null) _anim.SetTrigger("dodge");
            Maniobrar();
        }

        /// <summary>
        /// Ends the dodge, releases movement unless a retreat or back-off still needs it, turns
        /// back to a living attacker and raises Esquivo.
        /// </summary>
        private void TerminarEsquiva()
        {
            _esquivaHasta = -1f;
            Character a = _esquivaDe;
            _esquivaDe = null;
            DejarDeManiobrar();
            if (a == null || a.IsDead()) return;
            MirarA(a.transform.position);
            Avisar(Esquivo, a, "CombateNpc.Esquivo");
        }

        /// <summary>
        /// A route is clear when no wall is hit within 4.1 m at 1 m height, ground exists 3.6 m
        /// ahead between 2 m above and 1.5 m below the feet, that ground is not more than 0.6 m
        /// under water level, and neither the end nor the midpoint is lava.
        /// </summary>
        private bool RutaLibre(Vector3 dir)
        {
            // Masks are looked up by layer name once and shared by all instances.
            if (_mascaraParedes < 0)
            {
                _mascaraParedes = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle");
                _mascaraSuelo = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
            }
            const float Alcance = 3.6f;
            Vector3 pies = transform.position;
            if (Physics.Raycast(pies + Vector3.up, dir, Alcance + 0.5f, _mascaraParedes)) return false;
            Vector3 destino = pies + dir * Alcance;
            return Physics.Raycast(destino + Vector3.up * 2f, Vector3.down, out RaycastHit suelo, 3.5f, _mascaraSuelo)
                   && !(ZoneSystem.instance != null && suelo.point.y < ZoneSystem.instance.m_waterLevel - 0.6f)
                   && CompaneroNpc.SinLava(destino)
                   && CompaneroNpc.SinLava(Vector3.Lerp(pies, destino, 0.5f));
        }

        private void Efecto(int tipo)
        {
            if (_view != null && _view.IsValid())
                _view.InvokeRPC(ZNetView.Everybody, RpcDefensa, tipo);
        }

        /// <summary>
        /// Runs on every peer; unknown effect codes are ignored. The effect appears 0.5 m in front
        /// of the body centre, and a parry also shows the Blocked damage text.
        /// </summary>
        private void RPC_Defensa(long remitente, int tipo)
        {
            if (_h == null || (tipo != EfectoBloqueo && tipo != EfectoParry)) return;
            Vector3 punto = _h.GetCenterPoint() + transform.forward * 0.5f;
            EfectosDefensa.Mostrar(tipo == EfectoParry, punto, transform.rotation);
            if (tipo == EfectoParry && DamageText.instance != null)
                DamageText.instance.ShowText(DamageText.TextType.Blocked, punto + Vector3.up * 0.5f, 0f, false);
        }

        // ---- tácticas de un jefe --------------------------------------

        public bool Replegado => _replegadoHasta > 0f;
        public bool ToukiActivo => Time.time < _tokiHasta;

        /// <summary>
        /// Runs once per tick in this order: retreat already running, retreat start, back-off
        /// running, back-off end, back-off start. Taunt and toki are checked afterwards on every
        /// tick.
        /// </summary>
        private void TicTactica(float t, Character objetivo)
        {
            float vida = _h.GetHealthPercentage();

            float dist; bool cuerpo;
            Character cerca = EnemigoCercano(out dist, out cuerpo);
            // An enemy closer than RadioCuerpo puts the NPC in combat even without an AI target.
            if (cerca != null && dist < RadioCuerpo) EnCombate = true;

            if (Replegado) SeguirRepliegue(t, vida, cerca, dist);
            else if (EnCombate && cerca != null && CombateRules.EmpiezaRepliegue(Perfil, vida, t, _repliegueListo))
                EmpezarRepliegue(t, cerca);
            else if (t < _recularHasta) _dirManiobra = Lejos(cerca);
            else if (_recularHasta > 0f)
            {
                _recularHasta = -1f;
                if (!Esquivando) DejarDeManiobrar();
            }
            else if (t >= _recularListo && cerca != null && !_h.InAttack() && CombateRules.Recula(Perfil, dist, cuerpo))
                EmpezarRecular(t, cerca, objetivo);

            Provocar(t);
            Toki(t, vida);
        }

        /// <summary>
        /// Flees for up to 6 s: clears guard and AI target, tells a companion to retreat as long,
        /// and registers the movement.
        /// </summary>
        private void EmpezarRepliegue(float t, Character cerca)
        {
            _replegadoDesde = t;
            _replegadoHasta = t + 6f;
            _guardiaDesde = _guardiaHasta = -1f;
            _mirarManiobra = null;
            _dirManiobra = DireccionRepliegue(cerca);
            _comp?.Replegarse(6f);
            Campos.ObjetivoIA(_ai) = null;
            Maniobrar();
        }

        private void SeguirRepliegue(float t, float vida, Character cerca, float dist)
        {
            // An enemy within 2.5 m only counts as catching up after the retreat has lasted 2.5 s.
            bool encima = cerca != null && dist < 2.5f && t - _replegadoDesde >= 2.5f;
            if (CombateRules.TerminaRepliegue(Perfil, vida, t, _replegadoHasta, encima))
            {
                TerminarRepliegue(t);
                return;
            }
            _dirManiobra = DireccionRepliegue(cerca);
        }

        /// <summary>
        /// Ending a retreat blocks the next one for 18 s.
        /// </summary>
        private void TerminarRepliegue(float t)
        {
            _replegadoHasta = -1f;
            _repliegueListo = t + 18f;
            _comp?.VolverAlCombate();
            DejarDeManiobrar();
        }

        /// <summary>Hacia su líder si lo sigue y no le cae del lado del enemigo; siempre donde no haya lava.</summary>
        private Vector3 DireccionRepliegue(Character enemigo)
        {
            Vector3 dir = Lejos(enemigo);
            Player lider = _comp != null && _comp.Siguiendo ? _comp.Lider : null;
            if (lider != null && !lider.IsDead())
            {
                Vector3 aElLider = lider.transform.position - transform.position;
                aElLider.y = 0f;
                // The leader is used only when farther than 3 m (9 is 3 squared) and not close to
                // the enemy's side relative to the escape direction.
                if (aElLider.sqrMagnitude > 9f
                    && Vector3.Dot(aElLider.normalized, -dir) < 0.6f)
                    dir = aElLider.normalized;
            }
            return SinLavaDelante(dir);
        }

        /// <summary>
        /// Horizontal direction away from the enemy; with no enemy or no separation, straight
        /// behind the NPC.
        /// </summary>
        private Vector3 Lejos(Character enemigo)
        {
            Vector3 dir = enemigo != null ? transform.position - enemigo.transform.position : -transform.forward;
            dir.y = 0f;
            return dir.sqrMagnitude > 0.01f ? dir.normalized : -transform.forward;
        }

        /// <summary>
        /// Probes 3 m ahead: straight, then 60 degrees one way, then the other, and finally the
        /// reverse direction without checking it.
        /// </summary>
        private Vector3 SinLavaDelante(Vector3 dir)
        {
            Vector3 pies = transform.position;
            if (CompaneroNpc.SinLava(pies + dir * 3f)) return dir;
            Vector3 derecha = Quaternion.Euler(0f, Rodeo, 0f) * dir;
            Vector3 izquierda = Quaternion.Euler(0f, -Rodeo, 0f) * dir;
            if (CompaneroNpc.SinLava(pies + derecha * 3f)) return derecha;
            if (CompaneroNpc.SinLava(pies + izquierda * 3f)) return izquierda;
            return -dir;
        }

        /// <summary>
        /// Backs off for 0.7 s while facing the target or nearest enemy; the next back-off may
        /// start 2.5 s after this one began.
        /// </summary>
        private void EmpezarRecular(float t, Character cerca, Character objetivo)
        {
            _recularHasta = t + 0.7f;
            _recularListo = t + 2.5f;
            _dirManiobra = SinLavaDelante(Lejos(cerca));
            _mirarManiobra = objetivo ?? cerca;
            Maniobrar();
        }

        /// <summary>
        /// Pulls enemies within the profile's taunt radius off allies that stand within 14 m and
        /// onto this NPC.
        /// </summary>
        private void Provocar(float t)
        {
            if (Perfil.RadioProvocar <= 0f || !EnCombate || Replegado || t < _provocarListo) return;
            int atraidos = 0;
            float radio2 = Perfil.RadioProvocar * Perfil.RadioProvocar;
            Vector3 centro = transform.position;
            var personajes = Character.GetAllCharacters();
            for (int i = 0; i < personajes.Count; i++)
            {
                Character otro = personajes[i];
                if (otro == null || otro.IsDead()) continue;
                if ((otro.transform.position - centro).sqrMagnitude > radio2) continue;
                if (!BaseAI.IsEnemy(_h, otro)) continue;
                MonsterAI ai = otro.GetComponent<MonsterAI>();
                Character su = ai != null ? ai.GetTargetCreature() : null;
                // Skips enemies with no target, already on this NPC, or chasing someone hostile to
                // this NPC.
                if (su == null || su == _h || BaseAI.IsEnemy(_h, su)) continue;
                if ((su.transform.position - centro).sqrMagnitude > RadioAliadoProvocar * RadioAliadoProvocar) continue;
                var view = otro.GetComponent<ZNetView>();
                // Only AI on objects this peer owns is retargeted.
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;
                Campos.ObjetivoIA(ai) = _h;
                atraidos++;
            }
            // Success waits the profile's EsperaProvocar; failure retries after 1.5 s. The chat
            // line appears only when someone was pulled.
            _provocarListo = t + (atraidos > 0 ? Perfil.EsperaProvocar : ReintentoProvocar);
            if (atraidos > 0 && Chat.instance != null)
                Chat.instance.SetNpcText(gameObject, Vector3.up * 2.2f, 20f, 2.5f,
                    _h.GetHoverName(), Tr.Get("core_npc_taunt_say"), false);
        }

        /// <summary>
        /// Toki burns for 20 s and turns off as soon as the NPC leaves combat.
        /// </summary>
        private void Toki(float t, float vida)
        {
            if (!ToukiActivo && CombateRules.EnciendeToki(Perfil, vida, EnCombate, t, _tokiListo))
            {
                _tokiHasta = t + 20f;
                // Cooldown counts from the end of the burn: 6 s for ToukiSiempre profiles,
                // otherwise the RadioDistancia value, 30 s.
                _tokiListo = _tokiHasta + (Perfil.ToukiSiempre ? 6f : RadioDistancia);
            }
            else if (ToukiActivo && !EnCombate)
                _tokiHasta = t;

            bool activo = ToukiActivo;
            // The visual is published only when the on/off state changes.
            if (activo == _tokiPublicado) return;
            _tokiPublicado = activo;
            // Rank 6 and above publish level 10, lower ranks level 6.
            PRIRONOR.Core.Vfx.ToukiVisual.Publicar(_h, activo ? 1f : 0f, activo, activo ? (Perfil.Rango >= 6 ? 10 : 6) : 0);
        }

        /// <summary>
        /// Stops toki at once and publishes off only if on was last published.
        /// </summary>
        private void ApagarToki()
        {
            _tokiHasta = -1f;
            if (!_tokiPublicado) return;
            _tokiPublicado = false;
            PRIRONOR.Core.Vfx.ToukiVisual.Publicar(_h, 0f, false, 0);
        }

        // ---- hacer lo que la táctica pide -----------------------------

        private readonly Character[] _vistos = new Character[6];
        private readonly float[] _vistoHasta = new float[6];
        /// <summary>
        /// Sentinels that differ from any real value, so the first ActualizarPerfil always builds
        /// the profile.
        /// </summary>
        private float _habilidadVista = -1f;
        private int _rangoVisto = -2;
        private int _rolVisto = -2;
        private float _guardiaDesde = -1f;
        private float _guardiaHasta = -1f;
        private float _esquivaEn = -1f;
        private float _esquivaHasta = -1f;
        private float _contraEn = -1f;
        private float _replegadoDesde = -1f;
        private float _replegadoHasta = -1f;
        private float _recularHasta = -1f;
        private float _tokiHasta = -1f;

        /// <summary>
        /// Registers this NPC so that Mover is used for its movement; Maniobrando keeps one entry
        /// per object.
        /// </summary>
        private void Maniobrar()
        {
            Maniobrando[gameObject] = this;
        }

        /// <summary>
        /// The entry stays while a dodge, retreat or back-off is still running; whichever ends last
        /// removes it.
        /// </summary>
        private void DejarDeManiobrar()
        {
            if (Esquivando || Replegado || Time.time < _recularHasta) return;
            Maniobrando.Remove(gameObject);
        }

        /// <summary>
        /// Applies the current maneuver and returns true; returns false and unregisters when the
        /// NPC is dead or combat is off.
        /// </summary>
        internal bool Mover()
        {
            if (_h == null || _h.IsDead() || !Puede())
            {
                Maniobrando.Remove(gameObject);
                return false;
            }
            // During a dodge the NPC keeps the registration, but no move or look direction is set.
            if (Esquivando) return true;
            // The AI target is cleared again every call, so it cannot take its target back during
            // the retreat.
            if (Replegado) Campos.ObjetivoIA(_ai) = null;
            _h.SetMoveDir(_dirManiobra);
            Campos.Corriendo(_h) = true;
            if (_mirarManiobra != null && !_mirarManiobra.IsDead()) MirarA(_mirarManiobra.transform.position);
            else _h.SetLookDir(_dirManiobra, 0f);
            return true;
        }

        /// <summary>
        /// Filled in Awake and emptied in OnDestroy; De reads it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Character, CombateNpc> PorPersonaje = new System.Collections.Generic.Dictionary<Character, CombateNpc>();
        internal static readonly System.Collections.Generic.Dictionary<GameObject, CombateNpc> Maniobrando = new System.Collections.Generic.Dictionary<GameObject, CombateNpc>();

        /// <summary>Rango y rol fijados desde fuera; con -1 se toman de la ficha.</summary>
        public int RangoFijo = -1;
        /// <summary>
        /// Checked by ActualizarPerfil at most every 2 s, so changes take effect on the next
        /// profile check.
        /// </summary>
        public int RolFijo = -1;

        /// <summary>
        /// Single instance for this NPC's life; CombateRules.Perfil overwrites its values.
        /// </summary>
        public PerfilCombate Perfil { get; } = new PerfilCombate();

        // Mascaras cacheadas: GetMask mira por nombre.
        private static int _mascaraParedes = -1;
        /// <summary>
        /// -1 means not looked up yet; RutaLibre fills both on first use.
        /// </summary>
        private static int _mascaraSuelo = -1;
    }
}
