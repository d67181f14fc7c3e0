// Stand-in for Jotunn's CustomLocation.
using Jotunn.Configs;
using UnityEngine;
namespace Jotunn.Entities
{
    public class CustomLocation
    {
        public GameObject Prefab { get; }
        public string Name => Prefab != null ? Prefab.name : null;
        public LocationConfig Config { get; }

        public CustomLocation(GameObject exteriorPrefab, bool fixReference, LocationConfig locationConfig)
        {
            // fixReference is ignored here; Jotunn keeps it.
            Prefab = exteriorPrefab;
            Config = locationConfig;
        }
    }
}
