// Stand-in for Unity's GUIContent: the text (and image) a control shows.
namespace UnityEngine
{
    public class GUIContent
    {
        public GUIContent() { }

        public GUIContent(string text) { this.text = text; }

        public string text { get; set; } = "";

        public static GUIContent none { get { return new GUIContent(""); } }
    }
}
