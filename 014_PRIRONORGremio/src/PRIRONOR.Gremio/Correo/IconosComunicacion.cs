using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Gremio.Correo
{
    /// <summary>El gráfico de cada tipo de aviso en la hoja: éxito, alerta, anuncio, contrato, ubicación o noticia.</summary>
    internal static class IconosComunicacion
    {
        private static readonly Dictionary<string, string> Noticias = new Dictionary<string, string>
        {
            { "exp_ok",  "mensaje_exito" },      // la expedición acabó bien
            { "exp_mal", "mensaje_alerta" },     // la expedición acabó mal
            { "orsted",  "mensaje_alerta" },
            { "jefe",    "mensaje_alerta" },
            { "anuncio", "mensaje_anuncio" },
            { "recluta", "mensaje_anuncio" },    // los aventureros pedidos al buzón
            { "circulo", "mensaje_ubicacion" },

        };

        /// <summary>La viñeta de un tipo de noticia; el que no viene en la lista lleva la de noticia.</summary>
        public static Sprite Noticia(string tipo) => Iconos.Get(Noticias.TryGetValue(tipo ?? "", out var kind) ? kind : "mensaje_noticia");

        /// <summary>La viñeta de un parte suelto: la de éxito cuando bien y la de alerta cuando mal.</summary>
        public static Sprite Suceso(bool exito) => Iconos.Get(exito ? "mensaje_exito" : "mensaje_alerta");

        /// <summary>La del anuncio.</summary>
        public static Sprite Mensaje => Iconos.Get("mensaje_anuncio");

        /// <summary>La del contrato.</summary>
        public static Sprite Contrato => Iconos.Get("mensaje_contrato");

        /// <summary>La de la ubicación.</summary>
        public static Sprite Ubicacion => Iconos.Get("mensaje_ubicacion");
    }
}
