// Stand-in for Jotunn's ItemConfig.
using UnityEngine;
namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public int Amount { get; set; } = 1;

        /// <summary>Writes the config into the prefab's item data.</summary>
        public void Apply(GameObject prefab)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
                return;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
            if (Icon != null) shared.m_icons = new[] { Icon };
        }
    }
}
