using System;

namespace PRIRONOR.Core.Npc
{
    // =====================================================================
    //  Reparto de sitios por menor coste total.
    //
    //  PURO (sin Unity ni entidades Valheim): fijo, consumible y auditable.
    //  Cada actor termina en un sitio distinto o no va a ninguno.
    // =====================================================================
    public static class AsignacionRules
    {
        public const int MaxCompaneros = 6;
        public const int MaxSitios = 24;

        /// <summary>
        /// coste[i,j] = coste de mandar al actor i al sitio j.
        /// Devuelve, por actor, el índice de su sitio o -1 si no va a ninguno.
        /// Entre varios repartos, maximiza el número de sentados y luego minimiza
        /// el coste. Búsqueda por backtracking: los aforos (6 actores, 24 sitios)
        /// hacen la exploración trivial y la respuesta, exacta.
        /// </summary>
        public static int[] Repartir(float[,] coste)
        {
            // Only the first MaxCompaneros rows and MaxSitios columns are searched. The returned
            // array keeps the full row count, so extra actors stay at -1.
            int n = coste.GetLength(0);
            int m = coste.GetLength(1);
            var asignacionVacia = new int[n];
            for (int i = 0; i < n; i++) asignacionVacia[i] = -1;
            if (n == 0 || m == 0) return asignacionVacia;

            n = Math.Min(n, MaxCompaneros);
            m = Math.Min(m, MaxSitios);

            // Nunca se pueden seatear más actores que sitios hay en el aforo.
            int asignar = Math.Min(n, m);

            var actual = new int[n];
            var usado = new bool[m];
            float mejorCoste = float.MaxValue;
            int mejorSentados = -1;

            // The best assignment is written in place into asignacionVacia. If no complete
            // assignment beats float.MaxValue, every entry stays -1.
            Probar(0, 0, 0f, coste, n, m, asignar, actual, usado, asignacionVacia,
                ref mejorCoste, ref mejorSentados);

            return asignacionVacia;
        }

        private static void Probar(int i, int sentados, float suma,
            float[,] coste, int n, int m, int asignar,
            int[] actual, bool[] usado, int[] mejor,
            ref float mejorCoste, ref int mejorSentados)
        {
            // Poda: no se puede llegar al nº de sentados exigido ni con todos
            // los actores que quedan → inútil seguir por aquí.
            if (sentados + (n - i) < asignar) return;
            // Poda: ya igual o peor coste que el mejor reparto.
            if (suma >= mejorCoste) return;

            if (i == n)
            {
                // Each seated actor takes a distinct site, so no leaf can seat more than asignar.
                // Every leaf that gets here therefore has the same count, and only the cost
                // decides.
                if (sentados >= mejorSentados && suma < mejorCoste)
                {
                    mejorSentados = sentados;
                    mejorCoste = suma;
                    // Only the searched n entries are copied.
                    Array.Copy(actual, mejor, n);
                }
                return;
            }

            // ¿Sentado?
            for (int j = 0; j < m; j++)
            {
                if (usado[j]) continue;
                usado[j] = true;
                actual[i] = j;
                Probar(i + 1, sentados + 1, suma + coste[i, j], coste, n, m, asignar,
                    actual, usado, mejor, ref mejorCoste, ref mejorSentados);
                // The site is released so sibling branches can use it.
                usado[j] = false;
            }
            // ¿De pie?
            actual[i] = -1;
            Probar(i + 1, sentados, suma, coste, n, m, asignar,
                actual, usado, mejor, ref mejorCoste, ref mejorSentados);
        }
    }
}
