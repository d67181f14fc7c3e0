// Stand-in for Jotunn's CustomLocation.
namespace Jotunn.Entities
{
    public class CustomLocation
    {
    }
}
