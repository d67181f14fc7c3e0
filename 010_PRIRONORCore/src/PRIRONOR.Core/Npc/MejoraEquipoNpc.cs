/*
 * Lets a following companion with gold buy one equipment upgrade from a shop within 12 m. Intentar
 * reads the shop's stock and keeps equipable items that match an equipped item's slot and have a
 * positive price. It builds parallel lists of prefab id, value, current item value and price, and
 * hands them to MejoraRules.Elegir. If an index comes back and the shop actually charges, the
 * backpack pays and the companion announces the item's localized name in chat.
 */
using System.Collections.Generic;
using PRIRONOR.Core.Economia;
using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    // Revisa si en una tienda cercana hay algo que le sirva mejor que lo que lleva en el mismo hueco; si el precio cabe en sus arcas, lo compra.
    internal static class MejoraEquipoNpc
    {
        private const float Radio = 12f;

        /// <summary>
        /// These lists are static and reused on every call instead of being allocated each time.
        /// The candidate lists are cleared at the start of each attempt.
        /// </summary>
        private static readonly List<string> Ids = new List<string>(48);
        private static readonly List<ItemDrop.ItemData> Candidatas = new List<ItemDrop.ItemData>(16);
        private static readonly List<float> Valores = new List<float>(16);
        private static readonly List<float> Actuales = new List<float>(16);
        private static readonly List<int> Precios = new List<int>(16);
        private static readonly List<string> Prefabs = new List<string>(16);

        public static void Intentar(MochilaNpc m, Humanoid h, CompaneroNpc comp)
        {
            // Leaves before any shop lookup unless the companion is following, has more than zero
            // gold and m.PuedeMejorar allows it.
            if (m == null || h == null || comp == null || !comp.Siguiendo || m.Oro <= 0 || !m.PuedeMejorar())
            {
                return;
            }

            var tienda = Tiendas.Cercana(h.transform.position, Radio);
            if (tienda == null || ObjectDB.instance == null)
            {
                return;
            }

            tienda.ExistenciasNpc(Ids);
            Candidatas.Clear();
            Valores.Clear();
            Actuales.Clear();
            Precios.Clear();
            Prefabs.Clear();

            var equipado = h.GetInventory().GetEquippedItems();
            foreach (var id in Ids)
            {
                var p = ObjectDB.instance.GetItemPrefab(id);
                var drop = p != null ? p.GetComponent<ItemDrop>() : null;
                if (drop == null || !drop.m_itemData.IsEquipable())
                {
                    continue;
                }

                var hueco = Hueco(equipado, drop.m_itemData);
                // With nothing equipped in the matching slot there is no value to compare against,
                // so the item is not considered.
                if (hueco == null)
                {
                    continue;
                }

                var precio = tienda.PrecioNpc(id);
                if (precio <= 0)
                {
                    continue;
                }

                // The four lists are filled together, so index i means the same item in each.
                // Elegir relies on that, and Prefabs[elegida] below does too.
                Prefabs.Add(id);
                Valores.Add(ValorObjeto.ValorPrefab(id));
                Actuales.Add(ValorObjeto.Valor(hueco));
                Precios.Add(precio);
            }

            // Se cuenta el intento aunque no haya nada que comprar: si no, cada compañero revisaría la tienda en cada frame.
            var elegida = MejoraRules.Elegir(Valores, Precios, Actuales, m.Oro);
            m.MarcarIntentoMejora();
            // Example: current value 50 and candidate value 80. 80 > 52.5 and 80 ≤ max(90, 80), so
            // it counts as an upgrade. It is then bought only if its price is at most 0.6 of the
            // gold.
            if (elegida < 0)
            {
                return;
            }

            // The gold is passed as a limit. A result of zero or less means nothing was bought, so
            // nothing is charged to the backpack.
            var pagado = tienda.ComprarParaNpc(Prefabs[elegida], 1, m.Oro);
            if (pagado <= 0)
            {
                return;
            }

            m.PagarMejora(pagado, Prefabs[elegida]);
            var pre = ObjectDB.instance.GetItemPrefab(Prefabs[elegida]);
            // Falls back to the raw prefab id as the name if the prefab can no longer be found.
            var nombre = pre != null ? I18n.Tr.Localize(pre.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) : Prefabs[elegida];
            Chat.instance?.SetNpcText(h.gameObject, Vector3.up * 2.2f, 20f, 5f, h.GetHoverName(), I18n.Tr.Get("core_npc_mejora", nombre), false);
        }

        // Sólo cabe en el hueco de su mismo tipo (un casco en la pierna, no): y si es un arma, con la misma habilidad.
        private static ItemDrop.ItemData Hueco(List<ItemDrop.ItemData> equipado, ItemDrop.ItemData nuevo)
        {
            var sn = nuevo.m_shared;
            foreach (var itemData in equipado)
            {
                var s = itemData.m_shared;
                if (s.m_itemType != sn.m_itemType)
                {
                    continue;
                }

                // Armour only needs the same item type. A weapon also needs the same skill, so a
                // sword never counts as replacing an axe. The first matching equipped item is
                // returned.
                if (EsArma(sn.m_itemType) && s.m_skillType != sn.m_skillType)
                {
                    continue;
                }

                return itemData;
            }

            return null;
        }

        private static bool EsArma(ItemDrop.ItemData.ItemType t)
        {
            // TwoHandedWeaponLeft also counts as a weapon, so it too is matched by skill.
            return t == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || t == ItemDrop.ItemData.ItemType.Bow
                || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }
    }
}
