using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>Paneles centrados en pantalla: la escala con la que caben enteros y el dibujo de su fondo.</summary>
    public static class PanelServicio
    {
        // Alto del panel respecto a su ancho.
        const float Proporcion = 0.75f;

        /// <summary>La escala que deja el panel entero en pantalla: no excede ni la escala de MTGui
        ///    ni el espacio que tenga la pantalla (con 12 px de margen a cada lado).</summary>
        public static float Escala(float ancho) =>
            Mathf.Min(MTGui.Scale, Mathf.Min((Screen.width - 24f) / ancho, (Screen.height - 24f) / (ancho * Proporcion)));

        /// <summary>El rectángulo del panel centrado, con <paramref name="ancho"/> a la escala dada.</summary>
        public static Rect Centrado(float ancho, float escala)
        {
            // Height is always three quarters of the width: 800 at scale 1.5 gives 1200 × 900.
            float w = ancho * escala, h = w * Proporcion;
            // A panel larger than the screen gets a negative origin and spills evenly on both
            // sides.
            return new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
        }

        /// <summary>Lo mismo, para un panel con alto propio.</summary>
        public static float Escala(float ancho, float alto) =>
            Mathf.Min(MTGui.Scale, Mathf.Min((Screen.width - 24f) / ancho, (Screen.height - 24f) / alto));

        public static Rect Centrado(float ancho, float alto, float escala)
        {
            float w = ancho * escala, h = alto * escala;
            return new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
        }

        /// <summary>Pinta la textura del panel estirada sobre la ventana (o el panel de MTGui si no
        ///    hay textura) y devuelve el rectángulo interior que marca <paramref name="hueco"/>, en
        ///    fracciones de la ventana.</summary>
        public static Rect Dibujar(Rect ventana, Texture2D textura, Rect hueco)
        {
            // Drawn with alpha blending, so transparent parts of the texture show what lies
            // behind.
            if (textura != null) GUI.DrawTexture(ventana, textura, ScaleMode.StretchToFill, true);
            else MTGui.Panel(ventana);
            // hueco is given in fractions of the window. A 1200 × 900 window at (360, 90) with
            // hueco (0.1, 0.1, 0.8, 0.8) gives (480, 180, 960, 720).
            return new Rect(ventana.x + ventana.width * hueco.x, ventana.y + ventana.height * hueco.y,
                ventana.width * hueco.width, ventana.height * hueco.height);
        }
    }
}
