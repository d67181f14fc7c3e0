// Stand-in for Unity's AnimatorStateInfo: the state a layer is in (the stand-in Animator stays in one empty state).
namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public bool loop { get; internal set; }
    }
}
