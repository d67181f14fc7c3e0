// Stand-in for Jotunn's CommandManager.
namespace Jotunn.Managers
{
    public class CommandManager
    {
    }
}
