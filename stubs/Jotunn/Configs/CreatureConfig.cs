// Stand-in for Jotunn's CreatureConfig.
namespace Jotunn.Configs
{
    public class CreatureConfig
    {
    }
}
