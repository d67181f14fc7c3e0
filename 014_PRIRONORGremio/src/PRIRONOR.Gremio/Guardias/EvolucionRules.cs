namespace PRIRONOR.Gremio.Guardias
{
    /// <summary>Experiencia del aventurero y su camino de rangos.
    ///
    /// <see cref="RangoMaximo"/> es el tope del avance: de ahí hacia
    /// arriba solo se sube con experiencia.</summary>
    public static class EvolucionRules
    {
        /// <summary>El tope del avance.</summary>
        public const int RangoMaximo = 6;

        /// <summary>Lo que vale matar a un jefe.</summary>
        public const int PorJefe = 3;

        /// <summary>Los puntos que cuesta el salto siguiente. En el tope,
        /// <c>0</c> — no quedan saltos.</summary>
        public static int Necesita(int rango)
        {
            // A negative rank reads entry 0. From RangoMaximo up there is no next jump, so the
            // cost is 0.
            return rango < RangoMaximo ? Necesarios[System.Math.Max(0, rango)] : 0;
        }

        /// <summary>Lo que vale una misión para ESE aventurero: las de su
        /// rango o más dan uno más la diferencia; las de menos, nada.</summary>
        public static int PorMision(int rangoMision, int rangoAventurero)
        {
            // A rank 4 mission gives a rank 2 adventurer 3 points. A rank 1 mission gives it 0.
            return rangoMision >= rangoAventurero
                ? 1 + (rangoMision - rangoAventurero) : 0;
        }

        /// <summary>Suma <paramref name="ganada"/> puntos a un aventurero de
        /// <paramref name="rango"/> con lo que lleve y devuelve el rango y el
        /// resto. Sube de uno en uno, en cadena si la suma llega de sobra.</summary>
        public static void Sumar(int rango, int experiencia, int ganada,
            out int nuevoRango, out int nuevaExperiencia)
        {
            nuevoRango = System.Math.Max(0, System.Math.Min(RangoMaximo, rango));
            // Negative experience or gain counts as zero.
            nuevaExperiencia = System.Math.Max(0, experiencia) + System.Math.Max(0, ganada);

            // Example: rank 0 with 5 experience gaining 20 has 25. That is at least 8, leaving 17
            // at rank 1. That is at least 16, leaving 1 at rank 2. Then 1 is below 30, so it
            // stops.
            while (nuevoRango < RangoMaximo
                   && nuevaExperiencia >= Necesita(nuevoRango))
            {
                nuevaExperiencia -= Necesita(nuevoRango);
                nuevoRango++;
            }
            // At the top there are no more jumps, so leftover experience is discarded instead of
            // piling up.
            if (nuevoRango >= RangoMaximo) nuevaExperiencia = 0;
        }

        /// <summary>
        /// This needs exactly RangoMaximo entries, one per jump from ranks 0 to 5. Reaching the top
        /// from rank 0 costs 349 points in total.
        /// </summary>
        private static readonly int[] Necesarios = { 8, 16, 30, 55, 90, 150 };
    }
}
