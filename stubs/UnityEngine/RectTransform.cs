// Stand-in for Unity's RectTransform: a UI element's Transform; keeps its anchored position and size.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        private RectTransform() { }

        public Vector2 anchoredPosition { get; set; }

        // Las cuatro esquinas del rectángulo (tamaño sizeDelta centrado en el pivote) llevadas a mundo: abajo-izq, arriba-izq, arriba-der, abajo-der.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) return;
            float x = sizeDelta.x * 0.5f, y = sizeDelta.y * 0.5f;
            Matrix4x4 m = localToWorldMatrix;
            fourCornersArray[0] = m.MultiplyPoint3x4(new Vector3(-x, -y, 0f));
            fourCornersArray[1] = m.MultiplyPoint3x4(new Vector3(-x, y, 0f));
            fourCornersArray[2] = m.MultiplyPoint3x4(new Vector3(x, y, 0f));
            fourCornersArray[3] = m.MultiplyPoint3x4(new Vector3(x, -y, 0f));
        }

        public Vector2 sizeDelta { get; set; }
    }
}
