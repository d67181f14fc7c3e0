// Stand-in for Unity's UI Image: keeps its sprite, fill and aspect setting; draws nothing.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }

        public bool preserveAspect { get; set; }

        public float fillAmount { get; set; } = 1f;
    }
}
