/*
 * Pure static formulas without state: a skill value maps to a level from 1 to 10, and that level
 * maps to a strength curve, which then scales health, mana and stamina amounts.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Core.Touki
{
    public static class SinTokiRules
    {
        public const int MaxNivel = 10;
        /// <summary>
        /// floor(cuerpo/10)+1 clamped to 1–10: 0 gives 1, 25 gives 3, and 95 or more gives 10;
        /// negative input gives 1.
        /// </summary>
        public static int NivelPorCuerpo(float cuerpo) { return Math.Max(1, Math.Min(MaxNivel, (int)Math.Floor(cuerpo / 10f) + 1)); }

        public static float FuerzaBase(int nivel)
        {
            if (nivel <= 0) return 0f;
            // Levels 1–3 climb 1.2, 2.2, 3.2, then level 4 jumps to 4.6 and each further level
            // adds 1.82, up to 15.52 at level 10.
            if (nivel >= 4) return 4.6f + (Math.Min(nivel, MaxNivel) - 4) * 1.82f;
            return 1.2f + (nivel - 1) * 1.0f;
        }

        public static float VidaCuerpo(float cuerpo, float porPunto, float multSinToki, bool sinToki)
        { return Math.Max(0f, cuerpo) * porPunto * (sinToki ? multSinToki : 1f); }

        /// <summary>
        /// No magic gives level 0; any positive value uses the same mapping as the body level.
        /// </summary>
        public static int NivelPorMagia(float nivelMagia) { return nivelMagia <= 0f ? 0 : NivelPorCuerpo(nivelMagia); }
        public static float ManaSinToki(float nivelMagia, float manaPorNivel, float parte)
        { return FuerzaBase(NivelPorMagia(nivelMagia)) * manaPorNivel * Math.Max(0f, parte); }

        public static float EstaminaPorToki(float toki, float factor) { return Math.Max(0f, toki) * Math.Max(0f, factor); }
        public static float VidaToki(int nivel, float porNivel, float intensidad)
        { return FuerzaBase(nivel) * intensidad * porNivel; }
    }
}
