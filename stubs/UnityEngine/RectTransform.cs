// Stand-in for Unity's RectTransform: a UI element's Transform; keeps its anchored position and size.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        private RectTransform() { }

        /// <summary>
        /// It is stored apart from the Transform's position, whereas in Unity setting it moves the
        /// element.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }

        // Las cuatro esquinas del rectángulo (tamaño sizeDelta centrado en el pivote) llevadas a mundo: abajo-izq, arriba-izq, arriba-der, abajo-der.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) return;
            // Unity takes the corners from rect, so with stretched anchors or an off-centre pivot
            // its corners differ from these, which use sizeDelta alone around the local origin.
            float x = sizeDelta.x * 0.5f, y = sizeDelta.y * 0.5f;
            Matrix4x4 m = localToWorldMatrix;
            fourCornersArray[0] = m.MultiplyPoint3x4(new Vector3(-x, -y, 0f));
            fourCornersArray[1] = m.MultiplyPoint3x4(new Vector3(-x, y, 0f));
            fourCornersArray[2] = m.MultiplyPoint3x4(new Vector3(x, y, 0f));
            fourCornersArray[3] = m.MultiplyPoint3x4(new Vector3(x, -y, 0f));
        }

        public Vector2 sizeDelta { get; set; }

        public enum Axis { Horizontal = 0, Vertical = 1 }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        /// <summary>Its rectangle in its own space: the parent's size between the anchors plus sizeDelta, around the pivot.
        /// A root canvas is the screen in canvas units.</summary>
        public Rect rect
        {
            get
            {
                Vector2 tam = TamPadre();
                tam = new Vector2(tam.x * (anchorMax.x - anchorMin.x), tam.y * (anchorMax.y - anchorMin.y)) + sizeDelta;
                Canvas c = GetComponent<Canvas>();
                if (c != null && c.isRootCanvas)
                {
                    UI.CanvasScaler k = GetComponent<UI.CanvasScaler>();
                    float f = k != null ? k.Factor() : 1f;
                    tam = new Vector2(Screen.width / f, Screen.height / f);
                }
                return new Rect(-pivot.x * tam.x, -pivot.y * tam.y, tam.x, tam.y);
            }
        }

        private Vector2 TamPadre()
        {
            RectTransform p = parent as RectTransform;
            return p != null ? p.rect.size : Vector2.zero;
        }

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 d = value - (anchoredPosition - Vector2.Scale(sizeDelta, pivot));
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 d = value - (anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot));
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 p = TamPadre();
            Vector2 s = sizeDelta;
            if (axis == Axis.Horizontal) s.x = size - p.x * (anchorMax.x - anchorMin.x);
            else s.y = size - p.y * (anchorMax.y - anchorMin.y);
            sizeDelta = s;
        }
    }
}
