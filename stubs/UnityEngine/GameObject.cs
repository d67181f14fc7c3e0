// Stand-in for Unity's GameObject.
namespace UnityEngine
{
    public class GameObject : Object
    {
    }
}
