// Stand-in for Unity's AnimatorControllerParameterType (values as in Unity).
namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
}
