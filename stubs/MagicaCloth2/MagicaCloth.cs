// Stand-in for the MagicaCloth2 cloth library: the members the project calls.
using UnityEngine;
namespace MagicaCloth2
{
    public class ColliderComponent : MonoBehaviour
    {
    }

    public class MagicaCapsuleCollider : ColliderComponent
    {
    }
}
