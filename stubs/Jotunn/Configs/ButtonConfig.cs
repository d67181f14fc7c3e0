// Stand-in for Jotunn's ButtonConfig.
namespace Jotunn.Configs
{
    public class ButtonConfig
    {
    }
}
