// Stand-in for Unity's TextAlignment (TextMesh line alignment).
namespace UnityEngine
{
    public enum TextAlignment { Left, Center, Right }
}
