// Stand-in for Jotunn's CustomPrefab: a prefab a mod adds to the game (registered into ZNetScene by the PrefabManager).
using UnityEngine;
namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }
        public bool FixReference { get; set; }

        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
            FixReference = fixReference;
        }

        public override string ToString() => Prefab != null ? Prefab.name : "<null>";
    }
}
