// Stand-in for Jotunn's ZoneManager.
namespace Jotunn.Managers
{
    public class ZoneManager
    {
    }
}
