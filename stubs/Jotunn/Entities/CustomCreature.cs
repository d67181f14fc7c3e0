// Stand-in for Jotunn's CustomCreature.
namespace Jotunn.Entities
{
    public class CustomCreature
    {
    }
}
