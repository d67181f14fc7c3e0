using Jotunn.Managers;
using PRIRONOR.Comercio;
using PRIRONOR.Core.Economia;
using UnityEngine;

namespace PRIRONOR.Gremio.Comercio
{
    /// <summary>
    /// Dos estantes del Gremio: el mercadillo y la armería.
    /// </summary>
    public static class PerfilesComercio
    {
        // Hitos de boss.
        const string Eikthyr = "defeated_eikthyr";
        /// <summary>
        /// Valheim global keys set when each boss is defeated. Offers that carry one are tied to
        /// that boss.
        /// </summary>
        const string Anciano = "defeated_gdking";
        const string Moder = "defeated_dragon";
        const string Yagluth = "defeated_goblinking";

        static readonly Categoria[] NoMateriales = {
            Categoria.Comida, Categoria.Pocion, Categoria.Arma, Categoria.Armadura,
            Categoria.Municion, Categoria.Trofeo, Categoria.Valioso, Categoria.Herramienta, Categoria.Otro,
        };

        // Compra materiales, comida y trofeos; vende cuero, hilo, metales por jefe batido y lo raro.
        public static readonly PerfilComercio General = new PerfilComercio
        {
            Id = "mercadillo", NombreKey = "tienda_nombre", OroMaximo = 600,
            Compra = new[] { Categoria.Material, Categoria.Comida, Categoria.Trofeo, Categoria.Valioso },
            Ofertas =
            {
                new OfertaComercio("LeatherScraps", 60), new OfertaComercio("LinenThread", 60),
                new OfertaComercio("Bronze", 60, Eikthyr), new OfertaComercio("Iron", 60, Anciano),
                new OfertaComercio("SilverOre", 60, Moder), new OfertaComercio("BlackMetal", 60, Yagluth),
                new OfertaComercio("Coal", 120), new OfertaComercio("Obsidian", 120), new OfertaComercio("FineWood", 120),
                new OfertaComercio("Eitr", 150), new OfertaComercio("WitheredBone", 90),
            }
        };

        // Compra armaduras, armas (hachas, lanzas) y madera; no vende.
        public static readonly PerfilComercio Armeria = new PerfilComercio
        {
            Id = "armeria", NombreKey = "gremio_tienda_armeria_nombre", OroMaximo = 1000, Afinidad = 0.75f,
            Compra = new[] { Categoria.Armadura, Categoria.Arma, Categoria.Material },
        };
    }
}
