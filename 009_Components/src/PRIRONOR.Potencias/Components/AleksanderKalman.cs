/*
 * Runs a boss NPC that players duel and, once it is beaten, can command as a companion. Awake
 * collects the Character, MonsterAI, ZNetView and CompaneroNpc components, then LeerEstado reads
 * the order stored in the ZDO and sets the faction: Boss for Duel, Players otherwise. Before the
 * NPC is beaten, Interact starts a duel through DuelArena. After that, alt-use opens the shop and
 * plain use switches between Guard and Follow through CambiarOrden, which writes the change to the
 * ZDO and re-reads it. ConcludeDuel records a player win, then returns the NPC to Guard. Register
 * builds the creature prefab from a skeleton base and attaches this component.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core;
using PRIRONOR.Core.Companions;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.Duelos;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Npc;
using PRIRONOR.Potencias.Ranking;
using UnityEngine;

namespace PRIRONOR.Potencias.Components
{
    /// <summary>
    /// ⚔️ Aleksander Kalman El Intocable (Rango #7 - Dios del Norte)
    /// Maestro guerrero que lucha con espada y sin escudo.
    /// </summary>
    public class AleksanderKalman : MonoBehaviour, Interactable, Hoverable, IDuelableNPC, ICompanionEntity, ICompanionLocomotion
    {
        #region Constants
        public const string PrefabName = "MT_Kalman";
        public const int RangoKalman = 7;
        /// <summary>
        /// ZDO keys: the order is stored as an int matching AllyOrder, the leader as a ZDOID, and
        /// the defeated flag as a bool.
        /// </summary>
        private const string ZdoOrden = "mt_kalman_orden";
        private const string ZdoLider = "mt_kalman_lider";
        private const string ZdoVencido = "mt_kalman_vencido";
        #endregion

        #region Enums
        /// <summary>
        /// The numeric values are what is saved in the ZDO (Guard 0, Follow 1, Duel 2), so
        /// reordering the members would change how saved orders are read back.
        /// </summary>
        public enum AllyOrder { Guard, Follow, Duel }
        #endregion

        /// <summary>Evento para configurar el Kalman después de ser instanciado.</summary>
        public static event System.Action<AleksanderKalman> AlPreparar;

        #region Private State
        private Character _character;
        private MonsterAI _ai;
        private ZNetView _nview;
        private CompaneroNpc _comp;
        /// <summary>
        /// The player who started the current duel; ConcludeDuel credits the win to them and uses
        /// the local player when this is null.
        /// </summary>
        private Player _retador;
        private ITienda _tienda;
        /// <summary>
        /// Marks that the lookup has run, so a missing ITienda is not searched for again on every
        /// call.
        /// </summary>
        private bool _tiendaBuscada;
        #endregion

        #region Properties
        public string DuelistName => Tr.Get("potencias_kalman_name");
        public Character CharacterInstance => _character;
        public bool IsInDuel { get; private set; }
        public AllyOrder CurrentOrder { get; private set; }

        public string CompanionId => PrefabName;
        public string CompanionName => Tr.Get("potencias_kalman_name");
        /// <summary>
        /// True for both Guard and Follow; only an active duel counts as not allied.
        /// </summary>
        public bool IsAllied => CurrentOrder != AllyOrder.Duel;
        public Player Leader => ObtenerLider();
        public Vector3 Position => transform.position;
        /// <summary>
        /// The lookup runs once and caches its result even when it is null, so a shop component
        /// added afterwards is never found.
        /// </summary>
        private ITienda Tienda { get { if (!_tiendaBuscada) { _tienda = GetComponent<ITienda>(); _tiendaBuscada = true; } return _tienda; } }
        #endregion

        #region Unity Lifecycle
        private void Awake()
        {
            _character = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            _nview = GetComponent<ZNetView>();
            // Reuses an existing companion component or adds one. TierBase and Correa are set
            // before AlPreparar runs, so its subscribers can override them.
            _comp = GetComponent<CompaneroNpc>() ?? gameObject.AddComponent<CompaneroNpc>();
            _comp.TierBase = 4; _comp.Correa = 30f;
            // Subscribers run before the AI ranges below are applied, so any view or hear range
            // they set is overwritten.
            AlPreparar?.Invoke(this);
            FichaNpc.De(gameObject).Cargo = Tr.Get("potencias_cargo", RangoKalman, Ranking.RankingPotencias.Titulo(RangoKalman));
            
            if (_ai != null)
            {
                _ai.m_viewRange = 35f;
                _ai.m_hearRange = 35f;
                _ai.m_attackPlayerObjects = false; // No ataca las construcciones de los jugadores.
            }

            // Runs last so the faction and follow target match the saved order as soon as the
            // object wakes.
            LeerEstado();
        }

        #region State Persistence
        /// <summary>
        /// Returns null when there is no network view or it is not valid; every ZDO read and write
        /// below checks for this.
        /// </summary>
        private ZDO Zdo() => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

        private void LeerEstado()
        {
            var z = Zdo();
            if (z == null) return;
            // The clamp keeps bad stored values inside the enum: a stored 5 reads as 2 (Duel), and
            // -1 reads as 0 (Guard).
            var orden = (AllyOrder)Mathf.Clamp(z.GetInt(ZdoOrden, 0), 0, 2);
            CurrentOrder = orden;
            if (orden == AllyOrder.Duel)
            {
                _character.m_faction = Character.Faction.Boss;
            }
            else
            {
                _character.m_faction = Character.Faction.Players;
                // Only the owner clears the follow target, and only in Guard; in Follow the target
                // is left to the companion component.
                if (_ai != null && _nview.IsOwner() && orden != AllyOrder.Follow) _ai.SetFollowTarget(null);
            }
        }

        private Player ObtenerLider()
        {
            return _comp != null ? _comp.Lider : null;
        }

        /// <summary>
        /// Moves a leader saved under the older ZDOID key into CompaneroNpc's player ID. It does
        /// nothing if the companion already has a leader or a duel is on. It succeeds only when
        /// that player's instance is loaded in the scene; otherwise Update tries again on the next
        /// frame.
        /// </summary>
        private void MigrarLiderAntiguo()
        {
            var z = Zdo();
            if (z == null || _comp.LiderId != 0 || CurrentOrder == AllyOrder.Duel) return;
            var persona = z.GetZDOID(ZdoLider);
            var go = persona != ZDOID.None && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(persona) : null;
            var pj = go != null ? go.GetComponent<Player>() : null;
            if (pj != null) _comp.Migrar(pj.GetPlayerID(), CurrentOrder == AllyOrder.Follow);
        }
        #endregion

        private void Update()
        {
            if (_character == null || _character.IsDead()) return;
            
            // Si el lider está muy lejos o acabó la órden
            if (_nview != null && _nview.IsOwner() && CurrentOrder == AllyOrder.Follow)
            {
                // In Follow with no companion leader yet, it only attempts the migration for this
                // frame.
                if (_comp.LiderId == 0) { MigrarLiderAntiguo(); return; }
                // When the companion no longer reports following, the owner writes Guard to the
                // ZDO. LeerEstado then keeps the Players faction and clears the follow target.
                if (!_comp.Siguiendo) 
                {
                    var z = Zdo();
                    if (z != null) z.Set(ZdoOrden, 0); // Volvemos a Guard
                    LeerEstado();
                }
            }
        }
        public void UpdateFollowing(Player lider, float deltaTime) { }
        #endregion

        #region Combat & Duels
        /// <summary>
        /// The only refusals are a null challenger, which gives no message, and a duel already in
        /// progress.
        /// </summary>
        public bool CanChallenge(Player challenger, out string motivoRechazo)
        {
            motivoRechazo = null;
            if (challenger == null) return false;
            if (IsInDuel) { motivoRechazo = Tr.Get("duelo_already_active"); return false; }
            return true;
        }

        /// <summary>
        /// The Duel order and Boss faction are set in memory here, not written to the ZDO. The Boss
        /// faction turns the NPC hostile, and the AI is pointed at the challenger and alerted.
        /// </summary>
        public void StartDuel(Player challenger)
        {
            IsInDuel = true;
            _retador = challenger;
            CurrentOrder = AllyOrder.Duel;
            _character.m_faction = Character.Faction.Boss;

            if (_ai != null)
            {
                Campos.ObjetivoIA(_ai) = challenger;
                PRIRONOR.Core.Campos.Alertar(_ai, true);
            }
        }

        /// <summary>
        /// On a player win, it sets the defeated flag, records the rank in the ranking, adds a
        /// one-time chronicle entry and shouts an announcement. In every case it clears the
        /// challenger, saves Guard and re-reads the state, which restores the Players faction.
        /// </summary>
        public void ConcludeDuel(bool playerWon)
        {
            IsInDuel = false;
            var z = Zdo();
            if (playerWon)
            {
                if (z != null) z.Set(ZdoVencido, true);
                // Falls back to the local player when no challenger was recorded, for example
                // after StartDuel received null.
                var quien = _retador != null ? _retador : Player.m_localPlayer;
                RankingPotencias.RegistrarDerrota(RangoKalman, quien);
                Cronica.AnotarUnaVez(quien, "kalman.defeated", "cronica_kalman_defeated");
                Chat.instance?.SendText(Talker.Type.Shout, Tr.Get("potencias_kalman_defeated_announce", quien.GetHoverName()));
            }
            
            _retador = null;
            CurrentOrder = AllyOrder.Guard;
            if (z != null) z.Set(ZdoOrden, 0);
            LeerEstado();
        }

        public bool FueVencidoPorJugador()
        {
            var z = Zdo();
            // Either source is enough: this instance's own ZDO flag, or the ranking reporting rank
            // 7 as claimed by a player.
            return (z != null && z.GetBool(ZdoVencido, false)) || RankingPotencias.ReclamadoPorJugador(RangoKalman);
        }
        #endregion

        #region Interactions
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held interactions and non-player users are ignored.
            if (hold || !(user is Player player)) return false;

            if (!FueVencidoPorJugador())
            {
                if (IsInDuel) return false;
                if (CanChallenge(player, out string motivo)) { DuelArena.StartDuel(player, this); return true; }
                else { player.Message(MessageHud.MessageType.Center, motivo); return false; }
            }
            
            // Ya lo venciste!
            if (alt) return Tienda != null && Tienda.Abrir(player);
            // After the defeat, Shift-use opens the shop when there is one; every other command
            // needs the companion's permission for this player.
            if (!_comp.PuedeMandar(player)) { player.Message(MessageHud.MessageType.Center, _comp.MotivoAjeno()); return false; }

            // Toggles the order. Going to Follow only happens if the companion's Seguir accepts
            // and otherwise shows its reason; any other order goes back to Guard.
            if (CurrentOrder == AllyOrder.Guard)
            {
                if (!_comp.Seguir(player, out string motivo)) { player.Message(MessageHud.MessageType.Center, motivo); return false; }
                CambiarOrden(player, AllyOrder.Follow);
                player.Message(MessageHud.MessageType.Center, Tr.Get("potencias_kalman_follow", DuelistName));
            }
            else
            {
                _comp.Esperar(player);
                CambiarOrden(player, AllyOrder.Guard);
                player.Message(MessageHud.MessageType.Center, Tr.Get("potencias_kalman_guard", DuelistName));
            }
            return true;
        }

        private void CambiarOrden(Player jugador, AllyOrder nueva)
        {
            var z = Zdo();
            if (z == null) return;
            // Claims ownership before writing so this peer's ZDO values are kept. The leader is
            // also written under the older key, then the state is re-read at once.
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            z.Set(ZdoOrden, (int)nueva);
            z.Set(ZdoLider, jugador.GetZDOID());
            LeerEstado();
        }

        // Kalman recibe objetos (si lo venciste): van a la mochila.
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Items are accepted only after the defeat, only from players, and only when a
            // MochilaNpc component is present; otherwise the item is refused.
            if (FueVencidoPorJugador() && user is Player player)
            {
                var mochila = GetComponent<MochilaNpc>();
                if (mochila != null) return mochila.Recibir(player, item);
            }
            return false;
        }

        public string GetHoverText()
        {
            var titulo = DuelistName + " (" + Ranking.RankingPotencias.Titulo(RangoKalman) + ")";
            if (!FueVencidoPorJugador())
                return titulo + "\n[<color=yellow><b>" + TeclasHover.Usar + "</b></color>] " + Tr.Get("potencias_hover_challenge");

            // Any order other than Follow is shown with the guard label.
            var estado = CurrentOrder == AllyOrder.Follow ? Tr.Get("potencias_cmd_follow") : Tr.Get("potencias_cmd_guard");
            var texto = titulo + " — " + estado + "\n[<color=yellow><b>" + TeclasHover.Usar + "</b></color>] " + Tr.Get("potencias_hover_order");
            return Tienda != null ? texto + "\n[<color=yellow><b>L.Shift + " + TeclasHover.Usar + "</b></color>] " + Tr.Get("com_trade_action") : texto;
        }
        public string GetHoverName() => DuelistName;
        public float GetHoverOffset() => 1.5f;
        #endregion

        #region Registration
        public static void Register()
        {
            // Prefers the "Skeleton" base prefab and falls back to "Draugr"; if neither exists,
            // nothing is registered.
            string baseSkeleton = PrefabManager.Instance.GetPrefab("Skeleton") != null ? "Skeleton" : "Draugr";
            if (PrefabManager.Instance.GetPrefab(baseSkeleton) == null) return;

            var config = new CreatureConfig
            {
                Name = Tr.Token("potencias_kalman_name"),
                Faction = Character.Faction.Boss,
                Group = "PotenciasMundiales"
            };

            var custom = new CustomCreature(PrefabName, baseSkeleton, config);
            var prefab = custom.Prefab;

            var hum = prefab.GetComponent<Humanoid>();
            if (hum != null)
            {
                hum.m_name = Tr.Token("potencias_kalman_name");
                hum.m_health = 2500f;
                hum.m_speed = 5.5f;
                hum.m_runSpeed = 10.5f;
                hum.m_boss = true;

                // Equipo armamentístico pesado
                GameObject weapon = PrefabManager.Instance.GetPrefab("SwordBlackmetal") ?? PrefabManager.Instance.GetPrefab("SwordIron");
                if (weapon != null) { hum.m_defaultItems = new[] { weapon }; hum.m_randomWeapon = new[] { weapon }; }
                // The empty array leaves the base creature no shields to pick from.
                hum.m_randomShield = new GameObject[] { }; // No skeleton shield
            }

            // The component and Humanizar are applied only once, even if the prefab already
            // carried this script.
            if (prefab.GetComponent<AleksanderKalman>() == null)
            {
                prefab.AddComponent<AleksanderKalman>();
                Humanizar.Aplicar(prefab, Oficio.Espadero, false, false, 200);
            }

            CreatureManager.Instance.AddCreature(custom);
            Debug.Log("[PRIRONOR.Potencias] Maestro 'MT_Kalman' registrado (Rango #7 Dios del Norte).");
        }
        #endregion
    }
}
