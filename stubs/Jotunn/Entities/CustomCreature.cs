// Stand-in for Jotunn's CustomCreature.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
namespace Jotunn.Entities
{
    public class CustomCreature
    {
        public GameObject Prefab { get; }

        // A clone of the vanilla creature, with the config's name, faction and group on its Character.
        public CustomCreature(string name, string basePrefabName, CreatureConfig creatureConfig)
        {
            Prefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            Character c = Prefab != null ? Prefab.GetComponent<Character>() : null;
            if (c == null || creatureConfig == null) return;
            if (!string.IsNullOrEmpty(creatureConfig.Name)) c.m_name = creatureConfig.Name;
            if (creatureConfig.Faction.HasValue) c.m_faction = creatureConfig.Faction.Value;
            if (!string.IsNullOrEmpty(creatureConfig.Group)) c.m_group = creatureConfig.Group;
        }
    }
}
