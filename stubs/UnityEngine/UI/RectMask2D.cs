// Stand-in for Unity's UI RectMask2D: clips its children to its rect (nothing is drawn, so it only marks the object).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class RectMask2D : UIBehaviour
    {
    }
}
