// Stand-in for Unity's TextGenerationSettings: what a text is laid out with.
namespace UnityEngine
{
    public struct TextGenerationSettings
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public Vector2 generationExtents;
        public float scaleFactor;
        public bool horizontalOverflowWrap;
    }
}
