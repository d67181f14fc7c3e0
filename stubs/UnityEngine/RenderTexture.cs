// Stand-in for Unity's RenderTexture: a target of the given size and format; nothing is rendered into it.
namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_ancho = width;
            m_alto = height;
            this.depth = depth;
            this.format = format;
        }

        private bool m_creada;

        // Sin GPU: crear y soltar solo marcan si la textura existe.
        public bool Create()
        {
            m_creada = true;
            return true;
        }

        public void Release() { m_creada = false; }

        public bool IsCreated() { return m_creada; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
    }
}
