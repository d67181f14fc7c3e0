// Stand-in for Jotunn's PrefabManager.
namespace Jotunn.Managers
{
    public class PrefabManager
    {
    }
}
