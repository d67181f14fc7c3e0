namespace PRIRONOR.Teletransporte
{
    /// <summary>Imágenes de las carpetas Icons y UI, empaquetadas como embedded resource.</summary>
    public static class Iconos
    {
        static readonly PRIRONOR.Core.Modelos.IconosEmbebidos Recursos =
            new PRIRONOR.Core.Modelos.IconosEmbebidos(typeof(Iconos).Assembly, "MT.Teletransporte");

        /// <summary>Sprite por nombre; null si no existe.</summary>
        public static UnityEngine.Sprite Get(string nombre) => Recursos.Get(nombre);

        public static UnityEngine.Texture2D Textura(string recurso) => Recursos.Textura(recurso);
    }
}
