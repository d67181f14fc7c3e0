// Stand-in for Unity's UnityAction: a callback with no arguments that a UnityEvent calls.
namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
