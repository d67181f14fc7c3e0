// Stand-in for Jotunn's CustomPiece.
namespace Jotunn.Entities
{
    public class CustomPiece
    {
    }
}
