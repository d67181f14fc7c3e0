namespace PRIRONOR.Gremio.Guardias
{
    /// <summary>
    /// Nivel de la guardia = tier del mundo acotado a su maximo.
    /// </summary>
    public static class GuarnicionRules
    {
        public static int TierMaximo(int rol)
        {
            switch (rol)
            {
                case 0: return 3;        // infanteria
                case 1: return 3;        // arquero
                case 2: return 4;        // capitan
                default: return 3;
            }
        }

        /// <summary>
        /// Clamps the world tier into 0..TierMaximo(rol): role 2 with tier 6 gives 4, and tier -2
        /// gives 0.
        /// </summary>
        public static int TierGuardia(int rol, int tierMundo)
        {
            int max = TierMaximo(rol);
            int t = tierMundo < 0 ? 0 : tierMundo;
            return t <= max ? t : max;
        }
    }
}
