// Stand-in for Jotunn's SkillConfig.
namespace Jotunn.Configs
{
    public class SkillConfig
    {
    }
}
