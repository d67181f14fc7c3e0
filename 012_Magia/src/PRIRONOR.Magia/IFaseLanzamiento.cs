namespace PRIRONOR.Magia
{
    // Fase de lanzamiento opcional que un hechizo puede llevar aparte cuando necesita más que
    // "se lanza después de cargar".
    internal interface IFaseLanzamiento
    {
        /// <summary>
        /// Which FaseLanzamiento value this optional phase object represents.
        /// </summary>
        FaseLanzamiento Fase { get; }

        /// <summary>Avanza la fase del hechizo para este jugador.</summary>
        void Actualizar(Player p);
    }
}
