// Stand-in for Unity's GUIContent.
namespace UnityEngine
{
    public class GUIContent
    {
    }
}
