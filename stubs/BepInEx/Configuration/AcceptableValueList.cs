// Stand-in for BepInEx's AcceptableValueList<T>.
namespace BepInEx.Configuration
{
    public class AcceptableValueList<T> : AcceptableValueBase
    {
    }
}
