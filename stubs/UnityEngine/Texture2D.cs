// Stand-in for Unity's Texture2D: width, height and a real pixel array (GetPixel/SetPixel/SetPixels/Apply).
using System;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("UnityEngine.ImageConversionModule")]

namespace UnityEngine
{
    public class Texture2D : Texture
    {
        private Color[] m_pixeles;
        private TextureFormat m_formato;
        // Bytes del fichero cargado por ImageConversion.LoadImage (si no se pudo decodificar se quedan aquí).
        internal byte[] m_datosOriginales;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// The mipChain and linear arguments are ignored here: only one level of pixels is stored,
        /// while Unity allocates a mip chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_formato = textureFormat;
            Redimensionar(width, height);
        }

        public TextureFormat format { get { return m_formato; } }
        public int anisoLevel { get; set; } = 1;

        /// <summary>Comprime a DXT1/DXT5 (sin alfa / con alfa); los píxeles se guardan tal cual.</summary>
        public void Compress(bool highQuality)
        {
            bool alfa = m_formato == TextureFormat.RGBA32 || m_formato == TextureFormat.ARGB32;
            m_formato = alfa ? TextureFormat.DXT5 : TextureFormat.DXT1;
        }

        // Cambia el tamaño y deja los píxeles en gris como una textura nueva de Unity.
        internal void Redimensionar(int ancho, int alto)
        {
            if (ancho < 0 || alto < 0) throw new ArgumentException("Texture2D size must not be negative");
            m_ancho = ancho;
            m_alto = alto;
            m_pixeles = new Color[ancho * alto];
            Color gris = new Color(0.8039216f, 0.8039216f, 0.8039216f, 0.8039216f);
            for (int i = 0; i < m_pixeles.Length; i++) m_pixeles[i] = gris;
        }

        private static Texture2D s_blanca;

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_blanca == null)
                {
                    s_blanca = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < s_blanca.m_pixeles.Length; i++) s_blanca.m_pixeles[i] = Color.white;
                }
                return s_blanca;
            }
        }

        private int Indice(int x, int y)
        {
            // Fuera de rango: se repite o se pega al borde según wrapMode, como GetPixel de Unity.
            if (wrapMode == TextureWrapMode.Clamp)
            {
                x = Mathf.Clamp(x, 0, m_ancho - 1);
                y = Mathf.Clamp(y, 0, m_alto - 1);
            }
            else
            {
                x = ((x % m_ancho) + m_ancho) % m_ancho;
                y = ((y % m_alto) + m_alto) % m_alto;
            }
            return y * m_ancho + x;
        }

        public Color GetPixel(int x, int y)
        {
            if (m_pixeles.Length == 0) return Color.clear;
            return m_pixeles[Indice(x, y)];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_ancho || y >= m_alto) return;
            m_pixeles[y * m_ancho + x] = color;
        }

        public Color[] GetPixels() { return (Color[])m_pixeles.Clone(); }

        /// <summary>
        /// A block that reaches past the edges is filled by wrapping or clamping through GetPixel,
        /// whereas Unity reports that the rectangle is out of bounds.
        /// </summary>
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    r[j * blockWidth + i] = GetPixel(x + i, y + j);
            return r;
        }

        public Color32[] GetPixels32()
        {
            var r = new Color32[m_pixeles.Length];
            for (int i = 0; i < r.Length; i++) r[i] = m_pixeles[i];
            return r;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_pixeles.Length)
                throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available in the source array.");
            Array.Copy(colors, m_pixeles, colors.Length);
        }

        /// <summary>
        /// Pixels of the block that fall outside the texture are dropped one by one through
        /// SetPixel, whereas Unity reports that the rectangle is out of bounds.
        /// </summary>
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight)
                throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available in the source array.");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != m_pixeles.Length)
                throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available in the source array.");
            for (int i = 0; i < colors.Length; i++) m_pixeles[i] = colors[i];
        }

        // Sin GPU: los píxeles ya están donde se leen.
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// The makeNoLongerReadable argument is ignored, so the pixels stay readable, unlike Unity,
        /// where reading them fails once it is set.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }
}
