// Stand-in for Unity's ParticleSystemForceField: keeps its shape and range; nothing is simulated.
namespace UnityEngine
{
    public class ParticleSystemForceField : Behaviour
    {
        public float endRange { get; set; } = 1f;
        public float length { get; set; }
        public ParticleSystem.MinMaxCurve gravity { get; set; }
        public ParticleSystem.MinMaxCurve drag { get; set; }
    }
}
