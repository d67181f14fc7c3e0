/*
 * Defines one empty-list icon per tab, each holding a resource path and a texture. Each static
 * field registers its icon in Catalogo as it initializes. Precargar later fills every texture from
 * the assembly's embedded resources in a single pass, and until then Textura stays null.
 */
using System.Collections.Generic;
using UnityEngine;
using Tex = PRIRONOR.Core.Modelos.IconosEmbebidos;

namespace PRIRONOR.Core
{
    /// <summary>Icono de una lista vacía. La textura la rellena su catálogo.</summary>
    public sealed class IconoListaVacia
    {
        internal readonly string Recurso;
        public Texture2D Textura { get; internal set; }

        internal IconoListaVacia(string nombre)
        {
            // Example: "cofre" gives "UI/lista_vacia_cofre.png".
            Recurso = "UI/lista_vacia_" + nombre + ".png";
        }
    }

    /// <summary>
    /// Catálogo de los iconos de lista vacía, uno por pestaña, cargados de los recursos
    /// incrustados.
    /// </summary>
    public static class IconosListaVacia
    {
        /// <summary>
        /// Catalogo must be declared before the icon fields because static initializers run in text
        /// order, and Registrar would otherwise add to a null list.
        /// </summary>
        private static readonly List<IconoListaVacia> Catalogo = new List<IconoListaVacia>();
        private static bool _cargado;

        private static IconoListaVacia Registrar(string nombre)
        {
            IconoListaVacia icono = new IconoListaVacia(nombre);
            Catalogo.Add(icono);
            return icono;
        }

        public static readonly IconoListaVacia Cofre = Registrar("cofre");
        public static readonly IconoListaVacia Soldados = Registrar("soldados");
        public static readonly IconoListaVacia Cartas = Registrar("cartas");
        public static readonly IconoListaVacia Contratos = Registrar("contratos");
        public static readonly IconoListaVacia Clasificacion = Registrar("clasificacion");
        public static readonly IconoListaVacia Noticias = Registrar("noticias");
        public static readonly IconoListaVacia Artes = Registrar("artes");
        public static readonly IconoListaVacia Planos = Registrar("planos");
        public static readonly IconoListaVacia Destinos = Registrar("destinos");
        public static readonly IconoListaVacia Anuncios = Registrar("anuncios");

        /// <summary>Todos a la vez, antes de que se abra ninguna pestaña.</summary>
        public static void Precargar()
        {
            // The flag is set before loading, so later calls do nothing even if some texture came
            // back null.
            if (_cargado)
                return;
            _cargado = true;

            Tex recursos = new Tex(typeof(IconosListaVacia).Assembly, "MT Core");
            foreach (IconoListaVacia icono in Catalogo)
                icono.Textura = recursos.Textura(icono.Recurso);
        }
    }
}
