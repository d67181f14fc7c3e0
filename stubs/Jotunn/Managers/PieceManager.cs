// Stand-in for Jotunn's PieceManager.
namespace Jotunn.Managers
{
    public class PieceManager
    {
    }
}
