using HarmonyLib;
using UnityEngine;
using PRIRONOR.Core;
using PRIRONOR.Core.Habilidades;
using PRIRONOR.Core.Touki;

namespace PRIRONOR.Paso
{
    /// <summary>
    /// Reglas puras del Paso: a qué se paga y el cansancio en cadena.
    /// </summary>
    public static class PasoRules
    {
        public const float DuracionSinManto = 0.6f;     // 60% — dash más corto sin manto
        public const float EstaminaPorToki = 2f;

        /// <summary>Qué hay que cobrar, por prioridad: MK-I → tōki → estamina.</summary>
        public static Pago Elegir(bool mk1, bool mantoActivo, bool tokiAlcanza, bool manaAlcanzaMk1, bool estaminaAlcanza)
        {
            // MK-I players only ever pay with mana and never fall back to tōki or stamina.
            if (mk1) return manaAlcanzaMk1 ? Pago.Mk1 : Pago.Nada;
            if (mantoActivo && tokiAlcanza) return Pago.Toki;
            return estaminaAlcanza ? Pago.Estamina : Pago.Nada;
        }

        /// <summary>Cadena vigente: los seguidos, o 0 si la ventana se pasó sin pasos.</summary>
        public static int Seguidos(float ahora, float ultimoUso, int serie, float ventana)
        {
            // The comparison is strict: at exactly the window length the chain already resets to
            // 0.
            return ahora - ultimoUso < ventana ? serie : 0;
        }

        /// <summary>Cadena llena: no toca el cuerpo más. max 0 = sin tope.</summary>
        public static bool Agotado(int seguidos, int max)
        {
            // With max 3, once three dashes are chained the next one is refused until the window
            // passes.
            return max > 0 && seguidos >= max;
        }

        /// <summary>Multiplicador de coste del pago que toca: cada uno en cadena lo sube.</summary>
        public static float MultCoste(int seguidos, float porSeguido)
        {
            // Example: 2 chained at 0.25 each gives a multiplier of 1.5.
            return 1f + seguidos * porSeguido;
        }

        /// <summary>Segundos de espera extra por cada uno en cadena.</summary>
        public static float EsperaExtra(int seguidos, float porSeguido)
        {
            // Example: 3 chained at 0.5 s each adds 1.5 s.
            return seguidos * porSeguido;
        }

        public enum Pago { Nada, Mk1, Toki, Estamina }
    }
}
