// Stand-in for Unity's HorizontalWrapMode.
namespace UnityEngine
{
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
}
