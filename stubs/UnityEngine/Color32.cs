// Stand-in for Unity's Color32.
namespace UnityEngine
{
    public struct Color32
    {
    }
}
