// Stand-in for Unity's Cloth: keeps its solver settings and colliders; nothing is simulated.
namespace UnityEngine
{
    public class Cloth : Component
    {
        public bool enabled { get; set; } = true;
        public float stretchingStiffness { get; set; } = 1f;
        public float bendingStiffness { get; set; } = 1f;
        public float damping { get; set; }
        public float worldVelocityScale { get; set; } = 0.5f;
        public float worldAccelerationScale { get; set; } = 1f;
        public float clothSolverFrequency { get; set; } = 120f;
        public CapsuleCollider[] capsuleColliders { get; set; } = new CapsuleCollider[0];
        public ClothSphereColliderPair[] sphereColliders { get; set; } = new ClothSphereColliderPair[0];

        /// <summary>Forget the motion of the transform (no jump of the cloth after a teleport); nothing to forget without simulation.</summary>
        public void ClearTransformMotion() { }
    }
}
