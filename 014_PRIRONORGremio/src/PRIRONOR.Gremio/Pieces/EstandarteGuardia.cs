/*
 * Adds a hammer-built guild banner piece and its behaviour. The banner is cloned from the first of
 * three existing prefabs that is found. Interacting with it shows a centred message, and hovering
 * shows its name and the use key. Register builds the Jotunn piece config, puts the guild model on
 * the clone, relaxes its placement rules and attaches this component and the sale component. A
 * Harmony postfix on the placement-ghost update marks the banner ghost invalid when no qualifying
 * circle is close enough, and shows a warning at most every four seconds.
 */
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Gremio.Pieces
{
    /// Pieza del estandarte del gremio, construible con el martillo.
    public class EstandarteGuardia : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Shared with the placement patch, which compares the ghost's prefab name against this
        /// value.
        /// </summary>
        public const string PrefabName = "MT_EstandarteGuardia";

        /// <summary>
        /// A held interaction or a non-player user is refused with false. A single press by a
        /// player only shows the dispatch message and reports the interaction as handled.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player p)) { return false; }
            p.Message(MessageHud.MessageType.Center, Tr.Get("gremio_banner_dispatch"));
            return true;
        }

        /// <summary>
        /// Using an item on the banner is never accepted.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        public string GetHoverText()
        {
            // The first line is the name. The second line is the use key in yellow bold, followed
            // by the same text that Interact shows.
            return Tr.Get("gremio_banner_name") + "\n[<color=yellow><b>" + TeclasHover.Usar + "</b></color>] " + Tr.Get("gremio_banner_dispatch");
        }

        public string GetHoverName() { return Tr.Get("gremio_banner_name"); }
        public float GetHoverOffset() { return 1.5f; }

        /// <summary>
        /// Clears the floor, ceiling, ground, wood and clip restrictions the clone inherited from
        /// its source prefab, but keeps it off tilting surfaces and out of water. A null piece is
        /// ignored.
        /// </summary>
        private static void DePie(Piece pieza)
        {
            if (pieza == null) { return; }
            pieza.m_notOnFloor = false;
            pieza.m_inCeilingOnly = false;
            pieza.m_groundOnly = false;
            pieza.m_notOnWood = false;
            pieza.m_clipEverything = false;
            pieza.m_notOnTiltingSurface = true;
            pieza.m_noInWater = true;
        }

        public static void Register()
        {
            // If none of the three prefabs exists, nothing is registered at all.
            GameObject pieza = PrefabManager.Instance.GetPrefab("piece_banner01")
                ?? PrefabManager.Instance.GetPrefab("sign")
                ?? PrefabManager.Instance.GetPrefab("piece_artisanstation");
            if (pieza == null) { return; }

            PieceConfig config = new PieceConfig
            {
                Name = Tr.Token("gremio_banner_name"),
                Description = Tr.Token("gremio_banner_desc"),
                Icon = Iconos.Get("estandarte_guardia"),
                PieceTable = "_HammerPieceTable",
                Category = Piece.PieceCategory.Misc.ToString()
            };
            // Cost is 10 Wood, 4 DeerHide and 2 Bronze, each passed with 0 per level and the final
            // flag set.
            config.AddRequirement(new RequirementConfig("Wood", 10, 0, true));
            config.AddRequirement(new RequirementConfig("DeerHide", 4, 0, true));
            config.AddRequirement(new RequirementConfig("Bronze", 2, 0, true));

            // The clone takes the name in PrefabName. Components are attached and the piece is
            // registered only if the clone was actually produced.
            CustomPiece custom = new CustomPiece(PrefabName, pieza.name, config);
            if (custom.PiecePrefab != null)
            {
                ModeloGremio.PonerEnPieza(custom.PiecePrefab, "gremio_estandarte");
                DePie(custom.PiecePrefab.GetComponent<Piece>());
                // The interaction component is added only when missing, but VentaConEstandarte
                // below is added without a check.
                if (custom.PiecePrefab.GetComponent<EstandarteGuardia>() == null)
                {
                    custom.PiecePrefab.AddComponent<EstandarteGuardia>();
                }
                custom.PiecePrefab.AddComponent<PRIRONOR.Gremio.Viajes.VentaConEstandarte>();
                PieceManager.Instance.AddPiece(custom);
                Debug.Log("[PRIRONOR.Gremio] Pieza 'MT_EstandarteGuardia' registrada en el Martillo.");
            }
        }
    }

    /// Con el módulo de viaje instalado, el estandarte solo se coloca junto a un
    /// círculo propio, activado por el jugador o vendido por él.
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class EstandarteJuntoACirculo
    {
        /// <summary>
        /// Private game members reached by reflection. If either field is not found the postfix
        /// does nothing, and a missing method is simply not invoked.
        /// </summary>
        private static readonly FieldInfo Fantasma = AccessTools.Field(typeof(Player), "m_placementGhost");
        private static readonly FieldInfo Estado = AccessTools.Field(typeof(Player), "m_placementStatus");
        private static readonly MethodInfo Valido = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
        /// <summary>
        /// Enum value for the status field, built once on first use and then reused.
        /// </summary>
        private static object _invalido;
        /// <summary>
        /// Game time before which no new warning is shown.
        /// </summary>
        private static float _avisoHasta;

        /// <summary>
        /// Without the teleport module every position is allowed. Otherwise the nearest circle
        /// within RadioEstandarte must exist and must be either built, activated by this player, or
        /// sold by them, which means its seller ID equals the player's ID.
        /// </summary>
        public static bool Permitido(Player p, Vector3 pos)
        {
            if (!Modulos.Instalado(Modulo.Teletransporte)) { return true; }
            PRIRONOR.Core.Viaje.ICirculoMundo dueno = PRIRONOR.Core.Viaje.Circulos.Cercano(pos, PRIRONOR.Gremio.Viajes.ConfigViajes.RadioEstandarte.Value);
            return dueno != null && (dueno.Dueno == PRIRONOR.Core.Viaje.DuenoCirculo.Construido || dueno.ActivadoPor(p) || dueno.Vendedor == p.GetPlayerID());
        }

        private static void Postfix(Player __instance)
        {
            // Only the local player's ghost is checked.
            if (__instance != Player.m_localPlayer || Fantasma == null || Estado == null) { return; }
            GameObject ghost = Fantasma.GetValue(__instance) as GameObject;
            // Only an active ghost of this banner is affected; other pieces keep the game's own
            // verdict.
            if (ghost == null || !ghost.activeSelf || Utils.GetPrefabName(ghost) != EstandarteGuardia.PrefabName) { return; }
            if (Permitido(__instance, ghost.transform.position)) { return; }

            // Converts the integer 1 into the status field's enum type, since that type is only
            // known through reflection.
            if (_invalido == null) { _invalido = System.Enum.ToObject(Estado.FieldType, 1); }
            // Running as a postfix, this overwrites whatever status the original update computed
            // for this frame.
            Estado.SetValue(__instance, _invalido);
            Valido?.Invoke(__instance, new object[] { false });
            // Throttles the warning: a refusal at t=10 shows it, and the next one shows at t=14 or
            // later.
            if (Time.time < _avisoHasta) { return; }
            _avisoHasta = Time.time + 4f;
            // The message includes the allowed radius rounded to a whole number.
            __instance.Message(MessageHud.MessageType.TopLeft,
                Tr.Get("gremio_banner_solo_circulo", Mathf.RoundToInt(PRIRONOR.Gremio.Viajes.ConfigViajes.RadioEstandarte.Value)));
        }
    }
}
