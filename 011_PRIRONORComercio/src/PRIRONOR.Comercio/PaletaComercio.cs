namespace PRIRONOR.Comercio
{
    /// <summary>Paleta del trato: texto, texto secundario, oro, lo favorable y los avisos.</summary>
    internal static class PaletaComercio
    {
        /// <summary>
        /// Channels run from 0 to 1, and alpha is left at 1, so every colour is opaque.
        /// </summary>
        internal static readonly UnityEngine.Color
            Texto = new UnityEngine.Color(0.96f, 0.91f, 0.81f),
            Secundario = new UnityEngine.Color(0.84f, 0.80f, 0.71f),
            Oro = new UnityEngine.Color(0.96f, 0.82f, 0.55f),
            Favorable = new UnityEngine.Color(0.73f, 0.88f, 0.77f),
            Aviso = new UnityEngine.Color(1f, 0.76f, 0.65f);
    }
}
