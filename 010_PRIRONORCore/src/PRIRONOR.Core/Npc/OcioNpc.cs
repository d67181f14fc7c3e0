using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    public class OcioNpc : MonoBehaviour
    {
        /// <summary>
        /// Shared hit buffer for OverlapSphereNonAlloc; at most 96 colliders are seen per search,
        /// and further hits in the sphere are ignored.
        /// </summary>
        private static readonly Collider[] Cerca = new Collider[96];
        /// <summary>
        /// Seconds the leader must stay put before a pastime is picked, plus this NPC's random
        /// _retraso; with _retraso 3 the NPC starts after 15 s.
        /// </summary>
        private const float QuietoTras = 12f;
        private const float RadioBusqueda = 18f;
        /// <summary>
        /// Horizontal arrival distance to _sitio, compared squared (2.56) against the flattened
        /// offset.
        /// </summary>
        private const float Llegar = 1.6f;
        /// <summary>
        /// Leader drift that restarts the stillness timer; Orilla also reuses it as the highest
        /// ground above water accepted for a fishing spot.
        /// </summary>
        private const float MovimientoLider = 2.5f;
        private CompaneroNpc _comp;
        private Character _c;
        private Humanoid _h;
        private ZNetView _view;
        private ZSyncAnimation _anim;
        private MonsterAI _ai;
        /// <summary>
        /// Time the leader was first seen still at _liderQuieto; -1 forces the timer to restart on
        /// the next decision tick.
        /// </summary>
        private float _quietoDesde = -1f;
        /// <summary>
        /// Time at which the current pastime is dropped because the leader moved; -1 means no drop
        /// is scheduled, and Destino reports a target only then.
        /// </summary>
        private float _soltarEn = -1f;
        private Act _act;
        private Vector3 _sitio;
        private Vector3 _mirar;
        private Vector3 _liderQuieto;
        /// <summary>
        /// Stations and fires reserved by any instance; ElegirDesde adds the chosen one and
        /// Terminar removes it, so two NPCs never pick the same one.
        /// </summary>
        private static readonly HashSet<UnityEngine.Object> Ocupados = new HashSet<UnityEngine.Object>();
        private UnityEngine.Object _reserva;
        /// <summary>
        /// Every live instance, added in Awake and removed in OnDestroy; Pareja scans it in
        /// insertion order.
        /// </summary>
        private static readonly List<OcioNpc> Todos = new List<OcioNpc>();
        /// <summary>
        /// Chat partner, linked both ways; only the NPC that chose the chat gets Act.Charlar, and
        /// the partner just counts as paired.
        /// </summary>
        private OcioNpc _pareja;
        private bool _llego;
        /// <summary>
        /// Name of the emote currently held as a loop, or null when none is held.
        /// </summary>
        private string _bucle;
        private int _crafteo;
        /// <summary>
        /// Set only after Cana actually added and equipped a rod, so removal runs once.
        /// </summary>
        private bool _cana;
        private float _siguiente;
        /// <summary>
        /// Deadline both for reaching _sitio and for ending the pastime once there.
        /// </summary>
        private float _cambiarEn;
        private float _gestoEn;
        private float _retraso;
        /// <summary>
        /// Next time an anchored, free NPC may pick; 0 means not scheduled yet.
        /// </summary>
        private float _libreEn;
        /// <summary>
        /// Solos is the solo pool; only names also in Bucles are held as loops, so "challenge" is
        /// fired once.
        /// </summary>
        private static readonly string[] Solos = { "relax", "rest", "sit", "challenge", "kneel" };
        private static readonly string[] Bucles = { "sit", "rest", "relax", "kneel" };
        private static readonly string[] Charla = { "laugh", "shrug", "thumbsup", "toast", "challenge", "cheer" };

        private enum Act
        {
            Nada = 0,
            Trabajar = 1,
            Fuego = 2,
            Pescar = 3,
            Charlar = 4,
            Solo = 5,
            Patrullar = 6
        }

        public bool Vigia;

        public bool EsGuardia
        {
            // Guards drop work and fishing, get patrol weighted three times, and use "challenge"
            // instead of sitting emotes.
            get { return Vigia || (_comp != null && _comp.Anclado) || PersonalidadNpc.De(_c) == ArquetipoConducta.Marcial; }
        }

        private bool HayEnemigoCerca(float radio = 30f)
        {
            // Danger comes only from the companion's PeligroCombate flag; without a companion
            // component it is false.
            return _comp != null && _comp.PeligroCombate;
        }

        /// <summary>
        /// Animator changes are sent only by the owner; _bucle is cleared on every instance so the
        /// next Bucle call starts fresh.
        /// </summary>
        private void LimpiarEmotes()
        {
            if (EnRed)
            {
                _anim.SetBool("emote_sit", false);
                _anim.SetBool("emote_kneel", false);
                _anim.SetBool("emote_rest", false);
                _anim.SetBool("emote_relax", false);
                _anim.SetInt("crafting", 0);
                _anim.SetTrigger("emote_stop");
            }
            _bucle = null;
        }

        /// <summary>
        /// Caches components once; _h is null when the Character is not a Humanoid, which makes
        /// Cana a no-op.
        /// </summary>
        private void Awake()
        {
            _comp = GetComponent<CompaneroNpc>();
            _c = GetComponent<Character>();
            _h = _c as Humanoid;
            _view = GetComponent<ZNetView>();
            _anim = GetComponent<ZSyncAnimation>();
            _ai = GetComponent<MonsterAI>();
            // Random 0-8 s extra wait so a group of companions does not start idling in the same
            // tick.
            _retraso = Random.Range(0f, 8f);
            Todos.Add(this);
        }

        private void OnDestroy()
        {
            Terminar();
            Todos.Remove(this);
        }

        private bool EnRed
        {
            get { return _anim != null && _view != null && _view.IsValid() && _view.IsOwner(); }
        }

        public bool Activo
        {
            get { return _act != Act.Nada; }
        }

        private bool _descanso;
        private string _pendiente;

        public bool Descansa
        {
            get { return _descanso; }
        }

        public bool Ocupado
        {
            get { return _descanso || _act != Act.Nada; }
        }

        /// <summary>
        /// Turning rest off ends any pastime; turning it on keeps the current one, and the Descanso
        /// path takes over on the next tick. The stillness timer restarts in both cases.
        /// </summary>
        public void Descansar(bool si)
        {
            _descanso = si;
            if (!si && _act != Act.Nada) Terminar();
            _quietoDesde = -1f;
        }

        public bool Destino(out Vector3 p)
        {
            // p is assigned even when false; the target is valid only while a pastime is active
            // and no drop is scheduled.
            p = _sitio;
            return _act != Act.Nada && _soltarEn < 0f;
        }

        private void Update()
        {
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || _c == null || _comp == null || _c.IsDead())
                return;
            float t = Time.time;
            // Swimming is treated like danger, so no pastime runs in water.
            bool peligro = HayEnemigoCerca() || _c.IsSwimming();
            if (peligro)
            {
                _comp.InterrumpirSiHayPeligro();
                if (_act != Act.Nada) Terminar();
            }
            // Se queda quieto: frena en seco si la IA llegó a moverlo.
            else if (_act != Act.Nada && _llego)
            {
                Mantener();
            }

            // Everything below runs at most every 0.4 s; only danger handling and Mantener run
            // each frame.
            if (t < _siguiente) return;
            _siguiente = t + 0.4f;
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || _c == null || _comp == null || _c.IsDead())
                return;

            // Following the leader cancels rest mode.
            if (_comp.Siguiendo) _descanso = false;
            Player lider = _comp.Siguiendo ? _comp.Lider : null;
            if (_descanso) { Descanso(t, peligro); return; }
            // Apostado: anda suelto, trabaja y patrulla, pero no se va a
            // dormir por su cuenta: eso sólo pasa cuando se le pide.
            if (!_comp.Siguiendo && _comp.Anclado && !_comp.Sentado) { Libre(t, peligro); return; }
            // With no living leader, in danger, or while sitting, any pastime ends and the
            // stillness wait starts over.
            if (lider == null || lider.IsDead() || peligro || _comp.Sentado)
            {
                if (_act != Act.Nada) Terminar();
                _quietoDesde = -1f;
                return;
            }
            Vector3 posL = lider.transform.position;
            // Restarts when unset or when the leader moved more than 2.5 m (6.25 squared) from the
            // recorded spot; if a pastime is running, a drop is scheduled 0.6-3.5 s later.
            if (_quietoDesde < 0f || (posL - _liderQuieto).sqrMagnitude > MovimientoLider * MovimientoLider)
            {
                _liderQuieto = posL;
                _quietoDesde = t;
                // Hace algo por su cuenta pero se ha puesto en marcha: vuelve a la formación.
                if (_act != Act.Nada && _soltarEn < 0f)
                    _soltarEn = t + UnityEngine.Random.Range(0.6f, 3.5f);
            }

            // While a drop is pending, nothing else runs until Terminar clears it.
            if (_soltarEn >= 0f)
            {
                if (t >= _soltarEn) Terminar();
                return;
            }
            if (_act == Act.Nada)
            {
                if (t - _quietoDesde >= QuietoTras + _retraso) Elegir(lider);
                return;
            }
            // Starts on arrival; if _cambiarEn passes first, the pastime is abandoned, which
            // bounds unreachable spots.
            if (!_llego)
            {
                Vector3 d = _sitio - transform.position;
                d.y = 0f;
                if (d.sqrMagnitude < Llegar * Llegar)
                {
                    Empezar();
                }
                else if (t > _cambiarEn)
                {
                    Terminar();
                }
                return;
            }
            if (t >= _gestoEn) Gesto();
            if (t >= _cambiarEn)
            {
                Terminar();
                _retraso = UnityEngine.Random.Range(0f, 4f);
                // Backdating by QuietoTras leaves only the new _retraso to wait, so with _retraso
                // 2 the next pick comes about 2 s later if the leader stays still.
                _quietoDesde = t - QuietoTras; // busca otra cosa sin hacer cola
            }
        }

        /// <summary>
        /// Rest mode picks around the NPC's own position in calm mode and skips all leader checks;
        /// after each pastime ends, it picks again on the next tick.
        /// </summary>
        private void Descanso(float t, bool peligro)
        {
            if (peligro) { if (_act != Act.Nada) Terminar(); return; }
            if (_act == Act.Nada)
            {
                ElegirDesde(transform.position, true);
                return;
            }
            if (!_llego)
            {
                Vector3 d = _sitio - transform.position;
                d.y = 0f;
                if (d.sqrMagnitude < Llegar * Llegar) Empezar();
                else if (t > _cambiarEn) Terminar();
                return;
            }
            if (t >= _gestoEn) Gesto();
            if (t >= _cambiarEn) Terminar();
        }

        // Durante la jornada de día, el que no sigue se mueve por sus cosas.
        private void Libre(float t, bool peligro)
        {
            // Danger ends the pastime and delays the next pick by 2-5 s.
            if (peligro) { if (_act != Act.Nada) Terminar(); _libreEn = t + UnityEngine.Random.Range(2f, 5f); return; }
            if (_act == Act.Nada)
            {
                // The first pick is scheduled 1-8 s ahead.
                if (_libreEn <= 0f) _libreEn = t + UnityEngine.Random.Range(1f, 8f);
                // Centred on the anchor rather than the current position, so the NPC keeps
                // circling its post.
                if (t >= _libreEn) ElegirDesde(_comp.Ancla, false);
                return;
            }
            if (!_llego)
            {
                Vector3 d = _sitio - transform.position;
                d.y = 0f;
                if (d.sqrMagnitude < Llegar * Llegar) Empezar();
                else if (t > _cambiarEn) { Terminar(); _libreEn = t + 1f; }
                return;
            }
            if (t >= _gestoEn) Gesto();
            if (t >= _cambiarEn) { Terminar(); _libreEn = t + UnityEngine.Random.Range(2f, 6f); }
        }

        private void Elegir(Player lider)
        {
            ElegirDesde(lider.transform.position, false);
        }

        /// <summary>
        /// Builds a list of candidate pastimes and picks one at random. For example, a guard with a
        /// burning fire in range but no shore or partner gets Fuego, Solo and Patrullar three
        /// times, so it patrols 3 times in 5. calm (tranquilo) removes work, chat and patrol and
        /// shortens solo walks.
        /// </summary>
        private void ElegirDesde(Vector3 centro, bool tranquilo)
        {
            // Si hay enemigos cerca no hay a dónde: que estén atentos.
            if (HayEnemigoCerca(35f))
            {
                // No pastime is set, and Libre waits 3-6 s before trying again.
                _libreEn = Time.time + UnityEngine.Random.Range(3f, 6f);
                return;
            }
            // En duelo: se queda sentado, apático y mirando al sepulcro.
            var mem = GetComponent<MemoriaEmocionalNpc>();
            // A mourning NPC goes 1.8 m from where the other fell, faces that spot, and stays
            // until the mourning state expires.
            if (mem != null && mem.Estado == EstadoEmocional.DeLuto)
            {
                _act = Act.Solo;
                _llego = false;
                _cambiarEn = mem.ExpiracionEstado;
                Vector3 ladoDuelo = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * 1.8f;
                _sitio = mem.PosicionCaido + ladoDuelo;
                _mirar = mem.PosicionCaido;
                return;
            }
            List<Act> v = new List<Act>(4);
            CraftingStation mesa = null;
            Fireplace fuego = null;
            // Candidates come from colliders within 18 m of centro, but the nearest station and
            // fire are measured from the NPC itself.
            int n = Physics.OverlapSphereNonAlloc(centro, RadioBusqueda, Cerca);
            float dm = float.MaxValue, df = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Collider col = Cerca[i];
                // Skips destroyed colliders left in the shared buffer.
                if (!col) continue;
                CraftingStation m = col.GetComponentInParent<CraftingStation>();
                if (m != null && !Ocupados.Contains(m))
                {
                    float dd = (m.transform.position - transform.position).sqrMagnitude;
                    if (dd < dm) { dm = dd; mesa = m; }
                }
                Fireplace f = col.GetComponentInParent<Fireplace>();
                if (f != null && ArdeSeguro(f) && !Ocupados.Contains(f))
                {
                    float df2 = (f.transform.position - transform.position).sqrMagnitude;
                    if (df2 < df) { df = df2; fuego = f; }
                }
            }
            if (mesa != null) v.Add(Act.Trabajar);
            if (fuego != null) v.Add(Act.Fuego);
            Vector3 punto;
            if (Orilla(centro, out punto)) v.Add(Act.Pescar);
            OcioNpc charla = tranquilo ? null : Pareja();
            if (charla != null) v.Add(Act.Charlar);
            // Solo is always added and never removed, so v is never empty at the random pick.
            v.Add(Act.Solo);
            if (EsGuardia && !tranquilo)
            {
                v.Add(Act.Patrullar);
                v.Add(Act.Patrullar);
                v.Add(Act.Patrullar);
            }
            if (tranquilo) v.Remove(Act.Trabajar);
            if (PersonalidadNpc.De(_c) == ArquetipoConducta.Solemne) { v.Remove(Act.Trabajar); v.Remove(Act.Pescar); }
            if (EsGuardia) { v.Remove(Act.Trabajar); v.Remove(Act.Pescar); }
            // The integer Random.Range excludes the upper bound, so every index is valid.
            Act a = v[Random.Range(0, v.Count)];
            _llego = false;
            // Default deadline of 25-50 s; patrol overrides it with 18-35 s.
            _cambiarEn = Time.time + UnityEngine.Random.Range(25f, 50f);
            switch (a)
            {
                case Act.Trabajar:
                    _reserva = mesa;
                    // Stands 1.4 m in front of the station along its forward axis.
                    Vector3 al = mesa.transform.position + mesa.transform.forward * 1.4f;
                    _sitio = al;
                    _mirar = mesa.transform.position;
                    _crafteo = mesa.m_useAnimation;
                    break;
                case Act.Fuego:
                    _reserva = fuego;
                    // Picks a random point on a 2.2 m circle around the fire.
                    Vector3 lado = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * 2.2f;
                    _sitio = fuego.transform.position + lado;
                    _mirar = fuego.transform.position;
                    break;
                case Act.Pescar:
                    _sitio = punto;
                    // Faces 5 m further out along the line from centro through the shore point,
                    // toward the water.
                    _mirar = punto + (punto - centro).normalized * 5f;
                    break;
                case Act.Charlar:
                    // The spot is 1.1 m from the midpoint on this NPC's side; at 4 m apart that is
                    // 0.9 m from where it stands.
                    _pareja = charla;
                    charla._pareja = this;
                    Vector3 medio = (transform.position + charla.transform.position) * 0.5f;
                    Vector3 lados = transform.position - charla.transform.position;
                    lados.y = 0f;
                    // If the two NPCs overlap, it falls back to world right so normalized is
                    // defined.
                    if (lados.sqrMagnitude < 0.01f) lados = Vector3.right;
                    _sitio = medio + lados.normalized * 1.1f;
                    _mirar = charla.transform.position;
                    break;
                case Act.Patrullar:
                    {
                        float lejos = EsGuardia ? UnityEngine.Random.Range(4f, 8f) : UnityEngine.Random.Range(3f, 6f);
                        Vector3 dirP = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                        Vector3 ruta = centro + dirP * lejos;
                        // Snaps to ground only when the ground is more than 0.2 above water,
                        // otherwise it keeps centro's height.
                        if (ZoneSystem.instance != null)
                        {
                            float sueloP = ZoneSystem.instance.GetGroundHeight(ruta);
                            if (sueloP > ZoneSystem.instance.m_waterLevel + 0.2f) ruta.y = sueloP;
                        }
                        _sitio = ruta;
                        _mirar = _sitio + dirP * 10f;
                        _cambiarEn = Time.time + UnityEngine.Random.Range(18f, 35f);
                        break;
                    }
                default:
                    {
                        // Guards go 4-7 m, calm NPCs 0.5-2 m, others 2-5 m.
                        float lejos = EsGuardia ? UnityEngine.Random.Range(4f, 7f) : tranquilo ? UnityEngine.Random.Range(0.5f, 2f) : UnityEngine.Random.Range(2f, 5f);
                        Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * lejos;
                        Vector3 destino = centro + dir;
                        if (ZoneSystem.instance != null)
                        {
                            float suelo = ZoneSystem.instance.GetGroundHeight(destino);
                            if (suelo > ZoneSystem.instance.m_waterLevel + 0.2f) destino.y = suelo;
                        }
                        _sitio = destino;
                        // Faces further along the same direction, away from centro.
                        _mirar = _sitio + dir;
                        break;
                    }
            }
            // The reservation is kept until Terminar removes it.
            if (_reserva != null) Ocupados.Add(_reserva);
            _act = a;
        }

        private OcioNpc Pareja()
        {
            foreach (OcioNpc o in Todos)
            {
                if (o == this || o == null || o._comp == null) continue;
                if (o._comp.LiderId != _comp.LiderId || o._act != Act.Nada || o._pareja != null) continue;
                if ((o.transform.position - transform.position).sqrMagnitude < 100f && !o._c.IsDead())
                    return o;
            }
            return null;
        }

        /// <summary>
        /// Scans 12 directions 30° apart at 3, 6, 9, 12 and 15 m and returns the first point whose
        /// ground is 0.2-2.5 above water while the ground 3 m further on is more than 0.6 below
        /// water. For example, ground at water+1 at 3 m and water-1 at 6 m is accepted at 3 m.
        /// </summary>
        private static bool Orilla(Vector3 centro, out Vector3 punto)
        {
            punto = Vector3.zero;
            if (ZoneSystem.instance == null) return false;
            float nivel = ZoneSystem.instance.m_waterLevel;
            for (int i = 0; i < 12; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
                for (float d = 3f; d <= 15f; d += 3f)
                {
                    Vector3 p = centro + dir * d;
                    float suelo = ZoneSystem.instance.GetGroundHeight(p);
                    if (suelo <= nivel + 0.2f || suelo > nivel + MovimientoLider) continue;
                    float aguaDetras = ZoneSystem.instance.GetGroundHeight(p + dir * 3f);
                    if (aguaDetras < nivel - 0.6f)
                    {
                        p.y = suelo;
                        punto = p;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs once on arrival: faces _mirar, starts the act's animation, and schedules the first
        /// gesture 6-14 s later.
        /// </summary>
        private void Empezar()
        {
            _llego = true;
            Mirar(_mirar);
            switch (_act)
            {
                case Act.Trabajar:
                    if (_anim != null) _anim.SetInt("crafting", _crafteo);
                    break;
                case Act.Fuego:
                    // El guardia no se sienta a dar calor: vigila alrededor.
                    if (EsGuardia) Bucle("challenge");
                    else Bucle(UnityEngine.Random.value < 0.5f ? "kneel" : "sit");
                    break;
                case Act.Pescar:
                    // The rod is equipped before sitting; Terminar removes it through Cana(false).
                    Cana(true);
                    Bucle("sit");
                    break;
                case Act.Charlar:
                    if (_pareja != null) Mirar(_pareja.transform.position);
                    break;
                case Act.Solo:
                    string gesto;
                    var mem = GetComponent<MemoriaEmocionalNpc>();
                    // Mourning kneels, guards and Solemne NPCs use challenge, resting NPCs sit
                    // (50%), rest (25%) or relax (25%), and the rest draw from Solos.
                    if (mem != null && mem.Estado == EstadoEmocional.DeLuto) gesto = "kneel";
                    else gesto = EsGuardia ? "challenge"
                                 : PersonalidadNpc.De(_c) == ArquetipoConducta.Solemne ? "challenge"
                                 : _descanso
                                 ? (UnityEngine.Random.value < 0.5f ? "sit" : UnityEngine.Random.value < 0.5f ? "rest" : "relax")
                                 : Solos[UnityEngine.Random.Range(0, Solos.Length)];
                    // Names in Bucles are held as loops; others are fired once.
                    if (System.Array.IndexOf(Bucles, gesto) >= 0) Bucle(gesto);
                    else Uno(gesto);
                    break;
                case Act.Patrullar:
                    break;
            }
            _gestoEn = Time.time + UnityEngine.Random.Range(6f, 14f);
        }

        private void Gesto()
        {
            // Default gap of 8-16 s; the cases below may shorten it.
            _gestoEn = Time.time + UnityEngine.Random.Range(8f, 16f);
            switch (_act)
            {
                case Act.Pescar:
                    // 35% chance to drop the sit loop for a one-shot cheer; Mantener restores sit
                    // about 2.4 s later through _pendiente.
                    if (Random.value < 0.35f)
                    {
                        Bucle(null);
                        Uno(Random.value < 0.5f ? "cheer" : "thumbsup");
                        _gestoEn = Time.time + 2.5f;
                        _act = Act.Pescar;
                        RetomarTras("sit");
                    }
                    break;
                case Act.Fuego:
                    // 30% chance to toast, falling back to challenge when the personality
                    // disallows toasting.
                    if (Random.value < 0.3f) Uno(PersonalidadNpc.PermiteGesto(_c, "toast") ? "toast" : "challenge");
                    break;
                case Act.Charlar:
                    if (_pareja != null)
                    {
                        Mirar(_pareja.transform.position);
                        string g = Charla[Random.Range(0, Charla.Length)];
                        // Disallowed gestures fall back to "challenge".
                        if (!PersonalidadNpc.PermiteGesto(_c, g)) g = "challenge";
                        Uno(g);
                        _gestoEn = Time.time + Random.Range(3f, 6f);
                    }
                    break;
                case Act.Patrullar:
                    // Mira alrededor: gira la cara aunque siga andando.
                    Vector3 hacia = transform.position - _comp.Ancla;
                    hacia.y = 0f;
                    if (hacia.sqrMagnitude < 0.25f) hacia = transform.forward;
                    Vector3 giro = Quaternion.Euler(0f, Random.Range(-70f, 70f), 0f) * hacia.normalized;
                    Mirar(transform.position + giro * 10f);
                    _gestoEn = Time.time + Random.Range(3f, 7f);
                    break;
                case Act.Solo:
                    // Solo gestures fire only when no loop is held, so sit or rest is not broken.
                    if (_bucle == null)
                    {
                        string g = Solos[Random.Range(0, Solos.Length)];
                        if (!PersonalidadNpc.PermiteGesto(_c, g)) g = "challenge";
                        Uno(g);
                    }
                    break;
            }
        }

        private void RetomarTras(string bucle)
        {
            // Stored for Mantener, which applies it once the short gesture window has passed.
            _pendiente = bucle;
        }

        // Mientras no se mueve, el jugador no le puede forzar el paso.
        private void Mantener()
        {
            // Zeroes movement every frame while at the spot, so the AI cannot walk the NPC off.
            _c.SetMoveDir(Vector3.zero);
            // Fires 0.1 s before _gestoEn and then pushes the next gesture 8-16 s ahead.
            if (_pendiente != null && Time.time >= _gestoEn - 0.1f)
            {
                Bucle(_pendiente);
                _pendiente = null;
                _gestoEn = Time.time + UnityEngine.Random.Range(8f, 16f);
            }
        }

        private void Bucle(string e)
        {
            // A non-owner only records the name, keeping _bucle in step.
            if (!EnRed) { _bucle = e; return; }
            // Any previous loop is cleared first, so only one loop emote is active; passing null
            // just clears.
            if (_bucle != null) LimpiarEmotes();
            _bucle = e;
            if (e == null) return;
            // "sit" is driven by a bool; the other loops are started with a trigger.
            if (e == "sit") _anim.SetBool("emote_sit", true);
            else _anim.SetTrigger("emote_" + e);
        }

        private void Uno(string e)
        {
            // Loop names go through Bucle so they are tracked and cleared later.
            if (OcioRules.EsBucle(e)) { Bucle(e); return; }
            if (EnRed) _anim.SetTrigger("emote_" + e);
        }

        /// <summary>
        /// Turns instantly on the horizontal plane and ignores targets closer than 0.1 m.
        /// </summary>
        private void Mirar(Vector3 p)
        {
            Vector3 d = p - transform.position;
            d.y = 0f;
            if (d.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.LookRotation(d.normalized);
                _c.SetLookDir(d.normalized, 0f);
            }
        }

        private void Cana(bool si)
        {
            // No-op when the state already matches or the character is not a Humanoid.
            if (_h == null || si == _cana) return;
            var inv = _h.GetInventory();
            if (si)
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("FishingRod") : null;
                ItemDrop idp = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (idp == null || inv == null) return;
                // Uses a clone of the prefab's item data; _cana stays false if the inventory
                // refuses the item.
                var it = idp.m_itemData.Clone();
                it.m_dropPrefab = prefab;
                if (!inv.AddItem(it)) return;
                _h.EquipItem(it, false);
                _cana = true;
            }
            else
            {
                // Cleared before the inventory check, so a missing inventory cannot leave it stuck
                // true.
                _cana = false;
                if (inv == null) return;
                // Iterates a copy so removing rods does not disturb the enumeration; every item
                // whose drop prefab is named FishingRod is removed.
                foreach (var it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    if (it.m_dropPrefab != null && it.m_dropPrefab.name == "FishingRod")
                    {
                        _h.UnequipItem(it, false);
                        inv.RemoveItem(it);
                    }
                }
                var mocha = GetComponent<MochilaNpc>();
                // Re-equips the gear derived from the NPC's backpack trade, tier, seed and role.
                if (mocha != null) ArmaNpc.Empunar(_h, Skills.SkillType.None, MochilaRules.Equipo(mocha.Oficio, mocha.TierEquipo, SemillaNpc.De(_view.GetZDO()), RolNpc.Elegido(_view.GetZDO())));
            }
        }

        private static bool ArdeSeguro(Fireplace f)
        {
            // False for a null fire, a missing or invalid network view, or any exception thrown by
            // IsBurning.
            if (f == null) return false;
            var view = f.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            try { return f.IsBurning(); }
            catch { return false; }
        }

        /// <summary>
        /// Can be called when already idle; each step tolerates the empty state.
        /// </summary>
        private void Terminar()
        {
            if (_act == Act.Trabajar && EnRed) _anim?.SetInt("crafting", 0);
            LimpiarEmotes();
            _pendiente = null;
            Cana(false);
            if (_reserva != null) Ocupados.Remove(_reserva);
            _reserva = null;
            // Clears the partner's link only if it still points back here.
            if (_pareja != null && _pareja._pareja == this) _pareja._pareja = null;
            _pareja = null;
            _act = Act.Nada;
            _llego = false;
            _soltarEn = -1f;
        }

        public void InterrumpirParaCombate()
        {
            // Also restarts the stillness wait and holds free-roaming picks for 3 s.
            Terminar();
            _quietoDesde = -1f;
            _libreEn = Time.time + 3f;
        }
    }
}
