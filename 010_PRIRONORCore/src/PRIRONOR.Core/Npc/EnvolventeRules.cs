using System.Collections.Generic;

namespace PRIRONOR.Core.Npc
{
    // El radio de un collider de tela se agranda hasta envolver un percentil de los
    // puntos de la malla que cuelgan de su hueso, con un margen y un tope.
    public static class EnvolventeRules
    {
        // Percentil que hay que envolver, el margen que se añade después y el
        // mínimo de puntos bajo el que no se toca nada.
        public const float Cubrir = 0.85f; // redondeo hacia abajo
        public const float Margen = 0.015f;
        public const float Tope = 2f;      // nunca más del doble de radio
        public const int MinimoPuntos = 12;
        public static float Radio(List<float> distancias, float radioViejo)
        {
            // With no list, fewer than 12 points or a non-positive old radius, the old radius
            // comes back unchanged.
            if (distancias == null || distancias.Count < MinimoPuntos || radioViejo <= 0f)
                return radioViejo;
            var ord = new List<float>(distancias);
            ord.Sort();
            // The cast floors the index: with 12 points, 11 * 0.85 = 9.35, so index 9, the tenth
            // smallest.
            int idx = (int)((ord.Count - 1) * Cubrir);
            float nuevo = ord[idx] + Margen;
            if (nuevo <= radioViejo) return radioViejo; // nunca se estrecha
            // Example: an old radius of 0.05 caps at 0.10, so a percentile of 0.2 still returns
            // 0.10.
            return nuevo > radioViejo * Tope ? radioViejo * Tope : nuevo;
        }
    }
}
