// Stand-in for Unity's BoneWeight.
namespace UnityEngine
{
    public struct BoneWeight
    {
    }
}
