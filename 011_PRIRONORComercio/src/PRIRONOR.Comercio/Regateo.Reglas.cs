/*
 * Decides whether a merchant accepts a player's asking price when it is above the base price.
 * ToleranciaMaxima builds the allowed relative markup from skill, reputation, guild rank and an
 * optional liquidity bonus. Evaluar compares the proposed markup with that tolerance and returns
 * the outcome, the agreed price, a message key and experience in an EvaluacionRegateo.
 */
using System;

namespace PRIRONOR.Comercio
{
    public enum ResultadoRegateo
    {
        Rechazado,   // No acepta la oferta
        Contraoferta,// No acepta, pero sugiere un precio más alto que el base
        Aceptado     // Acepta la oferta del jugador
    }

    public struct EvaluacionRegateo
    {
        public ResultadoRegateo Resultado;
        public int PrecioAcordado;
        public string MensajeKey;
        public float Xp;

        public EvaluacionRegateo(ResultadoRegateo resultado, int precioAcordado, string mensajeKey, float xp)
        {
            Resultado = resultado;
            PrecioAcordado = precioAcordado;
            MensajeKey = mensajeKey;
            Xp = xp;
        }
    }

    public static class RegateoRules
    {
        public const float MargenBase = 0.05f;
        public const float MaxBonusHabilidad = 0.35f;
        public const float MaxBonusReputacion = 0.15f;
        public const float MaxBonusRangoGremio = 0.15f;

        public static float ToleranciaMaxima(float skillFactor, float repFactor, int rangoGremio, float liquidezBonus = 0f)
        {
            float sFactor = Math.Max(0f, Math.Min(1f, skillFactor));
            float rFactor = Math.Max(0f, Math.Min(1f, repFactor));
            float gFactor = Math.Max(0, Math.Min(6, rangoGremio)) / 6f;

            // Inputs are clamped before weighting. With all of them at maximum the result is
            // 0.05+0.35+0.15+0.15 = 0.70 plus liquidity, and rank 3 alone adds 0.075. A negative
            // bonus cannot push the total below 0.02.
            return Math.Max(0.02f, MargenBase + (sFactor * MaxBonusHabilidad) + (rFactor * MaxBonusReputacion) + (gFactor * MaxBonusRangoGremio) + liquidezBonus);
        }

        public static EvaluacionRegateo Evaluar(int precioBase, int precioPropuesto, float skillFactor, float repFactor, int rangoGremio, float liquidezBonus = 0f)
        {
            if (precioBase <= 0)
                return new EvaluacionRegateo(ResultadoRegateo.Rechazado, 0, "com_not_interested", 0f);

            // An asking price at or below base is accepted with a small fixed reward.
            if (precioPropuesto <= precioBase)
                return new EvaluacionRegateo(ResultadoRegateo.Aceptado, precioPropuesto, "com_sold", 0.2f);

            float aumentoRelativo = (float)(precioPropuesto - precioBase) / precioBase;
            float tolerancia = ToleranciaMaxima(skillFactor, repFactor, rangoGremio, liquidezBonus);

            // Base 100, tolerance 0.2: asking 115 (0.15) is accepted with xp 1+15*0.05 = 1.75,
            // capped at 26. Asking 130 is within 0.31 and gets a counteroffer of 100+round(17) =
            // 117. Asking 140 is rejected at base.
            if (aumentoRelativo <= tolerancia)
            {
                float valorExtra = precioPropuesto - precioBase;
                float recompensaXp = 1f + Math.Min(25f, valorExtra * MargenBase);
                return new EvaluacionRegateo(ResultadoRegateo.Aceptado, precioPropuesto, "com_haggle_accepted", recompensaXp);
            }
            else if (aumentoRelativo <= (tolerancia * 1.55f))
            {
                int ofertaRival = precioBase + (int)Math.Round(precioBase * tolerancia * 0.85f);
                // Keeps the counteroffer above base even when the rounded markup is zero.
                if (ofertaRival <= precioBase) ofertaRival = precioBase + 1;
                return new EvaluacionRegateo(ResultadoRegateo.Contraoferta, ofertaRival, "com_haggle_counter", 0.5f);
            }
            else
            {
                return new EvaluacionRegateo(ResultadoRegateo.Rechazado, precioBase, "com_haggle_rejected", 0f);
            }
        }
    }
}
