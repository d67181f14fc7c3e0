// Stand-in for Unity's Matrix4x4.
namespace UnityEngine
{
    public struct Matrix4x4
    {
    }
}
