namespace PRIRONOR.Magia
{
    /// <summary>Fase en la que está el lanzamiento de un hechizo.</summary>
    public enum FaseLanzamiento
    {
        /// <summary>
        /// Libre is the zero value, so an unset FaseLanzamiento reads as Libre.
        /// </summary>
        Libre,
        Recitando,
        Cargando,
        Manteniendo
    }
}
