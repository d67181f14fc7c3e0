// Stand-in for BepInEx's ConfigDefinition.
namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
    }
}
