using System;

namespace PRIRONOR.Core.Planos
{
    // El mapa por celdas: cada celda agrupa varias zonas del motor.
    //
    // Una zona son 64 m; el centro de la zona cae en su origen, por eso Zona
    // suma media zona (+32 m) antes de dividir.
    public static class CeldasRules
    {
        public const float TamZona = 64f;

        // Mismo redondeo que las zonas del motor.
        public static int Zona(float coordenada)
        {
            return (int)Math.Floor((coordenada + TamZona / 2f) / TamZona);
        }

        public static int Celda(int zona, int zonasPorCelda)
        {
            return (int)Math.Floor(zona / (double)zonasPorCelda);
        }

        // Mezcla de 64 bits al estilo SplitMix64.
        public static ulong Mezcla(long mundo, int cx, int cy, int sal)
        {
            unchecked
            {
                ulong z = (ulong)mundo * 0x9E3779B97F4A7C15uL
                        ^ (ulong)(uint)cx * 0xC2B2AE3D27D4EB4FuL
                        ^ (ulong)(uint)cy * 0x165667B19E3779F9uL
                        ^ (ulong)(uint)sal * 0x27D4EB2F165667C5uL;
                z = (z ^ (z >> 31)) * 0xBF58476D1CE4E5B9uL;
                return z ^ (z >> 29);
            }
        }

        public static bool Toca(long mundo, int cx, int cy, int sal, int unaDeCada)
        {
            return Mezcla(mundo, cx, cy, sal) % (ulong)Math.Max(1, unaDeCada) == 0uL;
        }

        // La zona DENTRO de la celda, lejos del borde (margen): si no, dos
        // estrellas cada una en su celda acabarían pegadas.
        public static void Zona(long mundo, int cx, int cy, int sal, int zonasPorCelda,
            int margen, out int zx, out int zy)
        {
            ulong z = Mezcla(mundo, cx, cy, sal);
            int anchura = Math.Max(1, zonasPorCelda - 2 * margen);
            zx = cx * zonasPorCelda + margen + (int)(z % (ulong)anchura);
            zy = cy * zonasPorCelda + margen + (int)((z >> 16) % (ulong)anchura);
        }

        // Solar llano: se juzga la huella entera, no un punto.
        public static bool Llano(float centro, float[] alrededor, float maxDesnivel)
        {
            if (alrededor == null) return false;
            for (int i = 0; i < alrededor.Length; i++)
                if (Math.Abs(alrededor[i] - centro) > maxDesnivel) return false;
            return true;
        }
    }
}
