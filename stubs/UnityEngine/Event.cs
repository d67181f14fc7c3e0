// Stand-in for Unity's Event.
namespace UnityEngine
{
    public class Event
    {
    }
}
