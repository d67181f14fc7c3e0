// Stand-in for Unity's Transform.
namespace UnityEngine
{
    public class Transform : Component
    {
    }
}
