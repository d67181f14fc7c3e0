// Stand-in for Jotunn's GUIManager.
namespace Jotunn.Managers
{
    public class GUIManager
    {
    }
}
