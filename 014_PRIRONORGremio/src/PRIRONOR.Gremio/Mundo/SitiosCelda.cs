/*
 * Finds and caches site positions on valid terrain for a cell. The delegate picks the cell's own
 * zone, which is tested with step 2. If it yields nothing, the inner zones (one zone margin) are
 * walked with step 1 from a start derived from the world and cell key, stopping at the first zone
 * with sites. Results are cached per packed cell key.
 */
using System.Collections.Generic;
using PRIRONOR.Core.Planos;
using UnityEngine;

namespace PRIRONOR.Gremio.Mundo
{
    /// <summary>
    /// Sitios sobre terreno válido dentro de una celda de 512 m: primero la zona propia de
    /// la celda y, si no sale ninguno, las demás zonas interiores en un orden determinista.
    /// Caché por celda: el terreno no cambia.
    /// </summary>
    internal sealed class SitiosCelda
    {
        internal delegate void ZonaDeCelda(long mundo, int cx, int cy, out int zx, out int zy);

        private readonly ZonaDeCelda _zona;
        private readonly RequisitosSitio _requisitos;
        private readonly int _zonasPorCelda;
        private readonly Dictionary<long, Vector3[]> _cache = new Dictionary<long, Vector3[]>();

        internal SitiosCelda(ZonaDeCelda zona, RequisitosSitio requisitos, int zonasPorCelda)
        {
            _zona = zona;
            _requisitos = requisitos;
            _zonasPorCelda = zonasPorCelda;
        }

        /// <summary>
        /// cx fills the high 32 bits and cy, as unsigned, the low 32, so (1, -1) packs to
        /// 0x1_FFFFFFFF.
        /// </summary>
        internal static long Celda(int cx, int cy) { return ((long)cx << 32) ^ (uint)cy; }

        internal Vector3[] Validos(long mundo, int cx, int cy)
        {
            long clave = Celda(cx, cy);
            Vector3[] cache;
            if (_cache.TryGetValue(clave, out cache)) return cache;

            List<Vector3> lista = new List<Vector3>();
            if (WorldGenerator.instance != null && ZoneSystem.instance != null)
            {
                int propiaX, propiaY;
                _zona(mundo, cx, cy, out propiaX, out propiaY);
                // The own zone is tried first, with step 2.
                Probar(propiaX, propiaY, 2, lista);

                if (lista.Count == 0)
                {
                    int margen = 1;
                    // With 8 zones per cell, lado is 6 and total is 36 inner zones.
                    int lado = _zonasPorCelda - 2 * margen;
                    int total = lado * lado;
                    // The start index depends only on world and cell, so the same world always
                    // walks a cell's zones in the same order.
                    int arranque = (int)((ulong)(mundo ^ clave) % (ulong)total);
                    for (int i = 0; i < total && lista.Count == 0; i++)
                    {
                        int idx = (arranque + i) % total;
                        // idx walks row-major: idx 7 with lado 6 gives offsets 1 + 1 in x and 1 +
                        // 1 in y from the cell's first zone.
                        int zx = cx * _zonasPorCelda + margen + (idx % lado);
                        int zy = cy * _zonasPorCelda + margen + (idx / lado);
                        // The own zone was already tried above.
                        if (zx == propiaX && zy == propiaY) continue;
                        Probar(zx, zy, 1, lista);
                    }
                }
            }

            Vector3[] res = lista.ToArray();
            _cache[clave] = res;
            return res;
        }

        private void Probar(int zx, int zy, int paso, List<Vector3> lista)
        {
            // Step 2 is paired with 10 and step 1 with 20.
            SitiosTerreno.Probar(zx, zy, paso, paso == 2 ? 10f : 20f, _requisitos, lista);
        }
    }
}
