// Stand-in for Unity's CanvasGroup.
namespace UnityEngine
{
    public class CanvasGroup : Behaviour
    {
    }
}
