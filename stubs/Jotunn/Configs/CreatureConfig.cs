// Stand-in for Jotunn's CreatureConfig.
namespace Jotunn.Configs
{
    public class CreatureConfig
    {
        public string Name { get; set; }
        public Character.Faction? Faction { get; set; }
        public string Group { get; set; }

        /// <summary>Onto the cloned creature, as Jotunn does.</summary>
        public void Apply(UnityEngine.GameObject prefab)
        {
            Character c = prefab.GetComponent<Character>();
            if (c == null) return;
            if (!string.IsNullOrEmpty(Name)) c.m_name = Name;
            if (Faction.HasValue) c.m_faction = Faction.Value;
            if (Group != null) c.m_group = Group;
        }
    }
}
