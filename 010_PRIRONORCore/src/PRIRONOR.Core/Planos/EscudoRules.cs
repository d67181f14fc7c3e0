/*
 * Shield rules as plain arithmetic, with no Unity types.
 */
using System;

namespace PRIRONOR.Core.Planos
{
    // Las reglas del escudo sin Unity, para poder probarlas sin abrir el juego.
    public static class EscudoRules
    {
        public const float Min = 10f;
        public const float Max = 60f;
        public const float Margen = 4f;
        public const float SinJugador = 2f;
        public const float Busqueda = 15f;

        /// <summary>
        /// True only for a marked piece whose stored center is under 2 m away horizontally, that
        /// is, a squared distance below 4.
        /// </summary>
        public static bool Pertenece(bool marcada, float dx, float dz)
        {
            return marcada && dx * dx + dz * dz < 4f;
        }

        public static bool PuedeGestionar(long vendedor, long jugador)
        {
            return vendedor != 0 && vendedor == jugador;
        }

        /// <summary>
        /// Example: with the farthest piece at 30 m and the nearest player at 25 m, the radius
        /// starts at 34, is cut to 23 to leave that player 2 m outside, and is then held within
        /// 10–60. A player distance of 0 or less skips the cut.
        /// </summary>
        public static float Radio(float lejana, float jugadorMasCerca, float radioActual)
        {
            float queda = Math.Max(Min, lejana + Margen);
            if (jugadorMasCerca > 0f)
            {
                queda = Math.Min(queda, Math.Max(Min, jugadorMasCerca - SinJugador));
            }

            return Math.Max(Min, Math.Min(Max, queda));
        }

        private static readonly float[] Niveles = { 0f, 20f, 30f, 45f };

        /// <summary>
        /// Thresholds 20, 30 and 45 map to levels 2, 3 and 4. A radius of 25 is level 2, and
        /// anything under 20 is level 1.
        /// </summary>
        public static int Nivel(float radio)
        {
            int nivel = 1;
            for (int i = 1; i < Niveles.Length; i++)
            {
                if (radio >= Niveles[i])
                {
                    nivel = i + 1;
                }
            }

            return nivel;
        }
    }
}
