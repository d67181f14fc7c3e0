// Stand-in for Unity's LineRenderer: keeps its points, widths, colours and settings; draws nothing.
using System;

namespace UnityEngine
{
    public class LineRenderer : Renderer
    {
        private Vector3[] m_puntos = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;

        public int positionCount
        {
            get { return m_puntos.Length; }
            set
            {
                if (value < 0) value = 0;
                Array.Resize(ref m_puntos, value);
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_puntos.Length) throw new IndexOutOfRangeException("LineRenderer.SetPosition index out of bounds!");
            m_puntos[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= m_puntos.Length) throw new IndexOutOfRangeException("LineRenderer.GetPosition index out of bounds!");
            return m_puntos[index];
        }

        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) return;
            int n = Math.Min(positions.Length, m_puntos.Length);
            Array.Copy(positions, m_puntos, n);
        }

        // Los puntos en espacio local (si no useWorldSpace) dan la caja local.
        internal override Bounds? LimitesLocales()
        {
            if (useWorldSpace || m_puntos.Length == 0) return null;
            Bounds b = new Bounds(m_puntos[0], Vector3.zero);
            foreach (Vector3 p in m_puntos) b.Encapsulate(p);
            return b;
        }
    }
}
