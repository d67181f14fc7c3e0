// Stand-in for Jotunn's ItemManager.
namespace Jotunn.Managers
{
    public class ItemManager
    {
    }
}
