/*
 * Gives a merchant deterministic market behaviour from plain inputs (day, seed, biome and gold),
 * with no stored state, so the same inputs always give the same results. A three-day rumor is
 * picked by hashing the day and seed. A liquidity sentiment compares current gold with the maximum
 * and becomes a small tolerance adjustment. Biome factors set sale multipliers per category or
 * item id, and purchase factors are a compressed form of them. SimularTrafico replays up to a week
 * of offline trading, changing stock and gold in place and restocking local materials through
 * ObtenerMaterialLocalBioma and ComercioRules.Buscar.
 */
using PRIRONOR.Core.Economia;
using System;

namespace PRIRONOR.Comercio.Mercado
{
    /// <summary>Nivel cualitativo de la liquidez del comerciante (tesoreria del mercador).</summary>
    public enum EstadoLiquidez { Apretado, Estable, Prospero }

    /// <summary>
    /// One rumor's data: localization keys for title and description, the affected category, and
    /// demand and supply factors; the neutral rumor (Id 5) uses 1.00 for both.
    /// </summary>
    public struct RumorMercado
    {
        public int Id;
        public string TituloKey;
        public string DescripcionKey;
        public Categoria CategoriaAfectada;
        public float FactorDemanda;
        public float FactorOferta;

        public RumorMercado(int id, string tit, string desc, Categoria cat, float fDemanda, float fOferta)
        {
            Id = id;
            TituloKey = tit;
            DescripcionKey = desc;
            CategoriaAfectada = cat;
            FactorDemanda = fDemanda;
            FactorOferta = fOferta;
        }
    }

    public static class MercadoVivoRules
    {
        public const float BonoProspero = 0.05f;
        public const float PenalizacionApretado = -0.05f;

        // ── MEJORA B / C: tirada determinista cada tres días ─────────────────────
        public static RumorMercado ObtenerRumor(long dia, int semilla)
        {
            // Integer division by three gives days 0 to 2 the same value (day 7 gives 2), and
            // negative days clamp to 0. Multiplication binds tighter than XOR, so the two products
            // are XORed with the constant, and the cast keeps the low 32 bits.
            uint diaSem = (uint)(Math.Max(0L, dia / 3L) * 2654435761u ^ semilla * 314159u ^ 0x85EBCA6Bu);
            // The remainder picks one of six rumors; remainder 5 falls to the default branch.
            switch (diaSem % 6)
            {
                case 0: return new RumorMercado(0, "com_rumor_hunt_title", "com_rumor_hunt_desc", Categoria.Comida, 1.20f, 1.10f);
                case 1: return new RumorMercado(1, "com_rumor_cold_title", "com_rumor_cold_desc", Categoria.Pocion, 1.25f, 1.15f);
                case 2: return new RumorMercado(2, "com_rumor_mining_title", "com_rumor_mining_desc", Categoria.Material, 1.20f, 1.10f);
                case 3: return new RumorMercado(3, "com_rumor_trade_title", "com_rumor_trade_desc", Categoria.Valioso, 1.25f, 1.05f);
                case 4: return new RumorMercado(4, "com_rumor_raid_title", "com_rumor_raid_desc", Categoria.Arma, 1.20f, 1.15f);
                default: return new RumorMercado(5, "com_rumor_stable_title", "com_rumor_stable_desc", Categoria.Otro, 1.00f, 1.00f);
            }
        }

        // ── MEJORA 1: sentimiento por tesorería ─────────────────────────────────
        public static EstadoLiquidez ObtenerSentimiento(int oroActual, int oroMaximo)
        {
            // A non-positive maximum returns Estable before the division, so there is no division
            // by zero.
            if (oroMaximo <= 0) return EstadoLiquidez.Estable;
            // The bounds are exclusive: 20 of 100 (0.20) is Apretado, 80 of 100 is Prospero, and
            // exactly 0.30 or 0.75 stays Estable.
            float prc = (float)oroActual / oroMaximo;
            if (prc < 0.30f) return EstadoLiquidez.Apretado;
            if (prc > 0.75f) return EstadoLiquidez.Prospero;
            return EstadoLiquidez.Estable;
        }

        public static float AjusteToleranciaLiquidez(int oroActual, int oroMaximo)
        {
            // Converts the sentiment into a tolerance offset of +0.05, -0.05 or 0.
            EstadoLiquidez e = ObtenerSentimiento(oroActual, oroMaximo);
            if (e == EstadoLiquidez.Prospero) return BonoProspero;
            if (e == EstadoLiquidez.Apretado) return PenalizacionApretado;
            return 0.0f;
        }

        // ── MEJORA 2: FactorBioma (visible en catálogo y UI) ─────────────────────
        public static float FactorBiomaVenta(int biomaInt, Categoria cat, string id)
        {
            if (string.IsNullOrEmpty(id)) return 1.0f;
            // Each biome is matched by exact integer equality, and within a biome the first
            // matching rule wins; an unmatched biome or item returns 1.0.
            if (biomaInt == 4) // Montaña
            {
                // The category test runs before the id tests, so any potion or armor returns 1.25
                // whatever its id.
                if (cat == Categoria.Pocion || cat == Categoria.Armadura) return 1.25f;
                if (id == "Wood" || id == "FineWood" || id == "ArrowFire") return 1.20f;
                if (id == "WolfPelt" || id == "Obsidian" || id == "FreezeGland") return 0.85f;
            }
            else if (biomaInt == 2) // Pantano
            {
                // The substring test ignores case, so any id containing "poison" is caught here
                // before the potion category rule.
                if (id.IndexOf("Poison", StringComparison.OrdinalIgnoreCase) >= 0 || id == "ArrowFire") return 1.30f;
                if (cat == Categoria.Pocion) return 1.20f;
                if (id == "Wood" || id == "FineWood") return 1.15f;
                if (id == "Iron" || id == "IronScrap" || id == "Guck" || id == "Entrails") return 0.85f;
            }
            else if (biomaInt == 16) // Ultramar
            {
                if (cat == Categoria.Pocion || cat == Categoria.Comida) return 1.20f;
                if (id == "BlackMetal" || id == "BlackMetalScrap" || id == "Needle" || id == "Barley") return 0.85f;
            }
            else if (biomaInt == 8) // Plains
            {
                if (id == "ArrowFire" || cat == Categoria.Pocion) return 1.15f;
                if (id == "GreydwarfEye" || id == "Resin" || id == "CopperOre" || id == "TinOre") return 0.85f;
            }
            else if (biomaInt == 1) // Bosque
            {
                if (cat == Categoria.Valioso || cat == Categoria.Arma) return 1.15f;
                if (id == "Wood" || id == "RawMeat" || id == "LeatherScraps" || id == "DeerHide") return 0.85f;
            }
            return 1.0f;
        }

        public static float FactorBiomaCompra(int biomaInt, Categoria cat, string id)
        {
            if (string.IsNullOrEmpty(id)) return 1.0f;
            // Sale factors are reduced to three purchase levels: 1.15 to 1.30 becomes 1.10, 0.85
            // becomes 0.90, and 1.0 stays 1.0.
            float bioma = FactorBiomaVenta(biomaInt, cat, id);
            if (bioma > 1.10f) return 1.10f; // Escaso aquí -> Más caro en comprar
            if (bioma < 0.95f) return 0.90f; // Abundante aquí -> Más barato en comprar
            return 1.0f;
        }

        // ── MEJORA A: tráfico offline simulado ─────────────────────────────────
        public static void SimularTrafico(System.Collections.Generic.List<Existencia> stock, ref int oro, int oroMaximo, float dias, int semilla, long dia, int biomaInt)
        {
            // Less than half a day of absence changes nothing, and neither does a null stock.
            if (stock == null || dias < 0.5f) return;
            // Whole days are capped at seven, so 0.5 to 0.99 days floors to zero and returns on
            // the next line.
            int iteraciones = Math.Min(7, (int)Math.Floor(dias));
            if (iteraciones <= 0) return;

            // Day, seed and biome are mixed into the generator's starting state so each merchant
            // gets its own sequence.
            uint rnd = (uint)((dia * 131317L) ^ (semilla * 65537L) ^ (biomaInt * 40503L));
            for (int d = 0; d < iteraciones; d++)
            {
                // The generator advances once per simulated day, and that one value decides every
                // roll in that day, including the material choice below.
                rnd = rnd * 1664525u + 1013904223u; // LCG base

                // Venta de existencias sin objetivo (Vende por Oro)
                for (int i = stock.Count - 1; i >= 0; i--)
                {
                    // The loop runs backwards so RemoveAt does not skip the entry that follows;
                    // changed entries are written back into the list.
                    Existencia ex = stock[i];
                    if (ex.Objetivo == 0 && ex.Cantidad > 0)
                    {
                        if ((rnd % 100) < 30)
                        {
                            ex.Cantidad -= 1;
                            // Each unit sold adds 15 gold, and gold is capped at three times the
                            // maximum.
                            oro = Math.Min(oroMaximo * 3, oro + 15);
                            if (ex.Cantidad <= 0)
                                stock.RemoveAt(i);
                            else
                                stock[i] = ex;
                        }
                    }
                    else if (ex.Cantidad > 4)
                    {
                        // Venta de consumibles de jugador
                        if ((ex.Id.IndexOf("Arrow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             ex.Id.IndexOf("Potion", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             ex.Id.IndexOf("Mead", StringComparison.OrdinalIgnoreCase) >= 0) && (rnd % 100) < 40)
                        {
                            // Quantity is above 4 here, so Cantidad - 2 is at least 3 and 1 to 3
                            // units sell, leaving at least 2. Example: 5 units with rnd % 3 == 2
                            // sells 3, leaves 2 and adds 24 gold.
                            int mitad = Math.Min(ex.Cantidad - 2, (int)(rnd % 3) + 1);
                            ex.Cantidad -= mitad;
                            stock[i] = ex;
                            oro = Math.Min(oroMaximo * 3, oro + mitad * 8);
                        }
                    }
                }

                // Reabastecimiento: el comerciante compra material local del bioma
                if (oro > (int)(oroMaximo * 0.35f) && stock.Count < 48 && (rnd % 100) < 35)
                {
                    // This is reached only with gold above 35% of the maximum, fewer than 48 stock
                    // entries and a 35% roll.
                    string mat = ObtenerMaterialLocalBioma(biomaInt, rnd);
                    if (!string.IsNullOrEmpty(mat))
                    {
                        // A negative index means the material is not stocked yet, so a new entry
                        // is added instead of merged.
                        int idx = ComercioRules.Buscar(stock, mat);
                        // Buys 1 or 2 units at 4 gold each, and only if the gold covers the cost.
                        int c = ((int)(rnd % 2)) + 1;
                        int cost = c * 4;
                        if (oro >= cost)
                        {
                            oro -= cost;
                            if (idx >= 0)
                            {
                                Existencia ex = stock[idx];
                                ex.Cantidad += c;
                                stock[idx] = ex;
                            }
                            else
                            {
                                stock.Add(new Existencia(mat, c, 0));
                            }
                        }
                    }
                }
            }
        }

        public static string ObtenerMaterialLocalBioma(int biomaInt, uint rnd)
        {
            // The parity of rnd picks one of two materials; an unlisted biome gets the forest
            // pair.
            switch (biomaInt)
            {
                case 4: // Montaña
                    return (rnd % 2 == 0) ? "WolfPelt" : "FreezeGland";
                case 2: // Pantano
                    return (rnd % 2 == 0) ? "Ooze" : "Guck";
                case 16: // Ultramar
                    return (rnd % 2 == 0) ? "Needle" : "Flax";
                case 8: // Planicie
                    return (rnd % 2 == 0) ? "GreydwarfEye" : "Resin";
                case 1: // Bosque
                default:
                    return (rnd % 2 == 0) ? "LeatherScraps" : "DeerHide";
            }
        }
    }
}
