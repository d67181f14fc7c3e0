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
        const string Anciano = "defeated_gdking";
        const string Moder = "defeated_dragon";
        const string Yagluth = "defeated_goblinking";

        static readonly Categoria[] NoMateriales = {
            Categoria.Objeto, Categoria.Comida, Categoria.Alimento, Categoria.Arma,
            Categoria.Escudo, Categoria.Munición, Categoria.Skill, Categoria.Buff,
            Categoria.Semilla, Categoria.Tecnología, Categoria.Divisa,
        };

        public static readonly PerfilComercio General = new PerfilComercio(
            "gremio.devolucion_carro", Lang.es, "%tienda_nombre%",
            new ReglaComercio {
                Interes = 1.2f, PiedadPrecio = true, PiedadFija = 120f,
                Tope = 600, PrecioMinimo = 5, SoporteIngrediente = 3f,
                MinutosPorUnidad = 90L * 60L,
            })
        {
            PaginaOfertas = "gremio.ofertas_trueke", Clave = "mercadillo"
        }
            .Compra(Cat.Id("Item.Madera", "Item.Piedra", "Item.DeerHide", "Item.BoarHide",
                "Item.BoarMeat", "Item.LeatherScraps", "Item.GreydwarfEye"), 5, 15, 2.0f)
            .Compra(Cat.Id("Item.Resin", "Item.JuteRed", "Item.ElderBark"), 2, 8, 2.5f)
            .Compra<Character>(10, 8, 15, 4.0f)
            .Compra<Pickupable>(Clausula.ObjetoTirado, 10, 6, 6, 2.5f)
            .Compra<Pickupable>(Clausula.ObjetoTirado & (Eikthyr + "|" + Moder), 15, 4, 8, 2.5f)
            .Compra(Cat.Id("Item.Thistle", "Item.Turnip"), 3, 14, 2.0f)
            .Compra(Cat.Id("Item.BarleyFlour", "Item.FlaxSeeds"), 10, 5, 12, 3.5f)
            .Compra(Cat.Id("Item.SurtlingCore", "Item.Gemstone", "Item.DeerHide"),
                20, 6, 25, 4.0f)
            .Compra(Cat.Id("Item.BlackMarble", "Item.DeerHide") & (Moder + "|" + Yagluth),
                30, 8, 40, 4.5f)
            .Compra(Cat.Id("Item.Cloudberry", "Item.Blueberries"), 25, 4, 35, 5.0f)
            .Compra(Cat.Id("Item.Bloodbag"), 8, 10, 5.0f)
            .Venta(Cat.Obj, 18f, 1.10f, 60, Cat.Id(
                "Item.BronceCrate", "Item.BlackmetalCrate", "Item.MistlandsCrate"))
            .Venta(Cat.Obj & Eikthyr, 15f, 1.10f, 60, Cat.Id(
                "Item.TrophyDeer", "Item.TrophyBoar", "Item.TrophySurtling",
                "Item.TrophyWolf", "Item.TrophyGreydwarf"))
            .Venta(Cat.Obj & Anciano, 25f, 1.10f, 60, Cat.Id(
                "Item.TrophyTroll", "Item.TrophySkeleton", "Item.TrophyNeck", "Item.TrophyBjorn"))
            .Venta(Cat.Obj & Moder, 35f, 1.10f, 60, Cat.Id(
                "Item.TrophyForestTroll", "Item.TrophyDvergr", "Item.TrophyLox", "Item.TrophyHare"))
            .Venta(Cat.Mat & (Eikthyr | Anciano), 18f, 1.10f, 60)
            .Venta(Cat.Mat & (Mat.Madera | Mat.Grano | Mat.Granja), 25f, 1.10f, 60)
            .Venta(Cat.Mat & (Mat.Piedra | Mat.Leña), 25f, 1.10f, 60)
            .Venta(Cat.Mat & Mat.Metal, 25f, 1.10f, 60, Cat.Id("Item.Tin"))
            .Venta(Cat.Mat & Mat.Cuero & ~Cat.Id("Item.Chitin"), 25f, 1.10f, 60)
            .Venta(Cat.Id("Item.LeatherScraps", "Item.LinenThread"), 25f, 1.10f, 60)
            .Venta(Cat.Mat & Mat.Resina, 30f, 1.10f, 90)
            .Venta(Cat.Id("Item.Bronze") & Eikthyr, 30f, 1.15f, 60)
            .Venta(Cat.Id("Item.Iron") & Anciano, 32f, 1.15f, 60)
            .Venta(Cat.Id("Item.SilverOre") & Moder, 30f, 1.15f, 60)
            .Venta(Cat.Id("Item.BlackMetal") & Yagluth, 35f, 1.15f, 60, Cat.Id("Item.Chitin"))
            .Venta(Cat.Mat & Mat.Pieza, 120f, 1.15f, 120)
            .Venta(Cat.Mat & (Mat.Raro | Mat.Fuego), 100f, 1.20f, 200)
            .Venta(Cat.Id("Item.Coal", "Item.Obsidian", "Item.FineWood"), 150f, 1.15f, 120)
            .Venta(Cat.Mat & (Mat.Metal | Mat.Cuero), 90f, 1.15f, 120,
                Cat.Id("Item.Tin", "Item.Copper"))
            .Venta(Cat.Id("Item.Eitr") | Cat.Alimento, 120f, 1.15f, 150)
            .Venta(Cat.Id("Item.Cultivado") & Moder, 50f, 1.25f, 90)
            .Venta(Cat.Id("Item.Recogido") & Yagluth, 60f, 1.20f, 90)
            .Venta(Cat.Margen(Categoria.Objeto, Categoria.Semilla), 200f, 1.25f, 200,
                Cat.Id("Item.WitheredBone"))
            .Venta(Cat.Id("Item.WitheredBone"), 90f, 1.40f, 90)
            .Margenes(40f, 100f, 70f, 200f);

        public static readonly PerfilComercio Armeria = new PerfilComercio(
            "gremio.devolucion_forja", Lang.es, "%gremio_tienda_armeria_nombre%",
            new ReglaComercio {
                Interes = 1.2f, PiedadPrecio = true, PiedadFija = 120f,
                Multiplicador = 0.75f, Tope = 1000, PrecioMinimo = 5,
                SoporteIngrediente = 3f, MinutosPorUnidad = 365L * 1440L,
            })
        {
            PaginaOfertas = "gremio.ofertas_trueke", Clave = "armeria"
        }
            .Compra<ItemDrop>(Clausula.Armadura, 300, 20, 300, 3.0f)
            .Compra(Cat.Hacha | Cat.Lanza, 150, 15, 120)
            .Compra(Cat.Id("Item.Madera", "Item.OakLog", "Item.Pinewood", "Item.Wolfpelt"), 5, 10, 10)
            .Margenes(30f, 100f, 80f, 200f)
            ;

    }
}
