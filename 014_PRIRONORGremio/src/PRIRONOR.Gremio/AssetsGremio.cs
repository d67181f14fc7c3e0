/*
 * Static facades that route sprite, texture, byte and model lookups to shared embedded-resource
 * helpers, always passing this assembly so lookups are made against the Gremio library.
 */
using System.Reflection;
using PRIRONOR.Core.Modelos;
using UnityEngine;

namespace PRIRONOR.Gremio
{
    public static class Iconos
    {
        /// <summary>
        /// Built once, on first use of the class; every lookup below shares this one instance, made
        /// from this assembly and the string "MT.Gremio".
        /// </summary>
        private static readonly IconosEmbebidos Recursos = new IconosEmbebidos(typeof(Iconos).Assembly, "MT.Gremio");

        public static Sprite Get(string nombre)
        {
            return Recursos.Get(nombre);
        }

        public static Texture2D Textura(string recurso)
        {
            return Recursos.Textura(recurso);
        }

        public static byte[] Bytes(string recurso)
        {
            return Recursos.Bytes(recurso);
        }
    }

    /// <summary>Modelo embebido del gremio, sobre <see cref="MT.Core.Modelos.ModeloEmbebido"/>.</summary>
    public static class ModeloGremio
    {
        public static bool PonerEnPieza(GameObject prefab, string nombre, float escala = 1f,
            bool sinVoladizos = false)
        {
            // Success is only whether the shared helper returned a non-null result; that result is
            // discarded, and the fixed false argument is not exposed to callers.
            return PRIRONOR.Core.Modelos.ModeloEmbebido.PonerEnPieza(typeof(ModeloGremio).Assembly,
                prefab, nombre, escala, false, sinVoladizos) != null;
        }
    }

}
