namespace PRIRONOR.Core.Npc
{
    /// <summary>
    /// Lógica pura del cadáver de NPC. Sin Unity ni entidades.
    /// Todo NPC humanoide dura DuracionCadaverNpc segundos (por defecto 600 = 10 min),
    /// acotado al rango 10 s–24 h; un valor de 0 o menos da 0.
    /// </summary>
    public static class CadaverRules
    {
        public const float DuracionPorDefecto = 600f; // segundos
        public const float DuracionMinima = 10f;
        public const float DuracionMaxima = 86400f; // 24 h

        /// <summary>
        /// Saneado de la duración: 0 = desactivado; si no, se acota a [10 s, 24 h].
        /// </summary>
        public static float DuracionSegundos(float configVal)
        {
            // Examples: -3 → 0, 5 → 10, 600 → 600, 100000 → 86400. The caller reads 0 as no
            // configured duration.
            if (configVal <= 0f) return 0f;
            if (configVal < DuracionMinima) return DuracionMinima;
            if (configVal > DuracionMaxima) return DuracionMaxima;
            return configVal;
        }

        /// <summary>
        /// Un humanoide muerto cuenta como NPC si no es jugador y tiene alguna marca
        /// de NPC: mochila, apariencia (AparienciaNpc), rol de
        /// compañero o formato visual de jugador (VisEquipment m_isPlayer).
        /// </summary>
        public static bool EsNpcHumanoide(bool esJugador, bool tieneMochila,
            bool tieneApariencia, bool tieneCompanero, bool esVisJugador)
        {
            if (esJugador) return false;
            // Any single mark is enough. For example, VisEquipment.m_isPlayer alone makes a
            // humanoid count as an NPC.
            return tieneMochila || tieneApariencia || tieneCompanero || esVisJugador;
        }
    }
}
