// Stand-in for Jotunn's RequirementConfig.
namespace Jotunn.Configs
{
    public class RequirementConfig
    {
    }
}
