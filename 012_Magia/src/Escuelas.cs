namespace PRIRONOR.Magia
{
    /// <summary>Escuela del hechizo.</summary>
    public enum Escuela
    {
        Fuego,
        Agua,
        Viento,
        Tierra,
        Sanacion,
        Desintoxicacion,
        Barrera,
        Invocacion,
        Sangre,
        Gravedad
    }
}
