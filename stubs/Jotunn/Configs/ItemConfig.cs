// Stand-in for Jotunn's ItemConfig: name, description, icon and recipe of a mod item.
using UnityEngine;
namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public string CraftingStation { get; set; }
        public string RepairStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
        public int Amount { get; set; } = 1;
        public bool Enabled { get; set; } = true;

        // Onto the cloned item, as Jotunn does when the CustomItem is made.
        public void Apply(GameObject prefab)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
                return;
            var shared = drop.m_itemData.m_shared;
            if (!string.IsNullOrEmpty(Name)) shared.m_name = Name;
            if (!string.IsNullOrEmpty(Description)) shared.m_description = Description;
            if (Icon != null) shared.m_icons = new[] { Icon };
        }
    }
}
