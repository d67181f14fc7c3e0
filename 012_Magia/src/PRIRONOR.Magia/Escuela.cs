namespace PRIRONOR.Magia
{
    /// <summary>Escuela del hechizo.</summary>
    public enum Escuela
    {
        /// <summary>
        /// Values number from zero in this order, so inserting one shifts every later value.
        /// </summary>
        Fuego,
        Agua,
        Viento,
        Tierra,
        Sanacion,
        Desintoxicacion,
        Barrera,
        Invocacion,
        Sangre,
        Gravedad,
        /// <summary>Sin escuela: el foco sin conjuro a la vista (no cuenta en Escuelas.All).</summary>
        Mente
    }
}
