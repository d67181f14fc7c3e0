// Stand-in for BepInEx's ConfigEntry<T>.
namespace BepInEx.Configuration
{
    public class ConfigEntry<T> : ConfigEntryBase
    {
    }
}
