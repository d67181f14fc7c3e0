// Stand-in for BepInEx's Paths.
namespace BepInEx
{
    public static class Paths
    {
    }
}
