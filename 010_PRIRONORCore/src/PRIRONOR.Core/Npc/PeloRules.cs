/*
 * Picks an NPC hair colour from three random draws. The first chooses between the fantasy and
 * natural palettes, the second picks a tone inside that palette, and the third scales the tone's
 * brightness by up to eight percent either way. All three channels are clamped into 0..1 before
 * they are returned through the out parameters.
 */
using System;

namespace PRIRONOR.Core.Npc
{
    public static class PeloRules
    {
        public sealed class Tono
        {
            public readonly float R, G, B;
            public Tono(float r, float g, float b){ R=r; G=g; B=b; }
        }

        public static readonly Tono[] Naturales = new Tono[]
        {
            new Tono(0.08f,0.07f,0.06f),            // negro carbon
            new Tono(0.20f,0.12f,0.07f),            // castano oscuro
            new Tono(0.42f,0.26f,0.13f),            // castano
            new Tono(0.95f,0.78f,0.45f),            // rubio
            new Tono(1.00f,0.90f,0.65f),            // rubio claro
            new Tono(0.80f,0.30f,0.10f),            // pelirrojo
            new Tono(0.55f,0.18f,0.08f),            // rojizo castano
            new Tono(0.60f,0.58f,0.55f),            // cano
            new Tono(0.95f,0.95f,0.92f),            // blanco
        };
        public static readonly Tono[] Fantasia = new Tono[]
        {
            new Tono(1.00f,0.45f,0.65f), new Tono(1.00f,0.70f,0.85f), new Tono(0.30f,0.50f,1.00f),
            new Tono(0.45f,0.80f,1.00f), new Tono(0.35f,0.80f,0.40f), new Tono(0.60f,0.95f,0.75f),
            new Tono(0.70f,0.50f,1.00f), new Tono(0.30f,0.85f,0.85f), new Tono(0.85f,0.88f,1.00f),
        };

        // Variacion sutil de brillo. LOS TRES RESULTADOS SE RECORTAN CON Clamp01 OBLIGATORIAMENTE.
        public const float VariacionMaxima = 0.08f;

        /// <summary>azarPaleta en [0,1]: por debajo de probFantasia => paleta fantasia.</summary>
        public static void Elegir(double azarPaleta, double azarTono, double azarBrillo, float probFantasia,
                                  out float r, out float g, out float b)
        {
            var paleta = azarPaleta < Clamp01(probFantasia) ? Fantasia : Naturales;
            // Truncates azarTono times the palette length. The clamp keeps an azarTono of exactly
            // 1.0 (9 becomes 8) or a negative one inside the array.
            int i = Math.Min(paleta.Length - 1, Math.Max(0, (int)(azarTono * paleta.Length)));
            // Maps azarBrillo 0..1 to a factor of 0.92..1.08. For example, 0.75 gives 1 + 0.5 ×
            // 0.08 = 1.04.
            float k = 1f + ((float)(azarBrillo * 2.0 - 1.0) * VariacionMaxima);
            var t = paleta[i];
            // Clamping matters for bright tones: the light blonde red channel, 1.00 × 1.04, gives
            // 1.04 and is cut to 1.
            r = Clamp01(t.R * k); g = Clamp01(t.G * k); b = Clamp01(t.B * k);
        }

        private static float Clamp01(float x) => float.IsNaN(x) ? 0f : (x < 0f ? 0f : (x > 1f ? 1f : x));
    }
}
