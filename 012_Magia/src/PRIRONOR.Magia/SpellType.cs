namespace PRIRONOR.Magia
{
    /// <summary>Tipo de ejecucion del hechizo.</summary>
    public enum SpellType
    {
        /// <summary>
        /// Instantaneo is the zero value, so an unset SpellType is instant.
        /// </summary>
        Instantaneo,
        Canalizado
    }
}
