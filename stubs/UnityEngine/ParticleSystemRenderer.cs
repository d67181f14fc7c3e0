// Stand-in for Unity's ParticleSystemRenderer: keeps its render mode and scales; draws nothing.
namespace UnityEngine
{
    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public Vector3 pivot { get; set; }
    }
}
