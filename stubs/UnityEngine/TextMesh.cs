// Stand-in for Unity's TextMesh: 3D text that keeps what is set on it (drawn by its MeshRenderer; nothing is drawn here).
namespace UnityEngine
{
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public bool richText { get; set; } = true;
        public Color color { get; set; } = Color.white;
    }
}
