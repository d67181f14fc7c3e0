namespace PRIRONOR.Core.Habilidades
{
    /// <summary>
    /// Con qué se paga una habilidad: el Tōki sale de la barra del Manto y el maná del
    /// Eitr; la estamina y la vida que pida se cobran siempre.
    /// </summary>
    public static class CosteRules
    {
        /// <summary>Lo que se cobra en un uso.</summary>
        public struct Pago
        {
            /// <summary>Se paga el coste de Tōki con el Manto (el uso sale reforzado).</summary>
            public bool Toki;
            /// <summary>Se paga el coste de maná.</summary>
            public bool Mana;
        }

        /// <summary>
        /// Decide el pago según el modo de Tōki de la habilidad. <paramref name="mantoAlcanza"/>:
        /// el Manto está encendido y su barra cubre el coste de Tōki. Falso si el modo exige
        /// el Manto y no alcanza.
        /// </summary>
        public static bool Elegir(ModoToki modo, float toki, float mana, bool mantoAlcanza, out Pago pago)
        {
            // Mana is set from the cost alone. Only the OMana case below overrides it.
            pago = new Pago { Mana = mana > 0f };
            // With no Tōki cost the mode doesn't matter, and Toki stays false even if mantoAlcanza
            // is true.
            if (toki <= 0f) return true;                  // sin coste de Tōki: solo lo demás
            switch (modo)
            {
                case ModoToki.Obligatorio:                // sin Manto no sale
                case ModoToki.PorSegundo:                 // el Manto paga cada segundo: sin él no se abre
                    if (!mantoAlcanza) return false;
                    pago.Toki = true;
                    return true;
                case ModoToki.OMana:                      // el Manto paga en lugar del maná
                    pago.Toki = mantoAlcanza;
                    // If the Manto falls short, maná pays instead. If the mana cost is also 0,
                    // nothing is taken from either one and the result is still true.
                    pago.Mana = !mantoAlcanza && mana > 0f;
                    return true;
                default:                                  // Refuerzo: con Manto, además, sale reforzada
                    pago.Toki = mantoAlcanza;
                    return true;
            }
        }
    }
}
