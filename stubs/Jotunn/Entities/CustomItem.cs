// Stand-in for Jotunn's CustomItem: a mod item cloned from a vanilla (or mod) prefab, with its config and recipe.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public Recipe Recipe { get; set; }
        public ItemConfig Config { get; }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            Config = itemConfig ?? new ItemConfig();
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null)
                return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            Config.Apply(ItemPrefab);
            if (ItemDrop != null && Config.Requirements != null && Config.Requirements.Length > 0)
            {
                Recipe = ScriptableObject.CreateInstance<Recipe>();
                Recipe.name = "Recipe_" + name;
                Recipe.m_item = ItemDrop;
                Recipe.m_amount = Config.Amount;
                Recipe.m_enabled = Config.Enabled;
                Recipe.m_minStationLevel = Config.MinStationLevel;
            }
        }

        public override string ToString() => ItemPrefab != null ? ItemPrefab.name : "<null>";
    }
}
