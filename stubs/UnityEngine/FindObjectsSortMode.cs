// Stand-in for Unity's FindObjectsSortMode.
namespace UnityEngine
{
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
}
