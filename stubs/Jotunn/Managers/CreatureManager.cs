// Stand-in for Jotunn's CreatureManager.
using System.Collections.Generic;
using Jotunn.Entities;
namespace Jotunn.Managers
{
    public class CreatureManager
    {
        private static CreatureManager _instance;
        public static CreatureManager Instance => _instance ?? (_instance = new CreatureManager());

        private readonly List<CustomCreature> _criaturas = new List<CustomCreature>();

        public bool AddCreature(CustomCreature customCreature)
        {
            if (customCreature == null || customCreature.Prefab == null) return false;
            foreach (CustomCreature c in _criaturas)
                if (c.Prefab.name == customCreature.Prefab.name)
                {
                    Logger.LogWarning("Custom creature " + customCreature + " already exists");
                    return false;
                }
            _criaturas.Add(customCreature);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customCreature.Prefab, true));
            return true;
        }
    }
}
