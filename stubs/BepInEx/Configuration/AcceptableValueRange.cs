// Stand-in for BepInEx's AcceptableValueRange<T>.
namespace BepInEx.Configuration
{
    public class AcceptableValueRange<T> : AcceptableValueBase
    {
    }
}
