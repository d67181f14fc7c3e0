// Stand-in for Unity's UI Graphic: keeps its color and whether it takes raycasts; draws nothing.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;

        public virtual bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform { get { return transform as RectTransform; } }

        /// <summary>Fades the colour towards this tint; nothing is drawn, so the tint is kept at once.</summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            m_tinte = useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, m_tinte.a);
        }

        internal Color m_tinte = Color.white;
    }
}
