using System;

namespace PRIRONOR.Espada
{
    /// <summary>Reglas puras de rangos, eco de técnica y bonificaciones.</summary>
    public static class MaestriaRules
    {
        public static readonly int[] Umbrales = { 0, 300, 1500, 6000, 20000, 65000, 160000 };
        public const int MultiplicadorDificil = 2;
        public const int XpGolpeArma = 4, XpGolpeTambaleado = 5, XpBaja = 12, XpBajaJefe = 40;
        public const int XpBajaArco = 8, XpBajaJefeArco = 27;
        public const float MultDescansado = 1.25f;
        /// <summary>El Eco de Técnica regala una fracción de la práctica ganada.</summary>
        public const float EcoMin = 0.2f, EcoMax = 0.5f; // entre la quinta parte y la mitad de lo ganado

        public static int Eco(int ganado, float azar01)
        {
            // Clamps azar01 to 0–1 and returns at least 1 for any positive gain: ganado 1 at azar
            // 0 rounds 0.2 to 0 but yields 1.
            return ganado <= 0 ? 0 : Math.Max(1, (int)Math.Round(ganado * (EcoMin + (EcoMax - EcoMin) * Math.Max(0f, Math.Min(1f, azar01)))));
        }

        public static int Rank(int xp)
        {
            int rank = 0;
            // Thresholds must stay ascending. With no break, the last one passed sets the rank.
            for (int i = 1; i < Umbrales.Length; i++) if (xp >= Umbrales[i]) rank = i;
            return rank;
        }

        public static float Speed(int rank) { return Math.Max(0, Math.Min(6, rank)) * 0.025f; }
        public static float Reach(int rank, bool touki)
        {
            return Math.Max(0, Math.Min(6, rank)) * (touki ? 0.12f : 0.06f);
        }

        public static float EvasionCooldown(int rank)
        {
            // Ranks up to 2 give 20; rank 6 gives 8.
            return 20f - 3f * Math.Max(0, Math.Min(4, rank - 2));
        }
    }
}
