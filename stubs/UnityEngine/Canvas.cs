// Stand-in for Unity's Canvas: the root of a UI tree; keeps its render mode and order. Its contents are listed by PantallaUgui.
namespace UnityEngine
{
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        internal static readonly System.Collections.Generic.List<Canvas> s_todos = new System.Collections.Generic.List<Canvas>();

        public Canvas() { s_todos.Add(this); }

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        public int sortingOrder { get; set; }

        public bool isRootCanvas { get { return PadreCanvas() == null; } }

        /// <summary>The outermost canvas above this one (itself when it is the root).</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas c = this;
                for (Canvas p = PadreCanvas(); p != null; p = p.PadreCanvas()) c = p;
                return c;
            }
        }

        private Canvas PadreCanvas()
        {
            for (Transform t = transform.parent; t != null; t = t.parent)
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c != null) return c;
            }
            return null;
        }
    }
}
