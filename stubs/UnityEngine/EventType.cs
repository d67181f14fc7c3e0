// Stand-in for Unity's EventType.
namespace UnityEngine
{
    public enum EventType
    {
    }
}
