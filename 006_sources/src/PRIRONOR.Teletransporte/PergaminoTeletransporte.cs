/*
 * The teleport scroll item and its hooks into the game. Register clones Resin into a consumable
 * scroll once vanilla prefabs exist and sets its value from the configured price. The Trader.Start
 * postfix puts it on each trader's list. The Humanoid.UseItem prefix routes its use to Usar, which
 * opens the destination window in scroll mode when at least one destination exists.
 */
using HarmonyLib;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.I18n;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Teletransporte
{
    /// <summary>The scroll joins each trader's wares.</summary>
    [HarmonyPatch(typeof(Trader), "Start")]
    public static class PergaminoEnMercaderes
    {
        static void Postfix(Trader __instance)
        {
            if (__instance == null || ObjectDB.instance == null) return;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(PergaminoTeletransporte.PrefabName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;
            // Returns early if the trader already sells the scroll, so a repeated Start adds no
            // duplicate.
            for (int k = 0; k < __instance.m_items.Count; k++)
                if (__instance.m_items[k]?.m_prefab == drop) return;
            // An empty required key keeps the scroll on sale from the start. The price is clamped
            // to at least 1 and falls back to 60 when the config entry is missing.
            __instance.m_items.Add(new Trader.TradeItem
            {
                m_prefab = drop,
                m_stack = 1,
                m_price = Mathf.Max(1, MTTeletransportePlugin.PrecioPergamino?.Value ?? 60),
                m_requiredGlobalKey = ""
            });
        }
    }

    /// <summary>The guild's teleport scroll (crafting, model, usage).</summary>
    public static class PergaminoTeletransporte
    {
        public const string PrefabName = "MT_PergaminoGremio";
        const string NameKey = "tele_pergamino";

        public static bool Es(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            // Matches either by the prefab the item drops as or by its translated name token, so
            // an item whose drop prefab is unset can still match.
            return item.m_dropPrefab?.name == PrefabName
                || (item.m_shared != null && item.m_shared.m_name == Tr.Token(NameKey));
        }

        static void PonerModelo(GameObject prefab)
        {
            ModeloCirculo.PonerEnObjeto(prefab, "pergamino_teletransporte");
        }

        public static bool Usar(Player player, ItemDrop.ItemData item, Inventory inv)
        {
            if (player == null || player != Player.m_localPlayer) return false;
            if (RedCirculos.ObtenerDestinos(player, null, 6f).Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, Tr.Get("tele_pergamino_no_destinations"));
                return false;
            }
            VentanaDestinosCirculo.Abrir(VentanaDestinosCirculo.ModoApertura.Pergamino, item, inv);
            return true;
        }

        public static void Register()
        {
            // The scroll is a clone of Resin, so registration is skipped when that prefab is
            // missing.
            if (PrefabManager.Instance.GetPrefab("Resin") == null) return;
            var item = new CustomItem(PrefabName, "Resin", new ItemConfig
            {
                Name = Tr.Token(NameKey),
                Description = Tr.Token("tele_pergamino_d"),
                Icon = Iconos.Get("pergamino_teletransporte"),
                Amount = 1
            });
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_maxStackSize = 10;
            shared.m_weight = 0.2f;
            PonerModelo(item.ItemPrefab);
            ItemManager.Instance.AddItem(item);
            ValorObjeto.Fijar(PrefabName, MTTeletransportePlugin.PrecioPergamino.Value);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    public static class PergaminoTeletransporteUsoPatch
    {
        static bool Prefix(Humanoid __instance, Inventory __0, ItemDrop.ItemData __1)
        {
            if (__1 == null || !PergaminoTeletransporte.Es(__1)) return true;
            // The scroll never goes through the vanilla path. Another humanoid's use is blocked,
            // and the local player's goes to Usar with the given inventory or, when that is null,
            // the player's own.
            if (!(__instance is Player p) || p != Player.m_localPlayer) return false;
            PergaminoTeletransporte.Usar(p, __1, __0 ?? p.GetInventory());
            return false;
        }
    }

}
