// Stand-in for Unity's SpriteMeshType.
namespace UnityEngine
{
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
}
