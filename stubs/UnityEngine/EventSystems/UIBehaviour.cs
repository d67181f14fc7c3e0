// Stand-in for Unity's UIBehaviour: base of the UI components.
namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Empty here, unlike Unity's UIBehaviour, which has IsActive and IsDestroyed.
    /// </summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}
