using HarmonyLib;
using PRIRONOR.Core.Planos;
using ZoneSystem = global::ZoneSystem;
using UnityEngine;

namespace PRIRONOR.Teletransporte
{
    /// <summary>
    /// Deterministic ancient circles, one cell of sixteen zones a side at a time.
    /// The same input returns the same answer on the host and on every client; the
    /// start cell always has one.
    /// </summary>
    public static class RedCirculosRules
    {
        /// <summary>
        /// Cells are squares of 16 zones a side; the conversion from zone to cell is done by
        /// CeldasRules.Celda with this size.
        /// </summary>
        public const int ZonasPorCelda = 16;
        public const int UnaDeCada = 5;           // 1 de 5
        public const int GremioDeCadaDiez = 4;    // 4 de 10
        private const int SalCelda = 11;
        private const int SalZona = 12;
        private const int SalDueno = 13;
        private const int SalNombre = 14;
        private const int SalRuina = 15;
        private const int Margen = 2;
        public const int PiedrasQuitadasDeCada100 = 15;
        public const float AlturaPiedraSuelta = 0.5f;

        // ---------- PURE (unit-testable) ----------
        public static int Celda(int zona) { return CeldasRules.Celda(zona, ZonasPorCelda); }
        public static bool EsInicio(int cx, int cy) { return cx == 0 && cy == 0; }

        public static bool TieneCirculo(long mundo, int cx, int cy)
        {
            // The start cell skips the 1-in-5 roll, so (0, 0) always has a circle.
            if (EsInicio(cx, cy)) return true;
            return CeldasRules.Toca(mundo, cx, cy, SalCelda, UnaDeCada);
        }

        /// <summary>
        /// The start cell's zone is always overwritten below, so the general choice only holds for
        /// the other cells.
        /// </summary>
        public static void ZonaElegida(long mundo, int cx, int cy, out int zx, out int zy)
        {
            CeldasRules.Zona(mundo, cx, cy, SalZona, ZonasPorCelda, Margen, out zx, out zy);
            if (EsInicio(cx, cy))
            {
                // Three to five zones off the start, never on top of it.
                ulong h = CeldasRules.Mezcla(mundo, cx, cy, SalZona);
                // The distance is 3, 4 or 5 zones (h % 3 is 0..2). The side and the sideways
                // offset (-1, 0 or +1) come from other bits of the same hash. For example, h % 3 =
                // 1 with side 0 gives zx = 4.
                int cerca = 3 + (int)(h % 3UL);
                switch ((int)((h >> 8) % 4UL))
                {
                    case 0: zx = cerca; zy = (int)((h >> 24) % 3UL) - 1; break;
                    case 1: zx = -cerca; zy = (int)((h >> 24) % 3UL) - 1; break;
                    case 2: zy = cerca; zx = (int)((h >> 16) % 3UL) - 1; break;
                    default: zy = -cerca; zx = (int)((h >> 16) % 3UL) - 1; break;
                }
            }
        }

        /// <summary>The cell whose circle stands in zone (zx, zy): the start cell's may stand in a neighbouring cell,
        /// within a zone of its chosen one, and keeps the start cell's rules there.</summary>
        public static void CeldaDelCirculo(long mundo, int zx, int zy, out int cx, out int cy)
        {
            ZonaElegida(mundo, 0, 0, out int ix, out int iy);
            // Any zone within one zone of the start circle's zone, the 3x3 block around it, counts
            // as the start cell's, even across a cell border. For example, a chosen (4, -1) claims
            // x 3..5 and y -2..0.
            bool inicio = System.Math.Abs(zx - ix) <= 1 && System.Math.Abs(zy - iy) <= 1;
            cx = inicio ? 0 : Celda(zx);
            cy = inicio ? 0 : Celda(zy);
        }

        public static bool EsDelGremio(long mundo, int cx, int cy)
        {
            // The start cell never belongs to the guild. Otherwise a roll of 0..9 below 4 gives 4
            // cells in 10.
            return !EsInicio(cx, cy) && CeldasRules.Mezcla(mundo, cx, cy, SalDueno) % 10UL < GremioDeCadaDiez;
        }

        public static string Runa(long mundo, int cx, int cy)
        {
            return Runas[(int)(CeldasRules.Mezcla(mundo, cx, cy, SalNombre) % (ulong)Runas.Length)];
        }

        public static int Ruina(long mundo, int cx, int cy, int cuantas)
        {
            // Returns an index in 0..cuantas-1, or -1 when there is nothing to pick from.
            return cuantas > 0 ? (int)(CeldasRules.Mezcla(mundo, cx, cy, SalRuina) % (ulong)cuantas) : -1;
        }

        public static bool QuitarPiedra(long mundo, int cx, int cy, int indice, float alturaPieza)
        {
            // Only pieces taller than 0.5 can be removed. Each stone index gets its own salt, so
            // every stone rolls independently with a 15 in 100 chance.
            return alturaPieza > AlturaPiedraSuelta
                && CeldasRules.Mezcla(mundo, cx, cy, 1000 + indice) % 100UL < PiedrasQuitadasDeCada100;
        }

        public static string ClaveCelda(int cx, int cy) { return "mt_circulo_c_" + cx + "_" + cy; }

        /// <summary>
        /// Runa picks by hash modulo the length, so reordering or resizing this table changes every
        /// cell's rune.
        /// </summary>
        public static readonly string[] Runas =
        {
            "Fehu", "Uruz", "Thurisaz", "Ansuz", "Raidho", "Kenaz", "Gebo", "Wunjo",
            "Hagalaz", "Naudiz", "Isa", "Jera", "Eihwaz", "Perthro", "Algiz", "Sowilo",
            "Tiwaz", "Berkano", "Ehwaz", "Mannaz", "Laguz", "Ingwaz", "Dagaz", "Othala"
        };
    }
}
