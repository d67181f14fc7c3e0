using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>
    /// Marcos del juego estirados sin deformarse.
    /// </summary>
    public static class MarcosJuego
    {
        /// <summary>
        /// Marco de nueve piezas: las esquinas y los bordes tienen el grosor «borde» y lo de
        /// dentro se estira a lo que pida el recuadro. «margenX» y «margenY» son la fracción
        /// de la textura que va a cada banda de borde; «borde» está en píxeles lógicos
        /// (Mathf.Floor lo deja en entero).
        /// </summary>
        public static void NuevePiezas(Rect rect, Texture2D textura, float margenX, float margenY, float borde)
        {
            if (textura == null)
                return;

            // Capped at half the smaller side so that opposite corners never overlap, then
            // floored. A 30×20 rect with borde 16 gets 10.
            borde = Mathf.Floor(Mathf.Min(borde, rect.width / 2f, rect.height / 2f));
            // Below one pixel there is no room for bands, so the texture is just stretched.
            if (borde < 1f)
            {
                GUI.DrawTexture(rect, textura);
                return;
            }

            for (int fila = 0; fila < 3; fila++)
            for (int col = 0; col < 3; col++)
            {
                float x = col == 0 ? rect.x : col == 1 ? rect.x + borde : rect.xMax - borde;
                float y = fila == 0 ? rect.y : fila == 1 ? rect.y + borde : rect.yMax - borde;
                // The middle column takes the rest. Width 100 with borde 10 leaves 80.
                float w = col == 1 ? rect.width - 2f * borde : borde;
                float h = fila == 1 ? rect.height - 2f * borde : borde;

                float u = col == 0 ? 0f : col == 1 ? margenX : 1f - margenX;
                // Texture coordinates start at the bottom, so the top row (fila 0) samples from 1
                // - margenY.
                float v = fila == 0 ? 1f - margenY : fila == 1 ? margenY : 0f;
                float uw = col == 1 ? 1f - 2f * margenX : margenX;
                float vh = fila == 1 ? 1f - 2f * margenY : margenY;

                GUI.DrawTextureWithTexCoords(new Rect(x, y, w, h), textura, new Rect(u, v, uw, vh));
            }
        }
    }
}
