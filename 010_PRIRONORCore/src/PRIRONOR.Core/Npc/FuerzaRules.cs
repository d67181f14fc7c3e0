using System;

namespace PRIRONOR.Core.Npc
{
    // Reglas puras de la fuerza por niveles, solo con primitivos: el multiplicador frente
    // al mundo y el rango del aventurero con su poder y su precio.
    public static class FuerzaRules
    {
        public const int TierMaximo = 7; // los siete jefes
        public const float BonoMaestriaMax = 0.25f; // a maestría 100 suma un 25%

        // El poder esperado en cada escalón de jefes derrotados.
        static readonly float[] Poder = { 1f, 1.4f, 1.9f, 2.6f, 3.4f, 4.4f, 5.5f, 6.8f };

        /// <summary>
        /// A negative count gives tier 0 and more than seven gives 7, matching the eight entries of
        /// Poder.
        /// </summary>
        public static int Tier(int jefesDerrotados) =>
            Math.Max(0, Math.Min(TierMaximo, jefesDerrotados));

        public const float FactorMaximo = 8f;

        // El multiplicador de fuerza del aventurero: la razón de poder entre el tier del
        // mundo y el tier base (nunca menos de 1), más el bono de maestría hasta su 25%;
        // acotado a 8.
        public static float Factor(int tierMundo, int tierBase, float maestria)
        {
            int tm = Tier(tierMundo), tb = Tier(tierBase);
            // The ratio never goes below 1, so a base tier above the world never weakens anyone.
            // Example: world 3, base 1 gives 2.6 / 1.4 ≈ 1.86.
            float m = Math.Max(1f, Poder[tm] / Poder[tb]);
            // Mastery is clamped to 0..100, so 50 gives 1.125.
            float bono = 1f + BonoMaestriaMax * Math.Max(0f, Math.Min(100f, maestria)) / 100f;
            // Example: world 7, base 0 and mastery 100 give 6.8 * 1.25 = 8.5, which is capped at
            // 8.
            return Math.Min(FactorMaximo, m * bono);
        }

        // Siete claves = siete jefes; alimentan el tier.
        public static readonly string[] ClavesJefes =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader"
        };

        // Los rangos de aventurero: F, E, D, C, B, A y S.
        public static readonly string[] RangosAventurero = { "F", "E", "D", "C", "B", "A", "S" };
        static readonly float[] PesoRango = { 28f, 24f, 20f, 14f, 9f, 4f, 1f };
        static readonly float[] PoderRango = { 0.50f, 0.70f, 0.90f, 1.20f, 1.60f, 2.20f, 3.50f };
        static readonly float[] PrecioRango = { 0.5f, 0.7f, 1f, 1.5f, 2.5f, 4f, 10f };

        // Tirada en [0,1): F..S salen según sus pesos.
        public static int RangoAventurero(double azar01)
        {
            float total = 0f;
            foreach (var p in PesoRango)
                total += p;
            // The weights add to 100, so a roll of 0.5 gives 50: F covers 0–28 and E 28–52, so E.
            // The clamp below 1 keeps the roll inside the total.
            float resto = (float)Math.Max(0d, Math.Min(0.999999d, azar01)) * total;
            for (int i = 0; i < PesoRango.Length; i++)
            {
                if (resto < PesoRango[i])
                    return i;
                resto -= PesoRango[i];
            }
            // This is reached only through float rounding, and it falls to S.
            return PesoRango.Length - 1;
        }

        /// <summary>
        /// Out-of-range ranks clamp to F or S.
        /// </summary>
        public static float PoderDeRango(int r) =>
            PoderRango[Math.Max(0, Math.Min(PoderRango.Length - 1, r))];

        public static float PrecioDeRango(int r) =>
            PrecioRango[Math.Max(0, Math.Min(PrecioRango.Length - 1, r))];

        // ¿Cambió el valor de forma notable? Solo cuenta una diferencia de 0.02 o más.
        public static bool CambioNotable(float antes, float ahora) => Math.Abs(antes - ahora) >= 0.02f;
    }
}
