namespace PRIRONOR.Comercio
{
    /// <summary>Sprites de la carpeta icons, empaquetados como embedded resource.</summary>
    public static class Iconos
    {
        /// <summary>
        /// One shared instance for every call; resources are always read from the assembly that
        /// contains this class.
        /// </summary>
        static readonly PRIRONOR.Core.Modelos.IconosEmbebidos Recursos =
            new PRIRONOR.Core.Modelos.IconosEmbebidos(typeof(Iconos).Assembly, "MT.Comercio");

        /// <summary>Sprite por nombre; null si no existe.</summary>
        public static UnityEngine.Sprite Get(string nombre) => Recursos.Get(nombre);

        public static UnityEngine.Texture2D Textura(string recurso) => Recursos.Textura(recurso);
    }
}
