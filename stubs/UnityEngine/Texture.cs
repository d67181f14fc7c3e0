// Stand-in for Unity's Texture: size and sampling settings, kept as set.
namespace UnityEngine
{
    public class Texture : Object
    {
        internal int m_ancho;
        internal int m_alto;

        public int width { get { return m_ancho; } }
        public int height { get { return m_alto; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }
}
