/*
 * Turns a spawned creature into a guild guard that sides with players. The guard carries a rank
 * badge and a combat style chosen by its Rol, and either holds a post or follows a leader. Awake
 * reuses or adds the companion, idle, personality, badge, combat and profile components, and
 * stores the post position in the networked ZDO. On the owner, Update rechecks the gear tier and
 * the anchor every half second. State and post live in the ZDO under two keys, so every peer reads
 * the same values while the owner writes them. Player interaction greets, hands items to the
 * backpack and builds the hover text.
 */
using System;
using UnityEngine;
using PRIRONOR.Core;
using Diario = PRIRONOR.Core.Diario;
using PRIRONOR.Core.Npc;

namespace PRIRONOR.Gremio.Guardias
{
    /// <summary>Guardia del Gremio (MT_Guardia_Infanteria / Arquero / Capitan).</summary>
    public class GuardiaGremio : MonoBehaviour, Interactable, Hoverable, PRIRONOR.Core.Companions.ICompanionEntity
    {
        /// <summary>
        /// The numeric values of both enums matter: GuardiaRol indexes RangoDeRol and EstiloDeRol
        /// and is passed to GuarnicionRules, and GuardiaEstado is stored as an int in the ZDO.
        /// </summary>
        public enum GuardiaRol { Infanteria, Arquero, Capitan }
        public enum GuardiaEstado { CustodiarPuesto, SeguirLider }

        /// <summary>
        /// Rol, TierBase and NombreKey are set per prefab by GuardiaManager, and Awake reads them,
        /// so they must hold their final values before the instance wakes.
        /// </summary>
        public GuardiaRol Rol = GuardiaRol.Infanteria;
        public string NombreKey = "gremio_guard_infantry_name";
        public int TierBase = 3;
        public GuardiaEstado Estado
        {
            // Reads the stored int and clamps it to 0..1. A missing ZDO or absent key gives
            // CustodiarPuesto (0), and any larger value, say 5, reads as SeguirLider.
            get { return (GuardiaEstado)Mathf.Clamp(Zdo()?.GetInt(ZdoEstado, 0) ?? 0, 0, 1); }
        }

        /// <summary>
        /// The id is the GameObject name, so two guards with the same object name report the same
        /// id.
        /// </summary>
        public string CompanionId { get { return gameObject.name; } }
        public string CompanionName { get { return PRIRONOR.Core.I18n.Tr.Get(NombreKey); } }
        public bool IsAllied { get { return true; } }
        public Player Leader { get { return _comp != null ? _comp.Lider : null; } }
        public Character CharacterInstance { get { return _character; } }
        public Vector3 Position { get { return transform.position; } }

        private const string ZdoEstado = "mt_guardia_estado";
        private const string ZdoPuesto = "mt_guardia_puesto";
        /// <summary>
        /// Anchor radius handed to the companion around the stored post, in world units.
        /// </summary>
        private const float RadioPuesto = 28f;

        // Rango y estilo de combate de cada rol (infantería, arquero, capitán)
        private static readonly string[] RangoDeRol = { "D", "C", "B" };
        /// <summary>
        /// Both arrays run parallel to GuardiaRol: Infanteria gets rank "D" and Tanque, Arquero
        /// gets "C" and Arquero, and Capitan gets "B" and Espadachin.
        /// </summary>
        private static readonly MochilaRules.RolAventurero[] EstiloDeRol =
        {
            MochilaRules.RolAventurero.Tanque,
            MochilaRules.RolAventurero.Arquero,
            MochilaRules.RolAventurero.Espadachin
        };

        private Character _character;
        private MonsterAI _ai;
        private ZNetView _nview;
        private CompaneroNpc _comp;
        /// <summary>
        /// Both timers start at 0. The first target therefore triggers a shout at once, and the
        /// first owner Update runs the periodic check.
        /// </summary>
        private float _nextShoutTimer;
        private float _revisarEn;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            CombateHumanoNpc.Aplicar(GetComponent<MonsterAI>());
            _nview = GetComponent<ZNetView>();

            // Each helper component is reused if the object already has it and added otherwise, so
            // Awake does not stack duplicates.
            _comp = GetComponent<CompaneroNpc>() ?? gameObject.AddComponent<CompaneroNpc>();
            _comp.TierBase = TierBase;
            // Guarnición vigilante: correa corta y ancla en su puesto.
            _comp.Correa = 25f;
            _comp.RadioAncla = RadioPuesto;

            // Vigías con arquetipo de guardia: mantienen su comportamiento de puesto.
            OcioNpc guardiaOcio = GetComponent<OcioNpc>() ?? gameObject.AddComponent<OcioNpc>();
            guardiaOcio.Vigia = true;   // patrulla vigilante acotada al puesto
            PersonalidadNpc guardiaPers = GetComponent<PersonalidadNpc>() ?? gameObject.AddComponent<PersonalidadNpc>();
            guardiaPers.Arquetipo = ArquetipoConducta.Marcial;

            // Del bando de los jugadores.
            if (_character != null)
            {
                _character.m_faction = Character.Faction.Players;
            }

            // gremio_rangos: insignia de oficial + rol de combate. El gremio les
            // marca el rango sobre la cabeza.
            InsigniaNpc insignia = GetComponent<InsigniaNpc>();
            if (insignia == null) insignia = gameObject.AddComponent<InsigniaNpc>();
            string rango = RangoDeRol[(int)Rol];
            CombateNpc combate = GetComponent<CombateNpc>() ?? gameObject.AddComponent<CombateNpc>();
            // el rango y el estilo del rol deciden cómo combaten
            combate.RangoFijo = System.Array.IndexOf(FuerzaRules.RangosAventurero, rango);
            combate.RolFijo = (int)EstiloDeRol[(int)Rol];
            insignia.Icono = Diario.Arte.Icono("gremio_" + rango);
            PRIRONOR.Core.Npc.FichaNpc.De(gameObject).Cargo =
                PRIRONOR.Core.I18n.Tr.Get("gremio_adv_rank", rango) + " · " + PRIRONOR.Core.I18n.Tr.Get("gremio_guard_cargo");

            if (_ai != null)
            {
                _ai.m_viewRange = 30f;
                _ai.m_hearRange = 25f;
                _ai.m_attackPlayerObjects = false;
            }

            ZDO zdo = Zdo();
            // Vector3.zero means no post is stored yet. The owner records its current position
            // once, and later Awakes on any peer find that stored post and keep it.
            if (zdo != null && _nview.IsOwner() && zdo.GetVec3(ZdoPuesto, Vector3.zero) == Vector3.zero)
            {
                zdo.Set(ZdoPuesto, transform.position);
            }

            // Only the owner anchors here, and only while guarding and not already anchored.
            if (zdo != null && _nview.IsOwner() && Estado == GuardiaEstado.CustodiarPuesto && !_comp.Anclado)
            {
                _comp.Anclar(zdo.GetVec3(ZdoPuesto, transform.position));
            }

            // Start repeats this step after every component's Awake has run, which covers a
            // MochilaNpc added or configured after this Awake.
            AplicarTierGuardia();
        }

        private void Start()
        {
            AplicarTierGuardia();
        }

        public int TierGuardia
        {
            // GuarnicionRules clamps the world tier to 0..max for the role, where max is 3 for
            // infantry and archers and 4 for the captain. For example, world tier 6 gives 4 for a
            // captain and 3 for an archer, and -1 gives 0.
            get { return GuarnicionRules.TierGuardia((int)Rol, Companeros.TierMundo()); }
        }

        private void AplicarTierGuardia()
        {
            MochilaNpc mochila = GetComponent<MochilaNpc>();
            if (mochila == null) return;
            int tier = TierGuardia;
            // Only a change of tier touches the backpack. TierFijo is set on whichever peer runs
            // this, but Equipar runs on the owner alone.
            if (mochila.TierFijo != tier)
            {
                mochila.TierFijo = tier;
                if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                {
                    mochila.Equipar();
                }
            }
        }

        private ZDO Zdo()
        {
            return _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
        }

        private void Update()
        {
            if (_character == null || _character.IsDead() || _ai == null) return;

            // This owner-only check is throttled to once every 0.5 s of game time.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner() && Time.time >= _revisarEn)
            {
                _revisarEn = Time.time + 0.5f;
                AplicarTierGuardia();
                if (Estado == GuardiaEstado.CustodiarPuesto && !_comp.Anclado)
                {
                    ZDO zdo = Zdo();
                    Vector3 puesto = zdo != null ? zdo.GetVec3(ZdoPuesto, transform.position) : transform.position;
                    // A stored post at the origin counts as unset and falls back to the current
                    // position.
                    if (puesto == Vector3.zero) puesto = transform.position;
                    _comp.Anclar(puesto);
                }
                // A guard in SeguirLider goes through Custodiar, which writes CustodiarPuesto back
                // to the ZDO and moves the post to where the guard stands. On the next check, the
                // branch above anchors it there if the companion is not already anchored.
                if (Estado == GuardiaEstado.SeguirLider)
                    Custodiar(_comp.Lider);
            }

            // This runs on every peer, not just the owner, at most once every 15 s while the AI
            // has a target.
            if (_ai.HaveTarget() && Time.time > _nextShoutTimer)
            {
                _nextShoutTimer = Time.time + 15f;
                Chat.instance?.SetNpcText(
                    gameObject, Vector3.up * 2.2f, 25f, 3.5f, "",
                    PRIRONOR.Core.I18n.Tr.Get("gremio_guard_combat_shout"), false);
            }
        }

        private void Custodiar(Player jugador)
        {
            ZDO zdo = Zdo();
            if (zdo == null) return;
            // Ownership is claimed first, so the ZDO writes that follow are made by this peer as
            // owner.
            if (!_nview.IsOwner())
            {
                _nview.ClaimOwnership();
            }
            _comp.Esperar(jugador);
            zdo.Set(ZdoEstado, (int)GuardiaEstado.CustodiarPuesto);
            zdo.Set(ZdoPuesto, transform.position);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held key or a non-player user gets false and sees no greeting.
            if (hold || !(user is Player)) return false;

            // gremio_rangos: los guardias no son misiones — saludan; mando y
            // rango se ven en la insignia sobre su cabeza
            string saludo = PRIRONOR.Core.I18n.Tr.Get("gremio_guard_greeting");
            Chat.instance?.SetNpcText(gameObject, Vector3.up * 2.2f, 20f, 3.5f,
                PRIRONOR.Core.I18n.Tr.Get(NombreKey), saludo, false);
            return true;
        }

        internal static bool EsGuardia(Character npc)
        {
            return npc != null && npc.GetComponent<GuardiaGremio>() != null;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            Player jugador = user as Player;
            if (jugador != null)
            {
                // gremio_mochilas: aceptar objetos a la mochila en vez de
                // rechazarlos
                MochilaNpc mochila = GetComponent<MochilaNpc>();
                // Whether the item is accepted is whatever MochilaNpc.Recibir returns. Without a
                // backpack, or with a non-player user, the method returns false.
                if (mochila != null) return mochila.Recibir(jugador, item);
            }
            return false;
        }

        public string GetHoverText()
        {
            string nombre = PRIRONOR.Core.I18n.Tr.Get(NombreKey);
            string estado = Estado == GuardiaEstado.CustodiarPuesto
                ? PRIRONOR.Core.I18n.Tr.Get("gremio_guard_status_guarding")
                : PRIRONOR.Core.I18n.Tr.Get("gremio_guard_status_following");
            string interact = "[<color=yellow><b>" + PRIRONOR.Core.TeclasHover.Usar + "</b></color>] " + PRIRONOR.Core.I18n.Tr.Get("conversacion_hablar");
            // gremio_mochilas: resumen de la mochila (se ve en la mira)
            MochilaNpc pertrecho = GetComponent<MochilaNpc>();
            // The backpack summary is a smaller extra line, left out when there is no MochilaNpc.
            string ficha = pertrecho != null ? "\n<size=85%>" + pertrecho.Resumen() + "</size>" : "";
            return "<color=#00FFCC>🛡 " + nombre + " 🛡</color> [" + estado + "]" + ficha + "\n" + interact;
        }

        public string GetHoverName()
        {
            return PRIRONOR.Core.I18n.Tr.Get(NombreKey);
        }

        public float GetHoverOffset() { return 1.8f; }
    }
}
