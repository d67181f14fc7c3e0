// Stand-in for Unity's Keyframe: one key (time, value, tangents) of an AnimationCurve.
namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Keyframe, it has no inWeight, outWeight or weightedMode.
    /// </summary>
    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = 0f;
            outTangent = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }

        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }
}
