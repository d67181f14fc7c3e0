// Stand-in for BepInEx's AcceptableValueBase.
namespace BepInEx.Configuration
{
    public class AcceptableValueBase
    {
    }
}
