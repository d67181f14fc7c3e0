// Stand-in for Jotunn's CreatureManager.
namespace Jotunn.Managers
{
    public class CreatureManager
    {
    }
}
