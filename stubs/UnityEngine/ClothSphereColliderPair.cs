// Stand-in for Unity's ClothSphereColliderPair: one or two sphere colliders a Cloth collides with.
namespace UnityEngine
{
    public struct ClothSphereColliderPair
    {
        public SphereCollider first { get; set; }
        public SphereCollider second { get; set; }

        public ClothSphereColliderPair(SphereCollider a) { first = a; second = null; }
        public ClothSphereColliderPair(SphereCollider a, SphereCollider b) { first = a; second = b; }
    }
}
