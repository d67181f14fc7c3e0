// Stand-in for Jotunn's CustomCreature.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
namespace Jotunn.Entities
{
    public class CustomCreature
    {
        public GameObject Prefab { get; }

        public CustomCreature(string name, string basePrefabName, CreatureConfig creatureConfig)
        {
            Prefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (Prefab != null) creatureConfig?.Apply(Prefab);
        }

        public override string ToString() => Prefab != null ? Prefab.name : "<null>";
    }
}
