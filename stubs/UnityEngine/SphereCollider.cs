// Stand-in for Unity's SphereCollider.
namespace UnityEngine
{
    public class SphereCollider : Collider
    {
    }
}
