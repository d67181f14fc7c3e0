using UnityEngine;

namespace PRIRONOR.Potencias.Components
{
    /// <summary>
    /// Geometría de los monolitos del mundo: una rejilla de celdas de <see cref="Celda"/> m; cada
    /// celda tiene monolito con probabilidad <see cref="Probabilidad"/>, en un punto fijo por mundo.
    /// </summary>
    public static class MonolitosRules
    {
        public const float Celda = 1200f;
        public const float Probabilidad = 0.55f;
        public const Heightmap.Biome Biomas = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain
            | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands | Heightmap.Biome.Mistlands;

        /// <summary>
        /// Floors so negative coordinates fall in negative cells: x = -1 gives cell -1, x = 1199
        /// gives 0.
        /// </summary>
        public static int CeldaDe(float v) => Mathf.FloorToInt(v / Celda);

        /// <summary>Clave de mundo que marca la celda como ya sembrada.</summary>
        public static string Clave(int cx, int cy) => "mt_monolito_" + cx + "_" + cy;

        private static uint Hash(long mundo, int cx, int cy, uint sal)
        {
            // Both halves of the world UID enter; each salt gives an independent value for the
            // same cell.
            uint h = (uint)mundo * 2654435761u ^ (uint)(mundo >> 32) ^ (uint)cx * 374761393u ^ (uint)cy * 668265263u ^ sal;
            h = (h ^ (h >> 13)) * 1274126177u;
            return h ^ (h >> 16);
        }

        public static bool Tiene(long mundo, int cx, int cy)
            => Hash(mundo, cx, cy, 1u) % 1000u < Probabilidad * 1000f;

        /// <summary>Punto del monolito de la celda, lejos de sus bordes.</summary>
        public static Vector3 Punto(long mundo, int cx, int cy)
        {
            // Fraction in [0.2, 0.8), so the point stays at least 240 m inside the cell; y is left
            // at 0.
            float fx = 0.2f + Hash(mundo, cx, cy, 2u) % 1000u / 1000f * 0.6f;
            float fz = 0.2f + Hash(mundo, cx, cy, 3u) % 1000u / 1000f * 0.6f;
            return new Vector3((cx + fx) * Celda, 0f, (cy + fz) * Celda);
        }
    }
}
