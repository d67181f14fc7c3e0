using System;

namespace PRIRONOR.Gremio.Guardias
{
    /// <summary>
    /// Reglas de la bolsa del TABLÓN: qué aventureros están libres cada día
    /// y el cupo diario.
    /// </summary>
    public static class BolsaRules
    {
        /// <summary>Probabilidad de estar libre cualquier día (%).</summary>
        public const int ProbDisponible = 55;

        /// <summary>
        /// These are cumulative thresholds on a 0–99 roll. Below 15 gives 0, below 40 gives 1,
        /// below 75 gives 2, and the rest give 3, so the chances are 15/25/35/25 %.
        /// </summary>
        private static readonly int[] CupoAcumulado = { 15, 40, 75, 100 };

        private static uint Mezcla(int a, long dia)
        {
            // The high 32 bits of the day are folded in so that days differing only above bit 31
            // still mix differently. The same inputs always give the same value.
            int x = a * unchecked((int)0x9E3779B1) ^ unchecked((int)(uint)dia * (int)0x85EBCA77)
                  ^ unchecked((int)(uint)(dia >> 32));
            x = (x ^ (int)((uint)x >> 15)) * unchecked((int)0x85EBCA77);
            return (uint)(x ^ (int)((uint)x >> 13));
        }

        /// <summary>¿Está libre este día?</summary>
        public static bool DisponibleHoy(int idNpc, long dia)
        {
            return Mezcla(idNpc, dia) % 100u < ProbDisponible;
        }

        /// <summary>El cupo del día (0..3) según la semilla del mundo.</summary>
        public static int CupoCorreo(int semillaMundo, long dia)
        {
            uint tirada = Mezcla(semillaMundo ^ 0x5BD1E995, dia) % 100u;
            for (int i = 0; i < CupoAcumulado.Length; i++)
            {
                if (tirada < CupoAcumulado[i]) return i;
            }
            // The roll is always below 100 and the last threshold is 100, so the loop always
            // returns. This line only keeps the method total.
            return CupoAcumulado.Length - 1;
        }

        /// <summary>Lo que queda del cupo tras los usados hoy.</summary>
        public static int Quedan(int cupo, int usadosHoy)
        {
            // Negative usage counts as zero, and the result is never below 0.
            return Math.Max(0, cupo - Math.Max(0, usadosHoy));
        }
    }
}
