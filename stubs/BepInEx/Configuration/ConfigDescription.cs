// Stand-in for BepInEx's ConfigDescription.
namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
    }
}
