// Stand-in for Jotunn's CustomItem.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null)
                return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            itemConfig?.Apply(ItemPrefab);
        }

        public override string ToString() => ItemPrefab != null ? ItemPrefab.name : "<null>";
    }
}
