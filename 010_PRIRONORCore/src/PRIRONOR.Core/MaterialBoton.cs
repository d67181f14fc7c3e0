using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>
    /// Materia de un botón: la textura, la fracción de su imagen que ocupa cada borde y
    /// cómo se tiñe.
    /// </summary>
    public sealed class MaterialBoton
    {
        public readonly Texture2D Textura;
        /// <summary>
        /// Fraction of the image width taken by each side border. MargenY is the same for top and
        /// bottom.
        /// </summary>
        public readonly float MargenX;
        public readonly float MargenY;
        public readonly Color Normal;
        public readonly Color Principal;
        public readonly Color Apagado;

        public MaterialBoton(Texture2D textura, float margenX, float margenY, Color normal, Color principal, Color apagado)
        {
            Textura = textura;
            MargenX = margenX;
            MargenY = margenY;
            Normal = normal;
            Principal = principal;
            Apagado = apagado;
        }

        // Losa de piedra: casi neutra, con el principal azulado.
        public static MaterialBoton Piedra(Texture2D losa)
        {
            // 3.5% on each side and 10% top and bottom leave 93% of the width and 80% of the
            // height for the stretched centre.
            return new MaterialBoton(losa, 0.035f, 0.1f,
                new Color(0.8f, 0.82f, 0.82f),
                new Color(0.78f, 0.92f, 1f),
                new Color(0.45f, 0.46f, 0.46f));
        }
    }
}
