// Stand-in for Unity's GUIStyleState: text color and background of one state of a GUIStyle.
namespace UnityEngine
{
    public sealed class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;

        internal GUIStyleState Copia() { return (GUIStyleState)MemberwiseClone(); }
    }
}
