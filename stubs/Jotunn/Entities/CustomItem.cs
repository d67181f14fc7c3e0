// Stand-in for Jotunn's CustomItem.
namespace Jotunn.Entities
{
    public class CustomItem
    {
    }
}
