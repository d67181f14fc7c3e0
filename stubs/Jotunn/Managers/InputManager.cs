// Stand-in for Jotunn's InputManager.
namespace Jotunn.Managers
{
    public class InputManager
    {
    }
}
