// Stand-in for Jotunn's ItemConfig.
namespace Jotunn.Configs
{
    public class ItemConfig
    {
    }
}
