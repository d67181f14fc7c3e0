using PRIRONOR.Core.I18n;
using PRIRONOR.Core.UI;
using UnityEngine;

namespace PRIRONOR.Potencias.Components
{
    /// <summary>
    /// Insignia del monolito: el icono del rango, repintado en una escala de azules según su
    /// luminosidad, con un halo tenue detrás.
    /// </summary>
    internal static class EmblemasMonumento
    {
        /// <summary>
        /// One slot per rank 1 to 7, cached for the life of the process.
        /// </summary>
        private static readonly Texture2D[] Grabados = new Texture2D[7];
        private static readonly bool[] Preparados = new bool[7];
        private static readonly Color Sombra = new Color(0.08f, 0.22f, 0.42f);
        private static readonly Color Brillo = new Color(0.55f, 0.86f, 1f);
        private static readonly Color Halo = new Color(0.40f, 0.75f, 1f, 0.28f);

        /// <summary>Pinta la insignia del rango <paramref name="rango"/> en su cartela.</summary>
        /// <param name="rect">Cartela.</param>
        /// <param name="rango">Rango del 1 al 7.</param>
        internal static void Dibujar(Rect rect, int rango)
        {
            int i = rango - 1;
            if (i < 0 || i >= Grabados.Length) return;
            if (!Preparados[i])
            {
                // Marked before loading so a missing icon is looked up once, not every frame.
                Preparados[i] = true;
                Sprite p = Iconos.Get("insignia_potencia_" + rango);
                if (p != null) Grabados[i] = Grabar(p);
            }
            if (Grabados[i] == null) return;
            // Margin is 6% of the width on every side: a 100-wide cartouche gives an 88-wide
            // insignia, and the halo at 1.12 about 98.6.
            float m = rect.width * 0.06f;
            var dest = new Rect(rect.x + m, rect.y + m, rect.width - 2 * m, rect.height - 2 * m);
            Color c = GUI.color;
            GUI.color = c * Halo; // la misma silueta, ampliada y en azul tenue, como halo
            GUI.DrawTexture(Ampliar(dest, 1.12f), Grabados[i], ScaleMode.ScaleToFit);
            GUI.color = c;        // encima, la silueta nítida
            GUI.DrawTexture(dest, Grabados[i], ScaleMode.ScaleToFit);
        }

        /// <summary>Agiganta <paramref name="r"/> por el centro en el factor <paramref name="f"/>.</summary>
        private static Rect Ampliar(Rect r, float f)
            => new Rect(r.center.x - r.width * f / 2f, r.center.y - r.height * f / 2f, r.width * f, r.height * f);

        /// <summary>
        /// Re-pinta de fábrica: el píxel va de <see cref="Sombra"/> a <see cref="Brillo"/> por su
        /// luminosidad (alfa INTACTO).
        /// </summary>
        private static Texture2D Grabar(Sprite original)
        {
            Rect uv = original.textureRect;
            int w = Mathf.RoundToInt(uv.width), h = Mathf.RoundToInt(uv.height);
            // Reads only the sprite's own rectangle, so atlas sprites work; the source texture
            // must be readable.
            Color[] px = original.texture.GetPixels(Mathf.RoundToInt(uv.x), Mathf.RoundToInt(uv.y), w, h);
            for (int i = 0; i < px.Length; i++)
            {
                Color c = px[i];
                // SmoothStep raises contrast: grayscale 0 gives Sombra, 1 gives Brillo, 0.5 the
                // midpoint.
                Color u = Color.Lerp(Sombra, Brillo, Mathf.SmoothStep(0f, 1f, c.grayscale));
                px[i] = new Color(u.r, u.g, u.b, c.a);
            }
            var g = new Texture2D(w, h, TextureFormat.RGBA32, false)
            { name = "GrabadoMonumento", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            g.SetPixels(px);
            // No mipmaps, and the CPU copy is released, so the result cannot be read back with
            // GetPixels.
            g.Apply(false, true);
            return g;
        }
    }
}
