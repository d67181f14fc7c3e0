// Stand-in for Unity's RuntimeAnimatorController: the animation controller asset an Animator plays (a name only here).
namespace UnityEngine
{
    public class RuntimeAnimatorController : Object
    {
    }
}
