// Stand-in for Unity's GUIStyle.
namespace UnityEngine
{
    public class GUIStyle
    {
    }
}
