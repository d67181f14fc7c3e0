// Stand-in for BepInEx's ConfigEntryBase.
namespace BepInEx.Configuration
{
    public class ConfigEntryBase
    {
    }
}
