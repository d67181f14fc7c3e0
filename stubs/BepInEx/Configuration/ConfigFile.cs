// Stand-in for BepInEx's ConfigFile.
namespace BepInEx.Configuration
{
    public class ConfigFile
    {
    }
}
