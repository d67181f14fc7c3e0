// Stand-in for Jotunn's CustomPrefab.
namespace Jotunn.Entities
{
    public class CustomPrefab
    {
    }
}
