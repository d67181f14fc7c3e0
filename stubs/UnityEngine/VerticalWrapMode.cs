// Stand-in for Unity's VerticalWrapMode.
namespace UnityEngine
{
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }
}
