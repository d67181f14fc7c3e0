// Stand-in for Jotunn's AssetUtils.
namespace Jotunn.Utils
{
    public static class AssetUtils
    {
    }
}
