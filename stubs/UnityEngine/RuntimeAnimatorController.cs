// Stand-in for Unity's RuntimeAnimatorController: the controller asset an Animator plays.
namespace UnityEngine
{
    /// <summary>
    /// Empty here; Unity's controller also lists its animationClips.
    /// </summary>
    public class RuntimeAnimatorController : Object
    {
    }
}
