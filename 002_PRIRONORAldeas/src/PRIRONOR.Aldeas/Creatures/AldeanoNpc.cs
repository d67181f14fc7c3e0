/*
 * Drives a villager NPC through a daily routine of working, gathering in a plaza, sleeping and
 * fleeing. Awake caches components, makes the villager part of the Players faction and reads or
 * derives its role from the ZDO; Start then fixes its home, work and plaza points. On the network
 * owner only, Update runs every half second: Evaluar picks a state from threats and the day
 * fraction, then Ejecutar acts on it. Ejecutar first undoes the sleep or work state being left,
 * then moves and animates for the new one. All instances share a static bed reservation set and a
 * collider buffer, and LateUpdate pins a lying villager to its bed.
 */
using System.Collections.Generic;
using PRIRONOR.Core.Npc;
using UnityEngine;

namespace PRIRONOR.Aldeas.Creatures
{
    /// <summary>
    /// The numeric order matters: roles are derived as a number from 0 to 3, clamped to that range
    /// and cast back, and the fallback work point is rotated by the role's index times 60 degrees.
    /// </summary>
    public enum RolAldeano
    {
        Granjero,
        Lenador,
        Posadera,
        Anciano,
    }

    /// <summary>
    /// Huyendo overrides the time-based states whenever Evaluar sees a threat.
    /// </summary>
    public enum EstadoRutina
    {
        Trabajar,
        PlazaAtardecer,
        DormirNoche,
        Huyendo,
    }

    public class AldeanoNpc : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys under which the role and the three points are stored, so later loads reuse the
        /// same values.
        /// </summary>
        private const string ZdoRol = "mt_aldeano_rol";
        private const string ZdoCasa = "mt_aldeano_casa";
        private const string ZdoTrabajo = "mt_aldeano_trabajo";
        private const string ZdoPlaza = "mt_aldeano_plaza";

        /// <summary>
        /// Llegar is the horizontal distance at which Ir counts as arrived, RadioCama is the search
        /// radius around home for beds, and EsperaCama is how many seconds the villager walks
        /// toward a bed before lying down anyway. EsperaCama is also reused as the AI view and hear
        /// range and as the danger radius.
        /// </summary>
        private const float Llegar = 3.2f;
        private const float RadioCama = 14f;
        private const float EsperaCama = 25f;

        public RolAldeano Rol;
        public EstadoRutina Estado;

        private Character _character;
        private Humanoid _humanoid;
        private MonsterAI _ai;
        private ZNetView _nview;
        private ZSyncAnimation _anim;
        private Rigidbody _body;

        private Vector3 _posCasa;
        private Vector3 _posTrabajo;
        private Vector3 _posPlaza;
        private bool _puntosIniciados;
        /// <summary>
        /// Helper object that the AI follows as a movable target. Ir creates it on first use and
        /// OnDestroy destroys it.
        /// </summary>
        private GameObject _punto;

        /// <summary>
        /// _siguienteGesto is one shared timer for plaza, work and night-sitting gestures, so
        /// switching state can delay the first gesture of the new state.
        /// </summary>
        private float _siguienteChequeo;
        private float _siguienteGesto;
        /// <summary>
        /// Negative means the villager has not yet started walking toward a bed.
        /// </summary>
        private float _haciaCamaDesde = -1f;
        /// <summary>
        /// Starts at -1 so the first thanks is never blocked.
        /// </summary>
        private float _agradecimientoEn = -1f;

        /// <summary>
        /// _herramientaEquipada holds the prefab name currently in hand, and _bucle holds the
        /// looping emote now playing, or null when there is none.
        /// </summary>
        private string _herramientaEquipada;
        private string _bucle;
        private bool _trabajando;
        private bool _estabaHuyendo;
        private Transform _cama;
        private bool _acostado;

        // Una cama no puede ocuparla dos vecinos a la vez: la reserva dura mientras alguien vaya hacia ella o duerma.
        private static readonly HashSet<Transform> CamasOcupadas = new HashSet<Transform>();
        /// <summary>
        /// Buffer shared by every villager for overlap queries. The buffer holds 64 entries, so
        /// colliders beyond 64 are not seen.
        /// </summary>
        private static readonly Collider[] Cerca = new Collider[64];

        /// <summary>
        /// LeerRol runs last because it needs _nview. The view and hear range are set to EsperaCama
        /// so the AI notices threats at the same distance that Presas.EnPeligro is given.
        /// </summary>
        private void Awake()
        {
            _character = GetComponent<Character>();
            _humanoid = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            _nview = GetComponent<ZNetView>();
            _anim = GetComponent<ZSyncAnimation>();
            _body = GetComponent<Rigidbody>();
            if (_character != null)
            {
                _character.m_faction = Character.Faction.Players;
            }
            if (_ai != null)
            {
                _ai.m_attackPlayerObjects = false;
                _ai.m_viewRange = EsperaCama;
                _ai.m_hearRange = EsperaCama;
            }
            if (GetComponent<ArbitroIntencionNpc>() == null)
            {
                gameObject.AddComponent<ArbitroIntencionNpc>();
            }
            LeerRol();
        }

        private void Start()
        {
            InicializarPuntos();
            ActualizarFicha();
        }

        private void OnDestroy()
        {
            Levantarse();
            if (_punto != null)
            {
                Object.Destroy(_punto);
            }
        }

        /// <summary>
        /// Returns null when there is no view or the view is invalid, and callers then skip reading
        /// and writing persisted values.
        /// </summary>
        private ZDO Zdo()
        {
            return _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
        }

        /// <summary>
        /// Animation calls need both the synced animator and a valid view. When this is false,
        /// Bucle only records the emote name.
        /// </summary>
        private bool EnRed
        {
            get { return _anim != null && _nview != null && _nview.IsValid(); }
        }

        /// <summary>
        /// -1 marks a role that was never stored. The role is derived as the absolute value of the
        /// seed modulo 4; for example, a seed of -7 gives 7 % 4 = 3, which is Anciano. Only the
        /// owner writes the result back. The clamp keeps any stored value outside 0 to 3 inside the
        /// enum.
        /// </summary>
        private void LeerRol()
        {
            ZDO zdo = Zdo();
            if (zdo == null)
            {
                return;
            }
            int rol = zdo.GetInt(ZdoRol, -1);
            if (rol < 0)
            {
                rol = Mathf.Abs(SemillaNpc.De(zdo)) % 4;
                if (_nview.IsOwner())
                {
                    zdo.Set(ZdoRol, rol);
                }
            }
            Rol = (RolAldeano)Mathf.Clamp(rol, 0, 3);
        }

        /// <summary>
        /// A stored home of exactly Vector3.zero is treated as "nothing stored". The fallback puts
        /// home at the spawn position, work 5 m away along forward turned by the role's index times
        /// 60 degrees (Granjero 0, Lenador 60, Posadera 120, Anciano 180), and the plaza 10 m back.
        /// The flag keeps points already given by ConfigurarSitios from being overwritten when
        /// Start runs.
        /// </summary>
        private void InicializarPuntos()
        {
            if (_puntosIniciados)
            {
                return;
            }
            ZDO zdo = Zdo();
            Vector3 donde = transform.position;
            if (zdo != null && zdo.GetVec3(ZdoCasa, Vector3.zero) != Vector3.zero)
            {
                _posCasa = zdo.GetVec3(ZdoCasa, donde);
                _posTrabajo = zdo.GetVec3(ZdoTrabajo, donde);
                _posPlaza = zdo.GetVec3(ZdoPlaza, donde);
            }
            else
            {
                _posCasa = donde;
                _posTrabajo = donde + Quaternion.Euler(0f, (int)Rol * 60f, 0f) * Vector3.forward * 5f;
                _posPlaza = donde + Vector3.back * 10f;
                if (zdo != null && _nview.IsOwner())
                {
                    zdo.Set(ZdoCasa, _posCasa);
                    zdo.Set(ZdoTrabajo, _posTrabajo);
                    zdo.Set(ZdoPlaza, _posPlaza);
                }
            }
            _puntosIniciados = true;
        }

        /// <summary>Los puntos que reparte la aldea: casa propia, sitio de trabajo y una esquina de plaza.</summary>
        public void ConfigurarSitios(Vector3 casa, Vector3 trabajo, Vector3 plaza, RolAldeano rol)
        {
            Rol = rol;
            _posCasa = casa;
            _posTrabajo = trabajo;
            _posPlaza = plaza;
            _puntosIniciados = true;
            ZDO zdo = Zdo();
            if (zdo != null && _nview.IsOwner())
            {
                zdo.Set(ZdoRol, (int)rol);
                zdo.Set(ZdoCasa, _posCasa);
                zdo.Set(ZdoTrabajo, _posTrabajo);
                zdo.Set(ZdoPlaza, _posPlaza);
            }
            ActualizarFicha();
        }

        /// <summary>
        /// The job title is always replaced by the translation for the current role. The name is
        /// filled only when it is empty, so a name already present is kept even if the role
        /// changes. The game character's m_name copies whichever name results.
        /// </summary>
        private void ActualizarFicha()
        {
            FichaNpc ficha = FichaNpc.De(gameObject);
            string cargo = Rol == RolAldeano.Granjero ? "aldeas_cargo_granjero"
                : Rol == RolAldeano.Lenador ? "aldeas_cargo_lenador"
                : Rol == RolAldeano.Posadera ? "aldeas_cargo_posadera"
                : "aldeas_cargo_anciano";
            ficha.Cargo = PRIRONOR.Core.I18n.Tr.Get(cargo);
            string nombre = Rol == RolAldeano.Granjero ? "aldeas_nombre_granjero"
                : Rol == RolAldeano.Lenador ? "aldeas_nombre_lenador"
                : Rol == RolAldeano.Posadera ? "aldeas_nombre_posadera"
                : "aldeas_nombre_anciano";
            if (string.IsNullOrEmpty(ficha.Nombre))
            {
                ficha.Nombre = PRIRONOR.Core.I18n.Tr.Get(nombre);
            }
            if (_character != null)
            {
                _character.m_name = ficha.Nombre;
            }
        }

        /// <summary>
        /// Only the owner decides and moves, at most twice per second. Evaluar must run before
        /// Ejecutar, because Ejecutar acts on the Estado that Evaluar has just set.
        /// </summary>
        private void Update()
        {
            if (_character == null || _character.IsDead() || _ai == null)
            {
                return;
            }
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            if (Time.time < _siguienteChequeo)
            {
                return;
            }
            _siguienteChequeo = Time.time + 0.5f;
            Evaluar();
            Ejecutar();
        }

        /// <summary>
        /// Runs after movement each frame while the villager is lying down, snapping it to the bed.
        /// Gravity is turned off and velocity zeroed so physics cannot slide the body off the bed.
        /// </summary>
        private void LateUpdate()
        {
            if (!_acostado || _cama == null)
            {
                return;
            }
            transform.position = _cama.position;
            transform.rotation = _cama.rotation;
            if (_body != null)
            {
                _body.useGravity = false;
                _body.linearVelocity = Vector3.zero;
            }
            _character.SetMoveDir(Vector3.zero);
        }

        /// <summary>
        /// A threat is either an AI target or danger reported by Presas within EsperaCama.
        /// </summary>
        private void Evaluar()
        {
            bool atacado = _ai.GetTargetCreature() != null || Presas.EnPeligro(_character, EsperaCama);
            if (atacado)
            {
                Estado = EstadoRutina.Huyendo;
                _estabaHuyendo = true;
                return;
            }
            // The 30 s cooldown starts when flight ends, even if no player is within 8 m, so that
            // window passes without any thanks.
            if (_estabaHuyendo)
            {
                _estabaHuyendo = false;
                // Solo da las gracias si hay un jugador cerca, y no más de una vez cada medio minuto.
                if (Time.time >= _agradecimientoEn)
                {
                    _agradecimientoEn = Time.time + 30f;
                    if (Player.GetClosestPlayer(transform.position, 8f) != null)
                    {
                        Chat.instance?.SetNpcText(gameObject, Vector3.up * 2f, 20f, 4f, _character.GetHoverName(),
                            PRIRONOR.Core.I18n.Tr.Get("aldeas_gracias_rescatado"), false);
                    }
                }
            }
            // Sleep covers night and any fraction above 0.85 or below 0.2. The plaza covers 0.7 to
            // 0.85, and the rest is work. For example, 0.75 means plaza, 0.5 means work and 0.1
            // means sleep. Without EnvMan, the fraction defaults to 0.4, which means work.
            float fraccion = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0.4f;
            bool noche = EnvMan.instance != null && EnvMan.IsNight();
            Estado = noche || fraccion > 0.85f || fraccion < 0.2f
                ? EstadoRutina.DormirNoche
                : fraccion >= 0.7f ? EstadoRutina.PlazaAtardecer : EstadoRutina.Trabajar;
        }

        /// <summary>
        /// Cleanup comes before the switch, so leaving sleep releases the bed and leaving work
        /// resets crafting and puts the tool away before any new action starts.
        /// </summary>
        private void Ejecutar()
        {
            if (Estado != EstadoRutina.DormirNoche)
            {
                Levantarse();
            }
            if (Estado != EstadoRutina.Trabajar)
            {
                DejarTrabajo();
            }
            switch (Estado)
            {
                // Stops any emote and runs to the nearest defender. With no defender in range, it
                // clears the follow target and leaves movement to the AI.
                case EstadoRutina.Huyendo:
                    Bucle(null);
                    Character defensor = BuscarDefensorCercano();
                    if (defensor != null)
                    {
                        Ir(defensor.transform.position);
                    }
                    else
                    {
                        Seguir(null);
                    }
                    break;

                case EstadoRutina.DormirNoche:
                    Dormir();
                    break;

                case EstadoRutina.PlazaAtardecer:
                    if (Ir(_posPlaza))
                    {
                        MirarHacia(_posPlaza);
                        // A new gesture every 10 to 18 s, with a 60% chance of sitting. Picking
                        // the same emote again does nothing in Bucle, so a looping emote is not
                        // restarted.
                        if (Time.time >= _siguienteGesto)
                        {
                            _siguienteGesto = Time.time + Random.Range(10f, 18f);
                            Bucle(Random.value < 0.6f ? "sit" : "kneel");
                        }
                    }
                    break;

                case EstadoRutina.Trabajar:
                    // The tool is equipped during the walk, before arrival at the work point.
                    EquiparHerramientaTrabajo();
                    if (Ir(_posTrabajo))
                    {
                        Trabajar();
                    }
                    break;
            }
        }

        /// <summary>Camina hacia un punto y dice si ya está; se para sola a unos metros del destino.</summary>
        private bool Ir(Vector3 destino)
        {
            Vector3 d = destino - transform.position;
            d.y = 0f;
            if (d.magnitude <= Llegar)
            {
                Seguir(null);
                _character.SetMoveDir(Vector3.zero);
                return true;
            }
            Bucle(null);
            if (_punto == null)
            {
                _punto = new GameObject("MT_PuntoAldeano");
            }
            _punto.transform.position = destino;
            Seguir(_punto);
            return false;
        }

        /// <summary>
        /// Sets the follow target only when it changes, so the AI is not reset every tick.
        /// </summary>
        private void Seguir(GameObject g)
        {
            if (_ai.GetFollowTarget() != g)
            {
                _ai.SetFollowTarget(g);
            }
        }

        /// <summary>
        /// Returns before updating the timer when animations are unavailable. Granjero and Lenador
        /// play the attack swing with their tool. Posadera sets crafting once, guarded by
        /// _trabajando, until DejarTrabajo clears it. Anciano picks relax or sit with a fifty-fifty
        /// chance.
        /// </summary>
        private void Trabajar()
        {
            if (Time.time < _siguienteGesto || !EnRed)
            {
                return;
            }
            _siguienteGesto = Time.time + Random.Range(5f, 10f);
            MirarHacia(_posTrabajo + transform.forward);
            switch (Rol)
            {
                case RolAldeano.Granjero:
                case RolAldeano.Lenador:
                    _anim.SetTrigger("attack");
                    break;
                case RolAldeano.Posadera:
                    if (!_trabajando)
                    {
                        _anim.SetInt("crafting", 1);
                        _trabajando = true;
                    }
                    break;
                default:
                    Bucle(Random.value < 0.5f ? "relax" : "sit");
                    break;
            }
        }

        /// <summary>
        /// Crafting is cleared only if it was set, but the flag and the tool are always reset.
        /// </summary>
        private void DejarTrabajo()
        {
            if (_trabajando && EnRed)
            {
                _anim.SetInt("crafting", 0);
            }
            _trabajando = false;
            DesequiparHerramienta();
        }

        /// <summary>
        /// A reserved bed is kept across ticks. BuscarCama runs again on every tick while no bed is
        /// held. The walk is timed from its first tick, and the villager lies down on arrival or
        /// after EsperaCama seconds, whichever comes first; for example, it starts at t=100 and
        /// lies down by t=125.5 even if the path is blocked, because Acostarse teleports it onto
        /// the bed.
        /// </summary>
        private void Dormir()
        {
            if (_acostado)
            {
                return;
            }
            if (_cama == null)
            {
                _cama = BuscarCama();
            }
            if (_cama == null)
            {
                // Sin cama libre cerca: pasa la noche sentado junto a su casa.
                if (Ir(_posCasa) && Time.time >= _siguienteGesto)
                {
                    _siguienteGesto = Time.time + 20f;
                    Bucle("sit");
                }
                return;
            }
            if (_haciaCamaDesde < 0f)
            {
                _haciaCamaDesde = Time.time;
            }
            if (Ir(_cama.position) || Time.time - _haciaCamaDesde > EsperaCama)
            {
                Acostarse();
            }
        }

        /// <summary>
        /// Searches around the home point, not around the current position, and picks the free bed
        /// spawn point closest to home by squared distance. The chosen bed is reserved before it is
        /// returned, so another villager searching later skips it. Returns null when no free bed is
        /// within 14 m.
        /// </summary>
        private Transform BuscarCama()
        {
            int n = Physics.OverlapSphereNonAlloc(_posCasa, RadioCama, Cerca);
            Transform elegida = null;
            float mejor = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Bed bed = Cerca[i] != null ? Cerca[i].GetComponentInParent<Bed>() : null;
                if (bed == null || bed.m_spawnPoint == null || CamasOcupadas.Contains(bed.m_spawnPoint))
                {
                    continue;
                }
                float d = (bed.m_spawnPoint.position - _posCasa).sqrMagnitude;
                if (d < mejor)
                {
                    mejor = d;
                    elegida = bed.m_spawnPoint;
                }
            }
            if (elegida != null)
            {
                CamasOcupadas.Add(elegida);
            }
            return elegida;
        }

        /// <summary>
        /// Setting _acostado hands positioning over to LateUpdate. The follow target, emote and
        /// tool are cleared first so the AI does not pull the body away.
        /// </summary>
        private void Acostarse()
        {
            Seguir(null);
            Bucle(null);
            DesequiparHerramienta();
            _acostado = true;
            transform.position = _cama.position;
            if (EnRed)
            {
                _anim.SetBool("attach_bed", true);
            }
        }

        /// <summary>
        /// If the villager is lying down, it turns off the bed animation, lifts the body 0.4 m
        /// above the bed and restores gravity. The bed reservation and the walk timer are released
        /// in every case, so a villager called away while still walking also frees its bed.
        /// OnDestroy calls this so a reservation does not outlive the object.
        /// </summary>
        private void Levantarse()
        {
            if (_acostado)
            {
                if (EnRed)
                {
                    _anim.SetBool("attach_bed", false);
                }
                if (_cama != null)
                {
                    transform.position = _cama.position + Vector3.up * 0.4f;
                }
                if (_body != null)
                {
                    _body.useGravity = true;
                }
            }
            _acostado = false;
            if (_cama != null)
            {
                CamasOcupadas.Remove(_cama);
            }
            _cama = null;
            _haciaCamaDesde = -1f;
        }

        /// <summary>
        /// Keeps at most one looping emote. "sit" is a bool that must be cleared explicitly, while
        /// every previous emote also gets emote_stop. A new "sit" sets the bool, and any other name
        /// fires the trigger "emote_" plus that name.
        /// </summary>
        private void Bucle(string e)
        {
            if (e == _bucle)
            {
                return;
            }
            if (!EnRed)
            {
                _bucle = e;
                return;
            }
            if (_bucle == "sit")
            {
                _anim.SetBool("emote_sit", false);
            }
            if (_bucle != null)
            {
                _anim.SetTrigger("emote_stop");
            }
            _bucle = e;
            if (e == null)
            {
                return;
            }
            if (e == "sit")
            {
                _anim.SetBool("emote_sit", true);
            }
            else
            {
                _anim.SetTrigger("emote_" + e);
            }
        }

        /// <summary>
        /// Skips targets within 0.1 m horizontally (squared 0.01), where normalizing would give no
        /// usable direction.
        /// </summary>
        private void MirarHacia(Vector3 punto)
        {
            Vector3 d = punto - transform.position;
            d.y = 0f;
            if (d.sqrMagnitude > 0.01f)
            {
                _character.SetLookDir(d.normalized, 0f);
            }
        }

        /// <summary>
        /// Only Granjero (Hoe) and Lenador (AxeStone) carry a tool. Returning when the same tool is
        /// already held keeps ArmaNpc.Empunar from running on every work tick.
        /// </summary>
        private void EquiparHerramientaTrabajo()
        {
            if (_humanoid == null || ObjectDB.instance == null)
            {
                return;
            }
            string objeto = Rol == RolAldeano.Granjero ? "Hoe" : Rol == RolAldeano.Lenador ? "AxeStone" : null;
            if (objeto == null || _herramientaEquipada == objeto)
            {
                return;
            }
            ArmaNpc.Empunar(_humanoid, Skills.SkillType.None, objeto);
            _herramientaEquipada = objeto;
        }

        /// <summary>
        /// Clearing the name makes the next work tick equip the tool again.
        /// </summary>
        private void DesequiparHerramienta()
        {
            if (_humanoid == null || _herramientaEquipada == null)
            {
                return;
            }
            _humanoid.HideHandItems(false, true);
            _herramientaEquipada = null;
        }

        /// <summary>
        /// Searches 35 m around the villager for players, Players-faction characters or companions,
        /// choosing the nearest by squared distance. Villagers are excluded even though Awake puts
        /// them in the Players faction. A character with several colliders is simply checked more
        /// than once.
        /// </summary>
        private Character BuscarDefensorCercano()
        {
            int n = Physics.OverlapSphereNonAlloc(transform.position, 35f, Cerca);
            Character mejor = null;
            float mejorD = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Collider c = Cerca[i];
                if (c == null)
                {
                    continue;
                }
                Character ch = c.GetComponentInParent<Character>();
                if (ch == null || ch == _character || ch.IsDead())
                {
                    continue;
                }
                bool defensor = ch is Player || ch.m_faction == Character.Faction.Players
                    || ch.GetComponent<CompaneroNpc>() != null;
                if (!defensor || ch.GetComponent<AldeanoNpc>() != null) // otro aldeano también huye: no defiende
                {
                    continue;
                }
                float d = (ch.transform.position - transform.position).sqrMagnitude;
                if (d < mejorD)
                {
                    mejorD = d;
                    mejor = ch;
                }
            }
            return mejor;
        }
    }
}
