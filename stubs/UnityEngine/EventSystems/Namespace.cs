// Stand-in for Unity's EventSystems namespace.
namespace UnityEngine.EventSystems
{
}
