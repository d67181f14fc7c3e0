// Stand-in for Unity's AnimationClip: a named clip with its length (nothing is played).
namespace UnityEngine
{
    public class AnimationClip : Motion
    {
        public float length { get; set; }
    }
}
