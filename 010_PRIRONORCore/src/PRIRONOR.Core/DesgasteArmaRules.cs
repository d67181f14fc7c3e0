/*
 * Clamps weapon-wear figures: Ahorro limits a saving to the smaller of value and limit, capped at
 * 0.7; Credito returns a quarter of what was spent; Reparacion grants at most that credit. Any NaN
 * or infinite input gives 0.
 */
using System;

namespace PRIRONOR.Core
{
    public static class DesgasteArmaRules
    {
        public const float AhorroMaximo = 0.7f;
        public const float RecuperacionMaxima = 0.25f;

        private static bool Valido(float valor)
        {
            return !Single.IsNaN(valor) && !Single.IsInfinity(valor);
        }

        public static float Ahorro(float valor, float limite)
        {
            if (!Valido(valor) || !Valido(limite))
                return 0f;
            // Example: valor 0.9 and limite 0.8 give 0.8, which is capped to 0.7, while a negative
            // result becomes 0.
            return Math.Max(0f, Math.Min(AhorroMaximo, Math.Min(valor, limite)));
        }

        public static float Credito(float gastado)
        {
            // Example: gastado 40 gives credit 10, and a negative amount gives 0.
            return !Valido(gastado) ? 0f : Math.Max(0f, gastado) * RecuperacionMaxima;
        }

        public static float Reparacion(float pedido, float credito)
        {
            if (!Valido(pedido) || !Valido(credito))
                return 0f;
            return Math.Max(0f, Math.Min(pedido, credito));
        }
    }
}
