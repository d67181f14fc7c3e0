using UnityEngine;

namespace PRIRONOR.Core.Npc
{
    // Reglas puras de acotación emocional del NPC.
    public static class MemoriaEmocionalRules
    {
        public const float DuracionVenganza = 25f;
        public const float DuracionLuto = 15f;
        public const float DuracionPanico = 15f;
        public const float DuracionAlivio = 20f;

        // El radio máximo en el que un NPC en venganza aceptará cambiar de objetivo.
        public const float RadioMaxVenganza = 20f;

        /// <summary>
        /// Determina si una criatura debe entrar en pánico y huir,
        /// según su vida actual, su vida máxima y la cantidad de aliados cercanos.
        /// </summary>
        public static bool DebeEntrarEnPanico(float vidaActual, float vidaMax, float umbralPanico, int aliadosCercanos)
        {
            // A zero max health or threshold never panics, which also keeps the division below
            // safe.
            if (vidaMax <= 0f || umbralPanico <= 0f)
            {
                return false;
            }

            // With 20 of 100 health and a threshold of 0.3, the fraction is 0.2. Being exactly at
            // the threshold also counts as panic.
            var porcentajeVida = vidaActual / vidaMax;

            // Si la criatura no ha caído por debajo de su umbral de pánico particular, no huye.
            if (porcentajeVida > umbralPanico)
            {
                return false;
            }

            // Con aliados cerca aguanta, salvo que su umbral de pánico sea muy alto.
            if (aliadosCercanos > 0 && umbralPanico < 0.9f)
            {
                return false;
            }

            return true;
        }
        
        public static bool DebeBuscarVenganza(bool esCombatiente, float distanciaAlCaido)
        {
            if (!esCombatiente)
            {
                return false;
            }

            // La venganza está limitada espacialmente a 20 metros del punto de caída.
            return distanciaAlCaido <= RadioMaxVenganza;
        }

        public static bool DebeGuardarLuto(bool esCombatiente, bool huboBajaAliada, bool enCombate, float tiempoDesdeCombate)
        {
            if (!esCombatiente || !huboBajaAliada || enCombate)
            {
                return false;
            }

            // Mourning lasts 15 s from the end of combat. A negative time never counts.
            return tiempoDesdeCombate >= 0f && tiempoDesdeCombate <= DuracionLuto;
        }

        public static bool DebeAgradecer(bool esCivil, bool fueAmenazado, bool enCombate)
        {
            return esCivil && fueAmenazado && !enCombate;
        }
    }
}
