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
        public CustomRecipe Recipe { get; set; }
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
                var receta = ScriptableObject.CreateInstance<Recipe>();
                receta.name = "Recipe_" + name;
                receta.m_item = ItemDrop;
                receta.m_amount = Config.Amount;
                receta.m_enabled = Config.Enabled;
                receta.m_minStationLevel = Config.MinStationLevel;
                Recipe = new CustomRecipe(receta, true, true);
            }
        }

        public override string ToString() => ItemPrefab != null ? ItemPrefab.name : "<null>";
    }
}
