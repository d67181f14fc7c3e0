// Stand-in for Unity's Sprite: a texture region (rect), pivot and pixels per unit, kept as created.
namespace UnityEngine
{
    public class Sprite : Object
    {
        private Texture2D m_textura;
        private Rect m_rect;
        private Vector2 m_pivote;
        private float m_pixelesPorUnidad;

        public Texture2D texture { get { return m_textura; } }
        public Rect rect { get { return m_rect; } }
        public Rect textureRect { get { return m_rect; } }
        public Vector2 pivot { get { return new Vector2(m_pivote.x * m_rect.width, m_pivote.y * m_rect.height); } }
        public float pixelsPerUnit { get { return m_pixelesPorUnidad; } }
        public Bounds bounds
        {
            get
            {
                Vector2 tam = new Vector2(m_rect.width / m_pixelesPorUnidad, m_rect.height / m_pixelesPorUnidad);
                Vector2 centro = new Vector2((0.5f - m_pivote.x) * tam.x, (0.5f - m_pivote.y) * tam.y);
                return new Bounds(centro, new Vector3(tam.x, tam.y, 0f));
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) return null;
            return new Sprite { m_textura = texture, m_rect = rect, m_pivote = pivot, m_pixelesPorUnidad = pixelsPerUnit };
        }

        private Vector4 m_borde;

        /// <summary>The 9-slice borders (left, bottom, right, top) in pixels.</summary>
        public Vector4 border { get { return m_borde; } }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            // The extrude and meshType arguments are ignored, and the sprite keeps no mesh,
            // whereas in Unity they shape the mesh generated for the sprite.
            return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            Sprite s = Create(texture, rect, pivot, pixelsPerUnit);
            if (s != null) s.m_borde = border;
            return s;
        }
    }
}
