// Stand-in for BepInEx's Chainloader.
namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
    }
}
