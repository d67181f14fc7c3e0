// Stand-in for Unity's Rigidbody.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
    }
}
