/*
 * Pages the recipe list six entries at a time, clamping a requested page and giving the start and
 * end indices of its entries.
 */
using System;

namespace PRIRONOR.Core.Diario
{
    // Paginación del recetario.
    internal static class HojasRecetario
    {
        // Entradas por hoja.
        internal const int Tamano = 6;

        internal static int Total(int cantidad)
        {
            // Ceiling division with a floor of one: 13 entries give (13 + 5) / 6 = 3 pages, while
            // 0 or a negative count still gives 1.
            return Math.Max(1, (Math.Max(0, cantidad) + Tamano - 1) / Tamano);
        }

        // La hoja pedida, limitada a las que existen.
        internal static int Limitar(int hoja, int cantidad)
        {
            return Math.Max(0, Math.Min(hoja, Total(cantidad) - 1));
        }

        internal static int Inicio(int hoja, int cantidad) => Limitar(hoja, cantidad) * Tamano;

        internal static int Fin(int hoja, int cantidad) =>
            Math.Min(Math.Max(0, cantidad), Inicio(hoja, cantidad) + Tamano);
    }
}
