// Stand-in for Unity's Animator.
namespace UnityEngine
{
    public class Animator : Behaviour
    {
    }
}
