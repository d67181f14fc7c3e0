/*
 * Numeric rules behind mini-bosses: rank tables, rolls, caps and factors, each rank clamped to 1–3
 * before indexing.
 */
using System;

namespace PRIRONOR.Monstruos
{
    public static class MiniJefeRules
    {
        public const int RangoMax = 3;
        public const int Avisos = 6;
        public const int Relevos = 3;
        public const float TopeGolpe = 0.35f;
        public const float FuriaVida = 0.4f;
        public const float FuriaVelocidad = 1.2f;
        public const float BonoVidaPorNivel = 0.3f;
        public const float BonoDanoPorNivel = 0f;
        public const float DistanciaMinima = 40f;
        public const float RelevoMin = 45f;
        public const float RelevoMax = 60f;
        public const int ManadaMax = 6;
        public const float ManadaRadioMin = 3f;
        public const float ManadaRadioMax = 8f;

        /// <summary>
        /// Indexed by clamped rank, so entry 0 is never read through these methods.
        /// </summary>
        private static readonly int[] NivelPorRango = { 1, 2, 3, 3 };
        private static readonly float[] Escala = { 1.0f, 1.4f, 1.7f, 2.0f };
        private static readonly float[] Vida = { 1.0f, 6f, 8f, 10f };
        private static readonly float[] Dano = { 1.0f, 1.5f, 2.0f, 2.5f };
        private static readonly float[] Velocidad = { 1.0f, 1.15f, 1.30f, 1.45f };
        private static readonly float[] VelocidadAtaque = { 1.0f, 1.15f, 1.25f, 1.40f };
        private static readonly string[] Color = { "#FFFFFF", "#6FB8FF", "#C77DFF", "#FFB347" };

        public static int NivelValheim(int rango) => NivelPorRango[Rango(rango)];
        /// <summary>
        /// Divisors in ExtraVida and ExtraDano: level 3 gives 3 and 2.0.
        /// </summary>
        public static float VidaEstrellas(int nivel) => Math.Max(1, nivel);
        public static float DanoEstrellas(int nivel) => 1f + 0.5f * Math.Max(0, nivel - 1);

        public static float Nivel(float nivel) => Math.Max(0f, Math.Min(100f, nivel));

        /// <summary>
        /// Example: level 50 gives rank 2; anything above 100 clamps to 100 and gives 3.
        /// </summary>
        public static int RangoPorNivel(float nivelJugador)
        {
            var n = Nivel(nivelJugador);
            if (n < 35f) return 1;
            if (n < 70f) return 2;
            return 3;
        }

        public static int Rango(int r) => Math.Max(1, Math.Min(3, r));

        public static bool PuedeSer(bool jefe, bool domado, bool jugador) => !jefe && !domado && !jugador;

        /// <summary>
        /// Requires both the 40-unit distance and no mini-boss in the radius.
        /// </summary>
        public static bool PermitidoAqui(float distanciaJugador, int miniJefesEnRadio)
        {
            return distanciaJugador >= DistanciaMinima && miniJefesEnRadio == 0;
        }

        /// <summary>
        /// The probability is clamped to 0–1; at 0 no roll passes.
        /// </summary>
        public static bool Tirada(float tirada, float probabilidad) =>
            tirada < Math.Max(0f, Math.Min(1f, probabilidad));

        public static float FactorEscala(int rango) => Escala[Rango(rango)];

        public static float FactorVida(int rango, float nivelJugador)
        {
            // Player level adds up to 30%: rank 3 at level 100 gives 10 × 1.3 = 13.
            return Vida[Rango(rango)] * (1f + BonoVidaPorNivel * Nivel(nivelJugador) / 100f);
        }

        public static float FactorDano(int rango, float nivelJugador)
        {
            // BonoDanoPorNivel is 0, so player level never changes damage.
            return Dano[Rango(rango)] * (1f + BonoDanoPorNivel * Nivel(nivelJugador) / 100f);
        }

        public static float ExtraVida(int rango, int nivel, float nivelJugador) =>
            FactorVida(rango, nivelJugador) / VidaEstrellas(nivel);
        /// <summary>
        /// Never below 1: rank 3 at level 3 gives 2.5 / 2.0 = 1.25, rank 1 at level 3 gives 1.
        /// </summary>
        public static float ExtraDano(int rango, int nivel, float nivelJugador) =>
            Math.Max(1f, FactorDano(rango, nivelJugador) / DanoEstrellas(nivel));

        public static float DanoConTope(float danoBase, float danoMultiplicado, float vidaMaxVictima)
        {
            if (vidaMaxVictima <= 0f) return danoMultiplicado;
            // No positive max health means no cap; otherwise the hit is held at 35% of max health
            // but never below the base damage.
            return Math.Max(danoBase, Math.Min(danoMultiplicado, TopeGolpe * vidaMaxVictima));
        }

        public static float FactorVelocidad(int rango) => Velocidad[Rango(rango)];
        /// <summary>
        /// Rank 3 in rage: 1.40 × 1.2 = 1.68.
        /// </summary>
        public static float FactorAtaque(int rango, bool furia) =>
            VelocidadAtaque[Rango(rango)] * (furia ? FuriaVelocidad : 1f);

        /// <summary>
        /// Zero max health never counts as rage; 39 of 100 does, 40 does not.
        /// </summary>
        public static bool Furia(float vida, float vidaMax) =>
            vidaMax > 0f && vida / vidaMax < FuriaVida;

        public static string ColorRango(int rango) => Color[Rango(rango)];

        public static int BotinExtra(int rango) => Rango(rango);
        /// <summary>
        /// Generation must stay below maxRelevos clamped to 0–2, so at most two successors follow
        /// the first mini-boss.
        /// </summary>
        public static bool Relevo(int generacion, int maxRelevos, float tirada, float probabilidad) =>
            generacion < Math.Max(0, Math.Min(2, maxRelevos)) && Tirada(tirada, probabilidad);

        /// <summary>
        /// Rank plus one plus extra, clamped to 0–6: rank 3 with extra 4 gives 6.
        /// </summary>
        public static int TamanoManada(int rango, int extra) =>
            Math.Max(0, Math.Min(ManadaMax, Rango(rango) + 1 + extra));

        /// <summary>
        /// Next rank; rank 3 stays 3.
        /// </summary>
        public static int RangoRelevo(int rango) => Rango(rango + 1);
    }
}
