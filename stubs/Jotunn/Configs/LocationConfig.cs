// Stand-in for Jotunn's LocationConfig.
namespace Jotunn.Configs
{
    public class LocationConfig
    {
    }
}
