// Stand-in for Unity's ParticleSystem.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
    }
}
