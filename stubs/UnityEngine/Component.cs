// Stand-in for Unity's Component.
namespace UnityEngine
{
    public class Component : Object
    {
    }
}
