// Stand-in for Unity's Bounds.
namespace UnityEngine
{
    public struct Bounds
    {
    }
}
