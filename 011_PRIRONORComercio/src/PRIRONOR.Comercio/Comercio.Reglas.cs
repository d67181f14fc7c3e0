/*
 * Prices a merchant's trade and keeps its stock as a list of Existencia entries keyed by id.
 * Purchase prices rise with scarcity through FactorOferta. Sale prices to the merchant shrink as
 * stock piles up past its target and drop to zero at saturation. Stock is stored as an
 * "id:cantidad:objetivo" string that Leer and Escribir convert. ReponerTodo moves quantities
 * toward their targets over elapsed days, and Sumar and Restar apply single trades. Each day
 * RotarStock picks offers with SeleccionarOfertas and reshapes the list; all random choices come
 * from the day and a seed, so the same inputs give the same results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PRIRONOR.Core.Economia;

namespace PRIRONOR.Comercio
{
    /// <summary>Reglas del comercio: precios, existencias y rotación de ofertas.</summary>
    public static class ComercioRules
    {
        /// <summary>
        /// Besides sizing categories, serves as the reference stock when a target is not positive
        /// in FactorOferta and as the lowest reference in Saturacion and FactorSaturacion.
        /// </summary>
        public const int NumCategorias = 10;
        public const float MargenVenta = 0.55f;
        public const float FactorMin = 0.5f;
        public const float FactorMax = 1.6f;
        public const float FactorMinCompra = 0.85f;
        public const float DescuentoMaximo = 0.25f;
        public const float ReposicionDiaria = 0.35f;
        public const float BonoDemanda = 0.35f;
        public const float ReputacionMax = 0.1f;
        public const int VolumenReputacionMax = 20000;
        public const int MaxEntradas = 48;
        public const float SaturacionVeces = 3f;

        /// <summary>Factor de precio según la abundancia: lo escaso encarece, lo abundante abarata.</summary>
        public static float FactorOferta(int cantidad, int objetivo)
        {
            float referencia = objetivo > 0 ? objetivo : NumCategorias;
            // Inverse square root of (stock+1)/(reference+1), so stock equal to the reference
            // gives 1. Stock 0 against reference 10 gives sqrt(11)≈3.32, clamped to 1.6; stock 43
            // gives (44/11)^-0.5 = 0.5.
            var factor = (float)Math.Pow((Math.Max(0, cantidad) + 1f) / (referencia + 1f), -0.5);
            return Math.Max(FactorMin, Math.Min(FactorMax, factor));
        }

        public static float BonoReputacion(int volumen)
        {
            // Linear from 0 at volume 0 to ReputacionMax at 20000, with out-of-range volumes
            // clamped; volume 10000 gives 0.05.
            return ReputacionMax * Math.Max(0, Math.Min(VolumenReputacionMax, volumen)) / (float)VolumenReputacionMax;
        }

        public static int PrecioCompra(float valorBase, int cantidad, int objetivo, float descuento)
        {
            if (valorBase <= 0f) return 0;
            var rebaja = Math.Max(0f, Math.Min(DescuentoMaximo, descuento));
            // Abundance can lower the price only to 0.85 of base, while scarcity can still raise
            // it to 1.6 times base.
            var precio = (double)valorBase * Math.Max(FactorMinCompra, FactorOferta(cantidad, objetivo)) * (1f - rebaja);
            // Rounding to four decimals before the ceiling stops float noise such as 90.00001 from
            // becoming 91. Base 100, stock 10, target 10 and discount 0.1 give 100*1*0.9 = 90; any
            // priced item costs at least 1.
            return Math.Max(1, (int)Math.Ceiling(Math.Round(precio, 4)));
        }

        /// <summary>Existencias a partir de las cuales el mercader ya no compra.</summary>
        public static int Saturacion(int objetivo)
        {
            // Target 5 saturates at max(5,10)*3 = 30 units; target 20 saturates at 60.
            return (int)(Math.Max(objetivo, NumCategorias) * SaturacionVeces);
        }

        public static float FactorSaturacion(int cantidad, int objetivo)
        {
            float referencia = Math.Max(objetivo, NumCategorias);
            // Stays at 1 until stock passes the reference, then becomes (ref+1)/(stock+1); stock
            // 21 against reference 10 halves the price.
            return Math.Min(1f, (referencia + 1f) / (Math.Max(0, cantidad) + 1f));
        }

        public static int PrecioVenta(float valorBase, int cantidad, int objetivo, float afinidad, bool demandaHoy, float bonoReputacion, float estado)
        {
            if (valorBase <= 0f || afinidad <= 0f) return 0;
            if (cantidad >= Saturacion(objetivo)) return 0;
            // Demand of the day adds 35% and reputation adds its bonus. Condition is clamped to
            // 0.1..1, so damaged goods still fetch a tenth.
            var factor = FactorSaturacion(cantidad, objetivo) * MargenVenta * afinidad * (demandaHoy ? 1.35f : 1f)
                * (1f + bonoReputacion) * Math.Max(0.1f, Math.Min(1f, estado));
            // Base 100 gives a cap of round(63.75) = 64, so the price is at most 63. A plain sale
            // at stock 0 gives floor(55) = 55, while with demand 74 is cut to 63. Base 1 gives cap
            // 1 and price 0.
            var tope = Math.Max(1, (int)Math.Round((double)(valorBase * FactorMinCompra * 0.75f)));
            // Vender nunca rinde lo que cuesta comprar.
            return Math.Max(0, Math.Min(tope - 1, (int)Math.Floor((double)(valorBase * factor))));
        }

        /// <summary>Acerca la cantidad a su objetivo según los días pasados.</summary>
        public static int Reponer(int cantidad, int objetivo, float dias)
        {
            if (dias <= 0f) return cantidad;
            // Each day closes 35% of the gap to the target, and fractional days are allowed.
            var restante = Math.Pow(1d - ReposicionDiaria, dias);
            var valor = objetivo + (cantidad - objetivo) * restante;
            // Rounds toward the target. From 0 toward 10, one day gives 3.5, so 4; from 20 toward
            // 10 it gives 16.5, so 16.
            var nueva = (int)(cantidad < objetivo ? Math.Ceiling(valor) : Math.Floor(valor));
            return Math.Max(0, nueva);
        }

        /// <summary>Categoría demandada el día dado; -1 si no hay posibles.</summary>
        public static int DemandaDelDia(long dia, int semilla, Categoria[] posibles)
        {
            if (posibles == null || posibles.Length == 0) return -1;
            // Multiplication binds tighter than ^, so the scaled day is xored with the scaled
            // seed.
            var mezcla = dia * 2654435761L ^ semilla * 40503L;
            // The shift folds high bits down, and the double modulo keeps the index in range when
            // mezcla is negative.
            var indice = (int)(((mezcla ^ mezcla >> 13) % posibles.Length + posibles.Length) % posibles.Length);
            return (int)posibles[indice];
        }

        /// <summary>Lee "id:cantidad:objetivo;..." sin repetir ids.</summary>
        public static List<Existencia> Leer(string datos)
        {
            var lista = new List<Existencia>();
            if (string.IsNullOrEmpty(datos)) return lista;
            var entradas = datos.Split(';');
            // Once MaxEntradas entries are kept, the remaining text is ignored.
            for (int i = 0; i < entradas.Length && lista.Count < MaxEntradas; i++)
            {
                var partes = entradas[i].Split(':');
                // Malformed pieces or pieces with an empty id are skipped instead of failing the
                // whole read.
                if (partes.Length != 3 || partes[0].Length == 0) continue;
                if (!int.TryParse(partes[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var cantidad)) continue;
                if (!int.TryParse(partes[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var objetivo)) continue;
                // The first occurrence of an id wins, and negative numbers are clamped to 0 below.
                if (Buscar(lista, partes[0]) >= 0) continue;
                lista.Add(new Existencia(partes[0], Math.Max(0, cantidad), Math.Max(0, objetivo)));
            }
            return lista;
        }

        public static string Escribir(List<Existencia> lista)
        {
            if (lista == null || lista.Count == 0) return "";
            var sb = new StringBuilder();
            foreach (var e in lista)
            {
                // Ids that are empty or contain a separator are left out, so the output always
                // parses back through Leer.
                if (string.IsNullOrEmpty(e.Id) || e.Id.IndexOf(':') >= 0 || e.Id.IndexOf(';') >= 0) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(e.Id).Append(':')
                    .Append(e.Cantidad.ToString(CultureInfo.InvariantCulture)).Append(':')
                    .Append(e.Objetivo.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public static int Buscar(List<Existencia> lista, string id)
        {
            // Linear scan with ordinal string equality; MaxEntradas keeps the lists short.
            for (int i = 0; i < lista.Count; i++)
                if (lista[i].Id == id) return i;
            return -1;
        }

        /// <summary>Repone todo; lo vendido al mercader sin objetivo se quita al agotarse.</summary>
        public static void ReponerTodo(List<Existencia> lista, float dias)
        {
            // Walks backwards so that RemoveAt does not skip the following entry.
            for (int i = lista.Count - 1; i >= 0; i--)
            {
                var e = lista[i];
                e.Cantidad = Reponer(e.Cantidad, e.Objetivo, dias);
                // Target-0 entries come from goods the merchant bought. They decay toward 0 (3
                // becomes floor(1.95) = 1 after one day) and are dropped when empty; entries with
                // a target stay even at 0.
                if (e.Objetivo == 0 && e.Cantidad == 0) lista.RemoveAt(i);
                else lista[i] = e;
            }
        }

        public static bool Sumar(List<Existencia> lista, string id, int cantidad)
        {
            var i = Buscar(lista, id);
            if (i >= 0)
            {
                var e = lista[i];
                e.Cantidad += cantidad;
                lista[i] = e;
                return true;
            }
            // Existing ids always accept the amount; only a new id can be refused, and only when
            // the list is full. New ids start with target 0.
            if (lista.Count >= MaxEntradas) return false;
            lista.Add(new Existencia(id, cantidad, 0));
            return true;
        }

        public static bool Restar(List<Existencia> lista, string id, int cantidad)
        {
            var i = Buscar(lista, id);
            // Nothing changes when the id is missing, the amount is not positive or the stock is
            // short; an entry that reaches 0 stays.
            if (i < 0 || lista[i].Cantidad < cantidad || cantidad <= 0) return false;
            var e = lista[i];
            e.Cantidad -= cantidad;
            lista[i] = e;
            return true;
        }

        public static int ContarOfertasActivas(int totalOfertas, int extra = 0)
        {
            if (totalOfertas <= 3) return totalOfertas;
            var base45 = (int)Math.Round((double)(totalOfertas * 0.45f));
            // 45% of the total, rounded and held to 3..8, plus any positive extra, never above the
            // total. 5 offers give 3; 20 give 9, cut to 8; 20 with extra 3 give 11.
            return Math.Min(totalOfertas, Math.Max(3, Math.Min(8, base45)) + Math.Max(0, extra));
        }

        /// <summary>Hash djb2 (variante xor) de una cadena; 0 si está vacía.</summary>
        public static int HashCadena(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            int hash = 5381;
            for (int i = 0; i < s.Length; i++)
                hash = ((hash << 5) + hash) ^ s[i];
            return hash;
        }

        /// <summary>Cantidad del día para una oferta, entre el 40 % y el objetivo.</summary>
        public static int VariarCantidad(int objetivo, long dia, int semilla, string prefab)
        {
            if (objetivo <= 0) return 0;
            if (objetivo == 1) return 1;
            // Depends only on prefab, day and seed, so each offer's quantity is the same
            // throughout a day.
            var mezcla = HashCadena(prefab) ^ (int)(dia * 37L) ^ semilla * 17;
            var azar = Math.Abs(mezcla ^ mezcla >> 7);
            if (objetivo == 2) return 1 + azar % 2;
            // Targets 3 to 5 draw any amount from 1 up and ignore the 40% floor.
            if (objetivo <= 5) return 1 + azar % objetivo;
            var minimo = Math.Max(1, (int)Math.Round((double)(objetivo * 0.4f)));
            var rango = objetivo - minimo + 1;
            // Target 10 gives minimum 4 and range 7, so 4..10.
            var cantidad = minimo + azar % rango;
            if (objetivo >= 20)
            {
                // Target 20 draws 8..20 and rounds down to 5, 10, 15 or 20.
                cantidad = cantidad / 5 * 5;
                if (cantidad < 5) cantidad = 5;
            }
            return Math.Min(objetivo, cantidad);
        }

        /// <summary>Ofertas del día: las fijas siempre, el resto sorteado con la semilla.</summary>
        public static List<OfertaComercio> SeleccionarOfertas(List<OfertaComercio> disponibles, long dia, int semilla, int extra = 0)
        {
            var elegidas = new List<OfertaComercio>();
            if (disponibles == null || disponibles.Count == 0) return elegidas;
            var libres = new List<OfertaComercio>(disponibles.Count);
            foreach (var o in disponibles)
            {
                if (o.Fija) elegidas.Add(o);
                else libres.Add(o);
            }
            if (elegidas.Count > 0)
            {
                // The free offers go through selection alone. They hold no fixed offers, so the
                // recursion stops after one level, and the active count depends on the free offers
                // only.
                elegidas.AddRange(SeleccionarOfertas(libres, dia, semilla, extra));
                return elegidas;
            }
            var total = disponibles.Count;
            var activas = ContarOfertasActivas(total, extra);
            if (activas >= total)
            {
                elegidas.AddRange(disponibles);
                return elegidas;
            }
            var indices = new List<int>(total);
            for (int i = 0; i < total; i++) indices.Add(i);
            // The cast keeps the low 32 bits of the mixed day and seed as the generator state.
            var estado = (uint)(dia * 2654435761L ^ semilla * 40503L ^ 2654435769L);
            // Fisher–Yates shuffle driven by a linear congruential step.
            for (int i = total - 1; i > 0; i--)
            {
                estado = estado * 1664525u + 1013904223u;
                var j = (int)(estado % (uint)(i + 1));
                var tmp = indices[i];
                indices[i] = indices[j];
                indices[j] = tmp;
            }
            // Keeps the first activas shuffled indices, and sorting restores the input order.
            indices.RemoveRange(activas, total - activas);
            indices.Sort();
            foreach (var indice in indices) elegidas.Add(disponibles[indice]);
            return elegidas;
        }

        /// <summary>Cambia el surtido al del día: quita lo que sale, ajusta lo que sigue y añade lo nuevo.</summary>
        public static void RotarStock(List<Existencia> stock, List<OfertaComercio> ofertasDesbloqueadas, long dia, int semilla, bool primeraVez, int extra = 0)
        {
            if (stock == null) return;
            var hoy = SeleccionarOfertas(ofertasDesbloqueadas, dia, semilla, extra);
            for (int i = stock.Count - 1; i >= 0; i--)
            {
                var e = stock[i];
                // Target-0 entries, the goods the merchant bought, stay out of rotation.
                if (e.Objetivo == 0) continue;
                var sigue = false;
                foreach (var o in hoy)
                    if (o.Prefab == e.Id) { sigue = true; break; }
                if (!sigue)
                {
                    stock.RemoveAt(i);
                    continue;
                }
                foreach (var o in hoy)
                {
                    if (o.Prefab != e.Id) continue;
                    e.Objetivo = o.Objetivo;
                    var cantidad = VariarCantidad(o.Objetivo, dia, semilla, o.Prefab);
                    // The first rotation sets the day's quantity. Later rotations only raise stock
                    // that is below it and never lower it.
                    if (primeraVez || e.Cantidad < cantidad) e.Cantidad = cantidad;
                    stock[i] = e;
                    break;
                }
            }
            foreach (var o in hoy)
            {
                // New offers are added with the day's quantity until the list holds MaxEntradas;
                // any further offers are skipped.
                if (Buscar(stock, o.Prefab) >= 0 || stock.Count >= MaxEntradas) continue;
                var cantidad = VariarCantidad(o.Objetivo, dia, semilla, o.Prefab);
                stock.Add(new Existencia(o.Prefab, cantidad, o.Objetivo));
            }
        }
    }
}
