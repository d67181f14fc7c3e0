// Stand-in for Jotunn's CreatureConfig.
namespace Jotunn.Configs
{
    public class CreatureConfig
    {
        public string Name { get; set; }
        public Character.Faction? Faction { get; set; }
        public string Group { get; set; }
    }
}
