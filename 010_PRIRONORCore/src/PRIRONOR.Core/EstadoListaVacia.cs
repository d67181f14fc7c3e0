using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>
    /// Mensaje de una lista sin elementos: el icono de su pestaña con el mensaje centrado.
    /// </summary>
    public static class EstadoListaVacia
    {
        // Lado del icono sin escalar.
        private const float LadoIcono = 96f;

        private const float AnchoTexto = 280f;
        private const float Margen = 12f;
        private const float Separacion = 8f;

        /// <summary>
        /// Carga de golpe los iconos de todas las pestañas, para no hacerlo al primer dibujo.
        /// </summary>
        public static void Precargar()
        {
            IconosListaVacia.Precargar();
        }

        /// <summary>El icono por encima, el mensaje debajo, el grupo centrado en «zona».</summary>
        public static void Dibujar(Rect zona, string mensaje, float escala, Letra letra = null, IconoListaVacia icono = null)
        {
            // A zone with no width or height draws nothing.
            if (zona.width <= 0f || zona.height <= 0f)
                return;

            Texture2D textura = (icono ?? IconosListaVacia.Cofre).Textura;
            letra = letra ?? Letra.MaderaSuave;
            mensaje = mensaje ?? "";

            // Lo que no entra, se recorta.
            float margen = Mathf.Min(UiPergamino.Px(Margen, escala), Mathf.Min(zona.width, zona.height) * 0.1f);
            // The margin is at most 10% of the zone's smaller side, so it never takes the whole
            // zone.
            float utilAlto = zona.height - 2f * margen;
            float ancho = Mathf.Min(UiPergamino.Px(AnchoTexto, escala), zona.width - 2f * margen);
            // The text is sized first and the icon gets what is left. With utilAlto 176, alto 40
            // and hueco 8, the icon side is at most 128, and it is also capped by the text width.
            float alto = Mathf.Min(Alto(mensaje, letra, escala, ancho), utilAlto);
            float hueco = Mathf.Min(UiPergamino.Px(Separacion, escala), Mathf.Max(0f, utilAlto - alto));
            float lado = textura == null
                ? 0f
                : Mathf.Max(0f, Mathf.Min(UiPergamino.Px(LadoIcono, escala), Mathf.Min(ancho, utilAlto - alto - hueco)));
            // With no icon there is no gap, so the text alone is centred.
            if (lado <= 0f)
                hueco = 0f;

            // Icon, gap and text are centred as one block on the zone's centre.
            float inicio = zona.center.y - (lado + hueco + alto) / 2f;

            // The texture is drawn only on Repaint. The text is written for every event.
            if (Event.current.type == EventType.Repaint && lado > 0f)
            {
                Color previo = GUI.color;
                // El tinte arrastrado atenuaría la imagen: sólo se conserva la transparencia.
                GUI.color = new Color(1f, 1f, 1f, previo.a);
                GUI.DrawTexture(new Rect(zona.center.x - lado / 2f, inicio, lado, lado), textura, ScaleMode.ScaleToFit, true);
                GUI.color = previo;
            }

            UiPergamino.EscribirCorto(
                new Rect(zona.center.x - ancho / 2f, inicio + lado + hueco, ancho, alto),
                mensaje, letra, escala, TextAnchor.UpperCenter);
        }

        /// <summary>
        /// Keyed by message only. Measuring the same message with another width, scale or font
        /// replaces the entry.
        /// </summary>
        private static readonly Dictionary<string, Medida> Medidas = new Dictionary<string, Medida>();

        // El mensaje no cambia entre fotogramas: se mide una vez por ancho, escala y letra.
        private sealed class Medida
        {
            public float Ancho;
            public float Escala;
            public float Alto;
            public Letra Letra;
        }

        private static float Alto(string mensaje, Letra letra, float escala, float ancho)
        {
            Medida m;
            // Letra is compared by reference. This works because Letra instances exist only as its
            // fixed presets. Above 64 entries the whole cache is emptied.
            if (Medidas.TryGetValue(mensaje, out m) && m.Ancho == ancho && m.Escala == escala && m.Letra == letra)
                return m.Alto;

            // Tope para que la caché no crezca sin límite.
            if (Medidas.Count > 64)
                Medidas.Clear();

            float alto = UiPergamino.Alto(mensaje, letra, escala, ancho);
            Medidas[mensaje] = new Medida { Ancho = ancho, Escala = escala, Letra = letra, Alto = alto };
            return alto;
        }
    }
}
