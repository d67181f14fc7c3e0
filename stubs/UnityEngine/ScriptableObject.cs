// Stand-in for Unity's ScriptableObject.
namespace UnityEngine
{
    public class ScriptableObject : Object
    {
    }
}
