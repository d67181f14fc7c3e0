// Stand-in for Unity's UI Image: keeps its sprite, fill and aspect setting; draws nothing.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }

        public bool preserveAspect { get; set; }

        /// <summary>
        /// Stored as given here, while Unity clamps fillAmount to 0..1 when it is set.
        /// </summary>
        public float fillAmount { get; set; } = 1f;

        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }

        public Type type { get; set; }

        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;

        public int fillOrigin { get; set; }

        public bool fillClockwise { get; set; } = true;

        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }
}
