/*
 * Buildable hammer piece for a guild market stall. It has a static catalog of six resource items
 * priced in gold. Using the stall opens an NPC merchant with the General profile; if the merchant
 * cannot open, the catalog is printed to chat and console. ComprarArticulo runs a purchase through
 * fixed checks and charges coins only after every check that could fail without cost has passed.
 * Register clones a vanilla station piece, adds the stall's own model and this component, and adds
 * it to the hammer table.
 */
using System.Collections.Generic;
using System.Text;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Comercio;
using PRIRONOR.Core;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Planos;
using UnityEngine;

namespace PRIRONOR.Gremio.Comercio
{
    /// <summary>
    /// Pieza construible "Puesto de Mercado del Gremio": abre el comerciante NPC del Gremio y, si no
    /// puede abrirse, muestra el catálogo simple del puesto.
    /// </summary>
    public class PuestoMercadoGremio : MonoBehaviour, Interactable, Hoverable
    {
        public const string PrefabName = "MT_PuestoMercadoGremio";

        /// <summary>Catálogo canónico del puesto del Gremio.</summary>
        public static readonly List<ArticuloComercio> Catalogo;

        static PuestoMercadoGremio()
        {
            // Items of the same category are kept next to each other, because MostrarCatalogo
            // prints a header whenever the category differs from the last shown item; interleaving
            // them would repeat headers.
            Catalogo = new List<ArticuloComercio>
            {
                new ArticuloComercio("cobre", "gremio_shop_copper", "Copper", 5, 45, "Minero", "defeated_eikthyr", "$enemy_eikthyr"),
                new ArticuloComercio("estaño", "gremio_shop_tin", "Tin", 5, 45, "Minero", "defeated_eikthyr", "$enemy_eikthyr"),
                new ArticuloComercio("bronce", "gremio_shop_bronze", "Bronze", 5, 90, "Minero", "defeated_eikthyr", "$enemy_eikthyr"),
                new ArticuloComercio("hierro", "gremio_shop_iron", "Iron", 5, 160, "Minero", "defeated_gdking", "$enemy_gdking"),
                new ArticuloComercio("madera_noble", "gremio_shop_finewood", "FineWood", 20, 40, "Bastonero", "defeated_eikthyr", "$enemy_eikthyr"),
                new ArticuloComercio("nucleos_surtling", "gremio_shop_surtling", "SurtlingCore", 4, 80, "Bastonero", "defeated_eikthyr", "$enemy_eikthyr")
            };
        }

        private ComercianteNpc _comerciante;

        private void Awake()
        {
            // Each placed stall gets its own merchant, attached when the object wakes.
            _comerciante = ComercianteNpc.Agregar(gameObject, PerfilesComercio.General);
        }

        private void Start()
        {
            // Si la pieza queda flotando más de 0,05 m por encima del suelo, la baja al suelo y, si este
            // cliente es el dueño, actualiza también la posición guardada en red.
            if (PlanoInteligente.Suelo(transform.position, out float suelo) && transform.position.y > suelo + 0.05f)
            {
                transform.position = new Vector3(transform.position.x, suelo, transform.position.z);
                ZNetView znv = GetComponent<ZNetView>();
                if (znv != null && znv.IsValid() && znv.IsOwner())
                {
                    // The ZDO may be null; in that case only the local transform moves.
                    znv.GetZDO()?.SetPosition(transform.position);
                }
            }
        }

        /// <summary>
        /// Held presses and non-player users are ignored. A tap from a player always returns true,
        /// whether the merchant opens or the fallback catalog is shown.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player player))
            {
                return false;
            }

            // Comerciante NPC del puesto.
            if (_comerciante != null && _comerciante.Abrir(player))
            {
                return true;
            }

            // Si no se abre, muestra el catálogo simple.
            MostrarCatalogo(player);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public string GetHoverText()
        {
            string title = Tr.Get("gremio_mercado_name");
            string useAction = $"[<color=yellow><b>{TeclasHover.Usar}</b></color>] " + Tr.Get("com_trade_action");

            return title + "\n" + useAction;
        }

        public string GetHoverName()
        {
            return Tr.Get("gremio_mercado_name");
        }

        public float GetHoverOffset()
        {
            return 1.5f;
        }

        /// <summary>
        /// Items that are not available are left out entirely. Available items that are still
        /// locked are listed with a tag naming the boss they need.
        /// </summary>
        public static void MostrarCatalogo(Player player)
        {
            if (player == null) return;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("════════════════════════════════════════════════════");
            sb.AppendLine("  ★ " + Tr.Get("gremio_mercado_title") + " ★");
            sb.AppendLine("  [" + Tr.Get("gremio_mercado_subtitle") + "]");
            sb.AppendLine("════════════════════════════════════════════════════");

            // Starting from an empty string makes the first listed item print its category header.
            string currentCat = "";
            for (int i = 0; i < Catalogo.Count; i++)
            {
                ArticuloComercio art = Catalogo[i];
                if (!art.Disponible()) continue;

                if (art.Categoria != currentCat)
                {
                    currentCat = art.Categoria;
                    sb.AppendLine($"<color=#FFD700>--- {currentCat} ---</color>");
                }

                string itemName = Tr.Get(art.NombreKey);
                string lockedTag = art.Desbloqueado() ? "" : $" <color=#FF6666>({Tr.Get("gremio_requires_boss", art.NombreJefe())})</color>";

                // The id is left-padded to 18 characters, and the quantity and gold cost follow
                // the localized name.
                sb.AppendLine($"• <color=#00FFCC>{art.Id,-18}</color> : {itemName} (x{art.Cantidad}) — <color=#FFD700>{Tr.Get("gremio_cost_gold", art.CosteOro)}</color>{lockedTag}");
            }

            sb.AppendLine("════════════════════════════════════════════════════");
            sb.AppendLine(Tr.Get("gremio_shop_buy_hint"));
            sb.AppendLine("════════════════════════════════════════════════════");

            string output = sb.ToString();
            ((Terminal)Chat.instance)?.AddString(output);
            // The same text goes to chat and to the console, and the center message only announces
            // that the list is open.
            Console.instance?.Print(output);
            player.Message(MessageHud.MessageType.Center, Tr.Get("gremio_mercado_opened"));
        }

        /// <summary>
        /// Checks run in this order: the item exists and is available, it is unlocked, there is
        /// enough gold, the prefab resolves, and the inventory has room. Coins are withdrawn only
        /// after all of these pass, and the item is added after that.
        /// </summary>
        public static bool ComprarArticulo(Player player, string articuloId)
        {
            if (player == null || string.IsNullOrEmpty(articuloId)) return false;

            ArticuloComercio article = null;
            for (int i = 0; i < Catalogo.Count; i++)
            {
                // First available entry whose id matches, ignoring case. Unavailable items cannot
                // be bought even with the right id.
                if (Catalogo[i].Disponible() && string.Equals(Catalogo[i].Id, articuloId, System.StringComparison.OrdinalIgnoreCase))
                {
                    article = Catalogo[i];
                    break;
                }
            }

            if (article == null)
            {
                player.Message(MessageHud.MessageType.Center, Tr.Get("gremio_item_not_found"));
                return false;
            }

            if (!article.Desbloqueado())
            {
                player.Message(MessageHud.MessageType.Center, Tr.Get("gremio_requires_boss", article.NombreJefe()));
                return false;
            }

            // Comprueba el oro; más abajo se descuenta solo la cantidad exacta con Monedas.Retirar.
            int oroActual = Monedas.Contar(player.GetInventory());
            // Example: with cost 45 and 30 coins held, the not-enough-gold message shows 45 and 30
            // and nothing is charged.
            if (oroActual < article.CosteOro)
            {
                string reqMsg = string.Format(Tr.Get("gremio_not_enough_gold"), article.CosteOro, oroActual);
                player.Message(MessageHud.MessageType.Center, reqMsg);
                return false;
            }

            GameObject itemPrefab = PrefabManager.Instance.GetPrefab(article.PrefabName);
            if (itemPrefab == null)
            {
                // Prefab faltante: no se ha cobrado nada aún (se retira tras estos chequeos).
                player.Message(MessageHud.MessageType.Center, Tr.Get("gremio_item_not_found"));
                return false;
            }
            // Room is checked before payment, so a full inventory keeps the player's coins.
            if (!player.GetInventory().CanAddItem(itemPrefab, article.Cantidad))
            {
                player.Message(MessageHud.MessageType.Center, Tr.Get("gremio_inventory_full"));
                return false;
            }

            // Withdrawal can still fail after the count check. The message then repeats the
            // earlier count.
            if (!Monedas.Retirar(player.GetInventory(), article.CosteOro))
            {
                string reqMsg = string.Format(Tr.Get("gremio_not_enough_gold"), article.CosteOro, oroActual);
                player.Message(MessageHud.MessageType.Center, reqMsg);
                return false;
            }

            // The item is added only after payment has succeeded.
            player.GetInventory().AddItem(itemPrefab, article.Cantidad);

            string successMsg = string.Format(Tr.Get("gremio_purchase_success"), Tr.Get(article.NombreKey), article.Cantidad, article.CosteOro);
            player.Message(MessageHud.MessageType.Center, successMsg);
            ((Terminal)Chat.instance)?.AddString("[Gremio] <color=#00FF88>" + successMsg + "</color>");
            return true;
        }

        public static void Register()
        {
            // Base prefab fallback chain: artisan station, then stonecutter, then wood floor. If
            // none resolves, nothing is registered.
            GameObject basePrefab = PrefabManager.Instance.GetPrefab("piece_artisanstation")
                                    ?? PrefabManager.Instance.GetPrefab("piece_stonecutter")
                                    ?? PrefabManager.Instance.GetPrefab("wood_floor");

            if (basePrefab == null) return;

            PieceConfig config = new PieceConfig
            {
                Name = Tr.Token("gremio_mercado_name"),
                Description = Tr.Token("gremio_mercado_desc"),
                Icon = Iconos.Get("puesto_mercado"),
                PieceTable = "_HammerPieceTable",
                Category = Piece.PieceCategory.Misc.ToString()
            };

            config.AddRequirement(new RequirementConfig("Wood", 10));
            config.AddRequirement(new RequirementConfig("DeerHide", 4));
            config.AddRequirement(new RequirementConfig("Bronze", 2));

            CustomPiece customPiece = new CustomPiece(PrefabName, basePrefab.name, config);
            if (customPiece.PiecePrefab != null)
            {
                // Modelo propio del puesto sobre la pieza base.
                ModeloGremio.PonerEnPieza(customPiece.PiecePrefab, "puesto_mercado", 1f, false);
                // Guards against adding a second stall component if the cloned prefab already
                // carries one.
                if (customPiece.PiecePrefab.GetComponent<PuestoMercadoGremio>() == null)
                {
                    customPiece.PiecePrefab.AddComponent<PuestoMercadoGremio>();
                }
                Core.Modelos.InteraccionPropia.Dejar<PuestoMercadoGremio>(customPiece.PiecePrefab);
                PieceManager.Instance.AddPiece(customPiece);
                Debug.Log("[PRIRONOR.Gremio] Pieza 'MT_PuestoMercadoGremio' registrada en el Martillo.");
            }
        }
    }
}
