// Stand-in for Unity's AnimatorControllerParameter: one parameter of an animator controller (name and type).
namespace UnityEngine
{
    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash { get { return Animator.StringToHash(name); } }
    }
}
