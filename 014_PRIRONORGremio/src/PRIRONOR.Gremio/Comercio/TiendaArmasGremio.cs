/*
 * Buildable hammer piece for a guild weapon shop with an Armeria-profile NPC merchant. A plain tap
 * opens the merchant. The alternate interaction, shown in the hover text as L.Shift, buys the
 * healer service for the player and their party. Unlike the market stall, there is no printed
 * catalog fallback. Register clones a vanilla station piece, adds the shop model and this
 * component, and adds it to the hammer table.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Comercio;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Gremio.Comercio
{
    /// <summary>
    /// Pieza construible "Tienda de Armas y Equipo del Gremio".
    /// </summary>
    public class TiendaArmasGremio : MonoBehaviour, Interactable, Hoverable
    {
        public const string PrefabName = "MT_TiendaArmasGremio";
        private ComercianteNpc _comerciante;

        private void Awake()
        {
            // Each placed shop gets its own merchant, attached when the object wakes.
            _comerciante = ComercianteNpc.Agregar(gameObject, PerfilesComercio.Armeria);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses and non-player users are ignored.
            if (hold || !(user is Player player))
            {
                return false;
            }

            // Interacción alternativa: servicio de curación.
            if (alt)
            {
                // The result of the healing service is returned as is, so a failed payment reports
                // false.
                return ServicioCurandero.Curar(player);
            }

            // Comerciante NPC de armería.
            return _comerciante != null && _comerciante.Abrir(player);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public string GetHoverText()
        {
            return Tr.Get("gremio_tienda_armas_name") + "\n" +
                   $"[<color=yellow><b>{TeclasHover.Usar}</b></color>] " + Tr.Get("com_trade_action") + "\n" +
                   $"[<color=yellow><b>L.Shift + {TeclasHover.Usar}</b></color>] " + Tr.Get("gremio_mercado_heal_service") + $" ({Tr.Get("gremio_cost_gold", ServicioCurandero.Coste)})";
        }

        public string GetHoverName()
        {
            return Tr.Get("gremio_tienda_armas_name");
        }

        public float GetHoverOffset()
        {
            return 1.5f;
        }

        public static void Register()
        {
            // Falls back to the workbench base when the artisan station is not found. If neither
            // resolves, the shop is not registered.
            GameObject basePrefab = PrefabManager.Instance.GetPrefab("piece_artisanstation")
                                    ?? PrefabManager.Instance.GetPrefab("piece_table");

            if (basePrefab == null) return;

            PieceConfig config = new PieceConfig
            {
                Name = Tr.Token("gremio_tienda_armas_name"),
                Description = Tr.Token("gremio_tienda_armas_desc"),
                Icon = Iconos.Get("tienda_armas"),
                PieceTable = "_HammerPieceTable",
                Category = Piece.PieceCategory.Misc.ToString()
            };

            config.AddRequirement(new RequirementConfig("Wood", 20));
            config.AddRequirement(new RequirementConfig("DeerHide", 6));
            config.AddRequirement(new RequirementConfig("Bronze", 4));

            CustomPiece customPiece = new CustomPiece(PrefabName, basePrefab.name, config);
            if (customPiece.PiecePrefab != null)
            {
                ModeloGremio.PonerEnPieza(customPiece.PiecePrefab, "tienda_armas", 1f, true);
                // The component is added without the duplicate check that the market stall uses.
                customPiece.PiecePrefab.AddComponent<TiendaArmasGremio>();
                Core.Modelos.InteraccionPropia.Dejar<TiendaArmasGremio>(customPiece.PiecePrefab);
                PieceManager.Instance.AddPiece(customPiece);
            }
        }
    }
}
