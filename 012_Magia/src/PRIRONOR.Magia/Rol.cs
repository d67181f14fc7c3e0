namespace PRIRONOR.Magia
{
    /// <summary>Rol tactico del hechizo.</summary>
    public enum Rol
    {
        /// <summary>
        /// Ofensivo is the zero value, so an unset Rol reads as Ofensivo.
        /// </summary>
        Ofensivo,
        Defensivo,
        Apoyo,
        Utilidad
    }
}
