// Stand-in for Jotunn's CreatureManager.
using Jotunn.Entities;
namespace Jotunn.Managers
{
    public class CreatureManager
    {
        private static CreatureManager _instance;
        public static CreatureManager Instance => _instance ?? (_instance = new CreatureManager());

        // The creature's prefab goes into ZNetScene like any mod prefab.
        public bool AddCreature(CustomCreature customCreature)
        {
            if (customCreature == null || customCreature.Prefab == null)
            {
                Logger.LogWarning("Custom creature is not valid");
                return false;
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customCreature.Prefab, true));
            return true;
        }
    }
}
