namespace PRIRONOR.Potencias
{
    /// <summary>Imágenes de la carpeta Icons, empaquetadas como embedded resource.</summary>
    public static class Iconos
    {
        /// <summary>
        /// One shared instance for every Get call, built from this assembly and the "MT.Potencias"
        /// name.
        /// </summary>
        static readonly PRIRONOR.Core.Modelos.IconosEmbebidos Recursos =
            new PRIRONOR.Core.Modelos.IconosEmbebidos(typeof(Iconos).Assembly, "MT.Potencias");

        /// <summary>Sprite por nombre; null si no existe.</summary>
        public static UnityEngine.Sprite Get(string nombre) => Recursos.Get(nombre);
    }
}
