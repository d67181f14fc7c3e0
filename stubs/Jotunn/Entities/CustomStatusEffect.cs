// Stand-in for Jotunn's CustomStatusEffect.
namespace Jotunn.Entities
{
    public class CustomStatusEffect
    {
    }
}
