// Stand-in for Unity's RectTransform: a UI element's Transform; keeps its anchored position and size.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        private RectTransform() { }

        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; }
    }
}
