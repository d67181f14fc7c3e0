// Stand-in for BepInEx's ManualLogSource.
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
    }
}
