/*
 * Tracks hunger and carried meat for each companion NPC in networked ZDO values that only the
 * owner writes, and on a one-second tick raises hunger, credits meat for dead prey and hands the
 * followed leader to the nested Grupo. Grupo keeps state per leader id and, once the leader is
 * calm and resting near fire, steps through phases: it picks a cook, waits, may build a temporary
 * fire pit and cooking station, cooks, then serves by spending meat, feeding nearby members and
 * dropping cooked meat. Temporary pieces are marked in their ZDO and listed in Activas. A Harmony
 * postfix on Piece.Awake attaches a watcher that destroys marked pieces the current process does
 * not list. Enganchar lets hunting depend on hunger, meat and whether the group is relaxed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    /// Sus fogatas: solo suyas, de mentira y efímeras. Se compartan o no.

    public class HambreNpc : MonoBehaviour
    {
        private const string ZdoHambre = "mt_hambre";
        private const string ZdoCarne = "mt_carne";
        /// <summary>
        /// Update applies one increment per tick, about one per second. Idle, hunger goes from the
        /// default 0.2 to the 0.6 threshold in 480 ticks; in combat (1/400) it takes 160 ticks.
        /// </summary>
        private const float SubePorSegundo = 1f / 1200f;
        private const float SubeEnCombate = 1f / 400f;
        private const float Hambriento = 0.6f;
        /// <summary>
        /// Cap on stored meat; reaching it also stops hunting through PuedeCazar.
        /// </summary>
        private const int CarneMaxima = 3;

        private CompaneroNpc _comp;
        private Character _c;
        private ZNetView _view;
        private float _siguiente;
        private Character _presa;
        internal const string ZdoTemporal = "mt_fogata_npc";

        public bool TieneHambre { get { return Hambre >= Hambriento; } }
        internal float Hambre
        {
            get
            {
                var z = Zdo();
                // An unset key reads as 0.2, so a new NPC starts partway towards hungry; with no
                // valid ZDO hunger reads as 0.
                return z != null ? z.GetFloat(ZdoHambre, 0.2f) : 0f;
            }
        }
        internal int Carne { get { var z = Zdo(); return z != null ? z.GetInt(ZdoCarne, 0) : 0; } }
        internal CompaneroNpc Comp { get { return _comp; } }
        internal Character Personaje { get { return _c; } }

        internal ZDO Zdo()
        {
            // Returns null when the view is missing or invalid; the accessors then fall back to 0.
            return _view != null && _view.IsValid() ? _view.GetZDO() : null;
        }

        // Solo el dueño escribe.
        internal bool Propio { get { return _view != null && _view.IsValid() && _view.IsOwner(); } }

        private void Awake()
        {
            // Any of these can be null; Update checks them before using them.
            _comp = GetComponent<CompaneroNpc>();
            _c = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
        }

        // Presas.cs lo guarda estático, así que se pone una sola vez al arrancar.
        public static void Enganchar()
        {
            // Hunting is allowed only while hungry, under the meat cap and not in a relaxed group,
            // so a resting group does not go hunting.
            Presas.PuedeCazar = (c) =>
            {
                var h = c != null ? c.GetComponent<HambreNpc>() : null;
                return h != null && h.TieneHambre && h.Carne < CarneMaxima && !Grupo.Relajado(h);
            };
        }

        private void Update()
        {
            // _siguiente starts at 0, so the first Update runs and later ones run at most once a
            // second.
            if (Time.time < _siguiente) return;
            _siguiente = Time.time + 1f;

            var z = Zdo();
            // Non-owners, dead NPCs and NPCs without a CompaneroNpc change nothing.
            if (z == null || !Propio || _c == null || _c.IsDead() || _comp == null) return;

            var ai = GetComponent<MonsterAI>();
            var enemigo = ai != null ? ai.GetTargetCreature() : null;
            // Hunger rises faster while a target is held and is clamped to the range 0 to 1.
            z.Set(ZdoHambre, Mathf.Clamp01(Hambre + (enemigo != null ? SubeEnCombate : SubePorSegundo)));

            // Only targets that count as prey are remembered. Meat is credited once that creature
            // is seen dead on a tick, and the reference is then cleared so one kill counts only
            // once.
            if (enemigo != null && EsCaza(enemigo)) _presa = enemigo;
            if (_presa != null && _presa.IsDead())
            {
                z.Set(ZdoCarne, Mathf.Min(CarneMaxima, Carne + 1));
                _presa = null;
            }

            var lider = _comp.Siguiendo ? _comp.Lider : null;
            // Every member calls this each tick, but Revisar's 0.9-second throttle lets only one
            // call per leader through.
            if (lider != null) Grupo.Revisar(lider);
        }

        internal void Comer(float curar)
        {
            var z = Zdo();
            // Only the owner resets hunger, but healing runs for any caller; curar is a fraction
            // of max health, so Servir's 0.3 restores 30%.
            if (z != null && Propio) z.Set(ZdoHambre, 0f);
            if (_c != null && !_c.IsDead()) _c.Heal(_c.GetMaxHealth() * curar, true);
        }

        internal void GastarCarne()
        {
            var z = Zdo();
            // Clamped so meat never goes below zero.
            if (z != null && Propio) z.Set(ZdoCarne, Mathf.Max(0, Carne - 1));
        }

        private static bool EsCaza(Character c)
        {
            var ai = c.GetBaseAI();
            // Animals, and monsters flagged passive-aggressive, count as prey.
            return ai is AnimalAI || (ai is MonsterAI m && m.m_passiveAggresive);
        }

        internal void Decir(string texto)
        {
            if (Chat.instance == null || string.IsNullOrEmpty(texto)) return;
            string n = _c != null ? PRIRONOR.Core.I18n.Tr.Localize(_c.m_name) : "";
            // The line shows 2.2 units above the NPC with its localized name, or with an empty
            // name if there is no Character.
            Chat.instance.SetNpcText(gameObject, Vector3.up * 2.2f, 20f, 6f, n, texto, false);
        }

        // Sin fuego no se reúnen: todo cuelga de una fogata encendida cerca.
        public static bool Sitio(CompaneroNpc c, out Vector3 sitio) { return Grupo.Sitio(c, out sitio); }
        public static bool Sentarse(CompaneroNpc c, out Vector3 mirarA) { return Grupo.Sentarse(c, out mirarA); }

        // Lo que uno monta va marcado: suyo, de mentira y efímero.
        internal static readonly HashSet<ZDOID> Activas = new HashSet<ZDOID>();

        internal static GameObject Temporal(GameObject go)
        {
            var v = go != null ? go.GetComponent<ZNetView>() : null;
            // Marks the ZDO and registers its id so EsHuerfana treats it as live. An object
            // without a valid view stays unmarked, and go is returned so the call can wrap
            // Instantiate.
            if (v != null && v.IsValid()) { v.GetZDO().Set(ZdoTemporal, true); Activas.Add(v.GetZDO().m_uid); }
            return go;
        }

        internal static void Destruir(GameObject go)
        {
            if (go == null) return;
            var v = go.GetComponent<ZNetView>();
            // The id is unregistered and ownership claimed so the networked destroy comes from the
            // owner; objects without a valid view are destroyed only locally.
            if (v != null && v.IsValid())
            {
                Activas.Remove(v.GetZDO().m_uid);
                if (!v.IsOwner()) v.ClaimOwnership();
                v.Destroy();
            }
            else UnityEngine.Object.Destroy(go);
        }

        internal static bool EsHuerfana(ZNetView v)
        {
            // An orphan is a piece marked temporary whose id this process does not list in
            // Activas.
            return v != null && v.IsValid() && v.GetZDO().GetBool(ZdoTemporal, false)
                && !Activas.Contains(v.GetZDO().m_uid);
        }

        private sealed class Grupo
        {
            /// <summary>
            /// Distances are in world units and times are in seconds of Time.time.
            /// </summary>
            private const float RadioPeligro = 30f;
            private const float RadioFuego = 10f;
            private const float SentadoBastante = 15f;
            private const float QuietoJuntoAlFuego = 10f;
            /// <summary>
            /// Used as a wait time in phase Esperando and also as the distance at which the leader
            /// is far enough from a temporary fire to put it out.
            /// </summary>
            private const float EsperarAlJugador = 25f;
            private const float MontarFuego = 5f;
            private const float Cocinar = 20f;
            private const float RadioCorro = 2.6f;

            private static readonly Dictionary<long, Grupo> Todos = new Dictionary<long, Grupo>();
            private static readonly List<HambreNpc> Buffer = new List<HambreNpc>();
            /// <summary>
            /// Scratch buffer shared by FuegoCerca and ParrillaCerca; colliders beyond 64 in one
            /// overlap are not seen.
            /// </summary>
            private static readonly Collider[] Cerca = new Collider[64];

            private float _revisado;
            /// <summary>
            /// -1 means the calm or rest period has not started.
            /// </summary>
            private float _calmaDesde = -1f;
            private float _descansoDesde = -1f;
            private Vector3 _liderPos;
            private readonly List<HambreNpc> _miembros = new List<HambreNpc>();

            private bool _relajado;
            private enum Fase { Nada, Esperando, CocinaElJugador, Cocinando, Servido }
            private Fase _fase = Fase.Nada;
            private float _faseHasta;
            private HambreNpc _cocinero;
            private Vector3 _fuego;
            private bool _hayFuego;
            private CookingStation _parrilla;
            private GameObject _fuegoTemp;
            private GameObject _parrillaTemp;

            private static Grupo De(long id)
            {
                Grupo g;
                if (!Todos.TryGetValue(id, out g)) Todos[id] = g = new Grupo();
                return g;
            }

            internal static bool Relajado(HambreNpc h)
            {
                long id = h.Comp != null ? h.Comp.LiderId : 0L;
                Grupo g;
                // False when the NPC has no leader or its leader has no group yet.
                return id != 0L && Todos.TryGetValue(id, out g) && g._relajado;
            }

            internal static void Revisar(Player lider)
            {
                var g = De(lider.GetPlayerID());
                // The 0.9-second window sits just under the members' one-second tick, so the group
                // updates about once per tick however many members call.
                if (Time.time - g._revisado < 0.9f) return;
                g._revisado = Time.time;
                g.Actualizar(lider);
            }

            private void Actualizar(Player lider)
            {
                float ahora = Time.time;
                Miembros(lider);

                Vector3 liderPos = lider.transform.position;
                bool peligro = HayPeligro(liderPos);
                // A member fighting any target that is not peaceful also counts as danger.
                foreach (var miembro in _miembros)
                {
                    var ai = miembro.GetComponent<MonsterAI>();
                    if (ai != null && ai.GetTargetCreature() != null
                        && !Presas.Pacifico(ai.GetTargetCreature()))
                        peligro = true;
                }
                // Danger resets the calm timer; otherwise the earliest calm time is kept.
                _calmaDesde = peligro ? -1f : (_calmaDesde < 0f ? ahora : _calmaDesde);

                // _liderPos moves only when the leader moves 2 units or more, so slow creeping
                // adds up: two steps of 1.5 reach 3 and end the still state.
                bool quieto = (liderPos - _liderPos).sqrMagnitude < 4f;
                if (!quieto) _liderPos = liderPos;

                var cerca = FuegoCerca(liderPos);

                // Standing still counts as resting only near a real burning fire, because
                // FuegoCerca skips temporary ones.
                bool descansando = lider.IsSitting() || lider.InBed()
                    || (quieto && cerca != null);
                _descansoDesde = descansando
                    ? (_descansoDesde < 0f ? ahora : _descansoDesde)
                    : -1f;
                float descanso = _descansoDesde < 0f ? 0f : ahora - _descansoDesde;

                // Needs 8 seconds of calm plus 15 seconds of rest when sitting or in bed, or 10
                // seconds when only still by the fire. Sitting at 100 with calm since 90 makes the
                // group ready at 115.
                bool listo = _calmaDesde > 0f && ahora - _calmaDesde >= 8f && _descansoDesde > 0f
                    && descanso >= (lider.IsSitting() || lider.InBed()
                        ? SentadoBastante : QuietoJuntoAlFuego);

                // A real fire is preferred, then the group's own temporary fire; _parrilla follows
                // whichever is used.
                if (cerca != null)
                {
                    _fuego = cerca.transform.position;
                    _hayFuego = true;
                    _parrilla = ParrillaCerca(_fuego);
                }
                else if (_fuegoTemp != null)
                {
                    _fuego = _fuegoTemp.transform.position;
                    _hayFuego = true;
                    _parrilla = _parrillaTemp != null ? _parrillaTemp.GetComponent<CookingStation>() : null;
                }
                else _hayFuego = false;

                if (!listo)
                {
                    _relajado = false;
                    // Servido is kept so the group does not cook again while the leader keeps
                    // resting. A temporary fire goes out when the leader is over 25 away, or over
                    // 12 away while in danger.
                    if (_fase != Fase.Servido) _fase = Fase.Nada;
                    _cocinero = null;
                    if (_fuegoTemp != null)
                    {
                        bool luego = Vector3.Distance(liderPos, _fuegoTemp.transform.position) > EsperarAlJugador;
                        if (luego || (peligro && Vector3.Distance(liderPos, _fuegoTemp.transform.position) > 12f))
                            ApagarTemporal();
                    }
                    // Servido ends only once the leader stops resting.
                    if (_fase == Fase.Servido && !descansando) _fase = Fase.Nada;
                    return;
                }
                _relajado = true;

                switch (_fase)
                {
                    case Fase.Nada:
                        _cocinero = ElegirCocinero();
                        if (_cocinero == null) break;
                        // If no member has meat the phase stays Nada. With a real fire the group
                        // waits 25 seconds so the player can cook first; without one it waits 5
                        // seconds before building.
                        if (cerca != null) { _fase = Fase.Esperando; _faseHasta = ahora + EsperarAlJugador; }
                        else { _fase = Fase.Esperando; _faseHasta = ahora + MontarFuego; }
                        break;

                    case Fase.Esperando:
                        // A filled slot on the station by a real fire means the player is cooking,
                        // so the group steps aside.
                        if (cerca != null && _parrilla != null && ParrillaOcupada(_parrilla))
                        {
                            _fase = Fase.CocinaElJugador;
                        }
                        else if (ahora >= _faseHasta)
                        {
                            if (_cocinero == null || _cocinero.Carne <= 0) { _fase = Fase.Nada; break; }
                            // If the cook has lost its meat the group starts over; if there is no
                            // fire and none can be built, the meal is skipped by moving straight
                            // to Servido.
                            if (!_hayFuego && !MontarFogata(lider)) { _fase = Fase.Servido; break; }
                            _cocinero.Decir(PRIRONOR.Core.I18n.Tr.Get("core_npc_cooking"));
                            _fase = Fase.Cocinando;
                            _faseHasta = ahora + Cocinar;
                        }
                        break;

                    case Fase.CocinaElJugador:
                        // Solo cuando saca la carne, que es cuando ya no compite.
                        if (_parrilla == null || !ParrillaOcupada(_parrilla)) _fase = Fase.Servido;
                        break;

                    case Fase.Cocinando:
                        // The temporary fire is kept for 180 seconds after serving.
                        if (ahora >= _faseHasta) { Servir(); _fase = Fase.Servido; _faseHasta = ahora + 180f; }
                        break;

                    case Fase.Servido:
                        if (_fuegoTemp != null && ahora > _faseHasta) ApagarTemporal();
                        break;
                }
            }

            private void Miembros(Player lider)
            {
                _miembros.Clear();
                Buffer.Clear();
                // Scans every HambreNpc in the scene and keeps only live, locally owned NPCs
                // following this leader.
                Buffer.AddRange(UnityEngine.Object.FindObjectsByType<HambreNpc>(FindObjectsSortMode.None));
                long id = lider.GetPlayerID();
                foreach (var h in Buffer)
                {
                    if (h == null || h.Personaje == null || h.Personaje.IsDead()) continue;
                    if (h.Comp == null || !h.Comp.Siguiendo || h.Comp.LiderId != id) continue;
                    if (!h.Propio) continue;
                    _miembros.Add(h);
                }
            }

            private static bool HayPeligro(Vector3 p)
            {
                var local = Player.m_localPlayer;
                var todos = Character.GetAllCharacters();
                for (int i = 0; i < todos.Count; i++)
                {
                    var c = todos[i];
                    if (c == null || c.IsDead() || c is Player || c.IsTamed()) continue;
                    if (c.m_faction == Character.Faction.Players) continue;
                    if ((c.transform.position - p).sqrMagnitude > RadioPeligro * RadioPeligro) continue;
                    if (Presas.Pacifico(c)) continue;
                    // Dead characters, players, tamed creatures, the player faction, anything
                    // beyond 30 units and peaceful creatures are skipped. With no local player,
                    // any remaining character counts; otherwise only enemies of the local player
                    // do.
                    if (local == null || BaseAI.IsEnemy(local, c)) return true;
                }
                return false;
            }

            private static Fireplace FuegoCerca(Vector3 p)
            {
                int n = Physics.OverlapSphereNonAlloc(p, RadioFuego, Cerca);
                Fireplace mejor = null;
                float d = float.MaxValue;
                for (int i = 0; i < n; i++)
                {
                    var f = Cerca[i] != null ? Cerca[i].GetComponentInParent<Fireplace>() : null;
                    if (f == null) continue;
                    if (!f.IsBurning()) continue;
                    var v = f.GetComponent<ZNetView>();
                    // Temporary fires are ignored so that a pit the group built never counts as
                    // the leader resting by a fire.
                    if (v != null && v.IsValid() && v.GetZDO().GetBool(ZdoTemporal, false)) continue;
                    float dd = (f.transform.position - p).sqrMagnitude;
                    // Returns the nearest burning fire by squared distance, or null.
                    if (dd < d) { d = dd; mejor = f; }
                }
                return mejor;
            }

            private static CookingStation ParrillaCerca(Vector3 p)
            {
                // Returns the first station found within 4 units, not the nearest.
                int n = Physics.OverlapSphereNonAlloc(p, 4f, Cerca);
                for (int i = 0; i < n; i++)
                {
                    var s = Cerca[i] != null ? Cerca[i].GetComponentInParent<CookingStation>() : null;
                    if (s != null) return s;
                }
                return null;
            }

            private static bool ParrillaOcupada(CookingStation s)
            {
                var v = s.GetComponent<ZNetView>();
                if (v == null || !v.IsValid() || s.m_slots == null) return false;
                for (int i = 0; i < s.m_slots.Length; i++)
                    if (!string.IsNullOrEmpty(v.GetZDO().GetString("slot" + i, ""))) return true;
                return false;
            }

            private HambreNpc ElegirCocinero()
            {
                HambreNpc best = null;
                foreach (var m in _miembros)
                {
                    if (m.Carne <= 0) continue;
                    // Picks the hungriest member that has meat; on a tie the first one found
                    // stays.
                    if (best == null || m.Hambre > best.Hambre) best = m;
                }
                return best;
            }

            private bool MontarFogata(Player lider)
            {
                Vector3 liderPos = lider.transform.position;
                Vector3 dir = _cocinero.transform.position - liderPos;
                dir.y = 0f;
                // Builds on the cook's side of the leader, flattened to the ground plane, or ahead
                // of the leader when the cook is within 0.1 units.
                dir = dir.sqrMagnitude > 0.01f ? dir.normalized : lider.transform.forward;

                var mask = LayerMask.GetMask("terrain", "static_solid", "Default");
                RaycastHit hit;
                // Casts down 6 units from 3 ahead and 3 up, so it finds ground from 3 above to 3
                // below the leader's height; it fails with no ground or within 0.3 of water level.
                if (!Physics.Raycast(liderPos + dir * 3f + Vector3.up * 3f, Vector3.down, out hit, 6f, mask))
                    return false;
                if (ZoneSystem.instance != null && hit.point.y < ZoneSystem.instance.m_waterLevel + 0.3f)
                    return false;

                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fire_pit") : null;
                var parrillaPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_cookingstation") : null;
                // The fire pit is required; the cooking station is optional.
                if (prefab == null) return false;

                _fuegoTemp = HambreNpc.Temporal(UnityEngine.Object.Instantiate(prefab, hit.point, Quaternion.identity));
                if (parrillaPrefab != null)
                    _parrillaTemp = HambreNpc.Temporal(UnityEngine.Object.Instantiate(parrillaPrefab, hit.point, Quaternion.LookRotation(-dir)));
                _fuego = hit.point;
                _hayFuego = true;
                return true;
            }

            private void ApagarTemporal()
            {
                HambreNpc.Destruir(_fuegoTemp);
                HambreNpc.Destruir(_parrillaTemp);
                // Both references are cleared even when they were null, since Destruir returns
                // early on null.
                _fuegoTemp = _parrillaTemp = null;
            }

            private void Servir()
            {
                if (_cocinero == null) return;
                // One meat from the cook feeds every member within 12 units of the fire. The
                // dropped meal has auto pickup turned off so walking over it does not take it, and
                // CookedDeerMeat is used if it exists, otherwise CookedMeat.
                _cocinero.GastarCarne();
                foreach (var m in _miembros)
                {
                    if (Vector3.Distance(m.transform.position, _fuego) < 12f)
                        m.Comer(0.3f);
                }
                var z = ZNetScene.instance;
                string id = z.GetPrefab("CookedDeerMeat") != null ? "CookedDeerMeat" : "CookedMeat";
                var prefab = z.GetPrefab(id);
                if (prefab == null) return;
                var o = UnityEngine.Object.Instantiate(prefab,
                    _fuego + _cocinero.transform.right * 0.9f + Vector3.up * 0.4f, Quaternion.identity);
                var item = o.GetComponent<ItemDrop>();
                if (item != null) item.m_autoPickup = false;
                _cocinero.GetComponent<ZSyncAnimation>()?.SetTrigger("emote_comehere");
                _cocinero.Decir(PRIRONOR.Core.I18n.Tr.Get("core_npc_invite", item != null ? PRIRONOR.Core.I18n.Tr.Localize(item.m_itemData.m_shared.m_name) : id));
            }

            internal static bool Sitio(CompaneroNpc c, out Vector3 sitio)
            {
                sitio = Vector3.zero;
                Grupo g;
                if (c == null || c.LiderId == 0L || !Todos.TryGetValue(c.LiderId, out g) || !g._relajado || !g._hayFuego)
                    return false;

                var h = c.GetComponent<HambreNpc>();
                int i, n;
                float ang;
                // While cooking, the cook stands 1.2 units from the station, or from the fire if
                // there is none, on the side it is coming from.
                if (h != null && h == g._cocinero && g._fase == Fase.Cocinando)
                {
                    Vector3 punto = g._parrilla != null ? g._parrilla.transform.position : g._fuego;
                    sitio = punto + (c.transform.position - punto).normalized * 1.2f;
                    return true;
                }
                i = g._miembros.IndexOf(h);
                // Slots are spread around the fire with at least 3 positions and one more than the
                // member count, starting at i + 1 so angle 0 is left empty: two members give n = 3
                // and angles of 120 and 240 degrees.
                n = Mathf.Max(3, g._miembros.Count + 1);
                if (i < 0) return false;
                ang = (i + 1) * Mathf.PI * 2f / n;
                sitio = g._fuego + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * RadioCorro;
                return true;
            }

            internal static bool Sentarse(CompaneroNpc c, out Vector3 mirarA)
            {
                mirarA = Vector3.zero;
                Vector3 sitio;
                if (!Sitio(c, out sitio)) return false;
                // The key exists here because Sitio only returns true after finding it.
                var g = Todos[c.LiderId];
                // El cocinero no se sienta mientras cocina.
                if (c.GetComponent<HambreNpc>() == g._cocinero && g._fase == Fase.Cocinando) return false;
                var d = sitio - c.transform.position;
                d.y = 0f;
                // The NPC sits only once it is within 1.2 units of its spot, and then faces the
                // fire.
                if (d.sqrMagnitude > 1.2f * 1.2f) return false;
                mirarA = g._fuego;
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Piece), "Awake")]
    public static class FogataHuerfanaPatch
    {
        private static void Postfix(Piece __instance)
        {
            // Each piece gets a watcher only if its ZDO carries the temporary mark.
            if (HambreNpcHuerfanas.Marcada(__instance.GetComponent<ZNetView>()))
                __instance.gameObject.AddComponent<HambreNpcHuerfanas>();
        }
    }

    public class HambreNpcHuerfanas : MonoBehaviour
    {
        private float _en;

        internal static bool Marcada(ZNetView v)
        {
            return v != null && v.IsValid() && v.GetZDO().GetBool(HambreNpc.ZdoTemporal, false);
        }

        /// <summary>
        /// The first check waits 3 seconds after Start; later checks run every 5 seconds.
        /// </summary>
        private void Start() { _en = Time.time + 3f; }
        private void Update()
        {
            if (Time.time < _en) return;
            _en = Time.time + 5f;
            var v = GetComponent<ZNetView>();
            // Only the owner destroys the piece, and only when no live group in this process lists
            // it.
            if (HambreNpc.EsHuerfana(v) && v.IsOwner()) v.Destroy();
        }
    }
}
