namespace PRIRONOR.Core.Npc
{
    /// <summary>
    /// Reglas puras de la correa de persecución: cuándo un NPC que se alejó
    /// persiguiendo debe regresar a su radio de vigilancia y cuándo un
    /// objetivo cuenta como dentro de ese radio.
    /// Sin Harmony ni Unity.
    /// </summary>
    public static class PersecucionNpcRules
    {
        /// <summary>Distancia de salida sobre el radio de vigilancia efectivo.</summary>
        public const float MargenSalida = 4f;
        /// <summary>Fracción del radio por encima de la cual sigue regresando quien ya va de regreso.</summary>
        public const float FraccionRegreso = 0.6f;
        public static bool Regresando(bool anterior, float distancia, float radio)
            => anterior ? distancia > radio * FraccionRegreso : distancia > radio + MargenSalida;

        /// <summary>Margen sobre el radio de vigilancia dentro del cual un objetivo sigue contando como dentro.</summary>
        public const float MargenObjetivo = 6f;
        public static bool ObjetivoDentro(float distancia, float radio)
            => distancia <= radio + MargenObjetivo;
    }
}
