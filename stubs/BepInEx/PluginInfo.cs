// Stand-in for BepInEx's PluginInfo.
namespace BepInEx
{
    public class PluginInfo
    {
    }
}
