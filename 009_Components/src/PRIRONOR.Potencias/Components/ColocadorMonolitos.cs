/*
 * Runs only on the server, every 10 s, and places world monoliths. It collects the local player's
 * position and each peer's reference position. For each one, it takes the 1200 m grid cell the
 * position is in and acts only if MonolitosRules says that cell has a monolith, no world key marks
 * the cell as placed, and the position is within 180 m of the cell's point. It then searches for a
 * flat spot, spawns the world prefab there and sets the cell's world key, so later scans skip that
 * cell.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using PRIRONOR.Core;
using PRIRONOR.Core.Registro;
using UnityEngine;

namespace PRIRONOR.Potencias.Components
{
    /// <summary>
    /// Monolitos del mundo: la geometría (celdas de 1200 m, 55 %, por rejilla) vive en
    /// <see cref="MonolitosRules"/>. ESTO los coloca desde el servidor cuando un jugador se acerca,
    /// una sola vez por celda (clave de mundo).
    /// </summary>
    public class ColocadorMonolitos : MonoBehaviour
    {
        private const float Cada = 10f;
        private const float Cerca = 180f;

        /// <summary>
        /// Cells where the search found no usable spot, so the 49-point search is not repeated
        /// every scan; held only in this component's memory.
        /// </summary>
        private readonly HashSet<long> _sinSitio = new HashSet<long>();
        private readonly List<Vector3> _jugadores = new List<Vector3>(16);
        private readonly List<Piece> _piezas = new List<Piece>(64);
        private float _siguiente;

        private void Update()
        {
            // _siguiente starts at 0, so the first Update runs the scan at once.
            if (Time.time < _siguiente) return;
            _siguiente = Time.time + Cada;
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || ZoneSystem.instance == null || ZNetScene.instance == null
                || WorldGenerator.instance == null) return;

            _jugadores.Clear();
            // Covers a player on this machine, whose position comes from the local Player rather
            // than from a peer entry.
            if (Player.m_localPlayer != null) _jugadores.Add(Player.m_localPlayer.transform.position);
            foreach (ZNetPeer peer in net.GetPeers())
                if (peer != null) _jugadores.Add(peer.m_refPos);
            long mundo = net.GetWorldUID();
            foreach (Vector3 j in _jugadores) Revisar(mundo, j);
        }

        private void Revisar(long mundo, Vector3 jugador)
        {
            int cx = MonolitosRules.CeldaDe(jugador.x), cy = MonolitosRules.CeldaDe(jugador.z);
            // Puts cx in the high 32 bits and cy in the low 32 bits. The uint cast stops a
            // negative cy from sign-extending over cx: cx=1, cy=-1 gives 0x1FFFFFFFF.
            long clave = ((long)cx << 32) ^ (uint)cy;
            if (_sinSitio.Contains(clave) || !MonolitosRules.Tiene(mundo, cx, cy)) return;
            string sitioClave = MonolitosRules.Clave(cx, cy);
            // The world key persists with the world, so a placed cell stays skipped after
            // restarts.
            if (ZoneSystem.instance.GetGlobalKey(sitioClave)) return;
            Vector3 centro = MonolitosRules.Punto(mundo, cx, cy);
            // Only x and z are compared, because Punto returns y = 0.
            if (new Vector2(jugador.x - centro.x, jugador.z - centro.z).magnitude > Cerca) return;

            if (!BuscarSitio(centro, out Vector3 sitio)) { _sinSitio.Add(clave); return; }

            GameObject prefab = ZNetScene.instance.GetPrefab("MT_MonumentoPotencias_Mundo");
            // Neither the key nor _sinSitio is set, so the next scan tries this cell again.
            if (prefab == null) return; // se reintentará a los 10 s
            UnityEngine.Object.Instantiate(prefab, sitio, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            ZoneSystem.instance.SetGlobalKey(sitioClave);
            Debug.Log("[PRIRONOR.Potencias] Monumento de las Potencias en " + sitio.ToString("0") + " (celda " + cx + "," + cy + ").");
        }

        /// <summary>Sitio llano, en bioma válido, sobre el agua y sin base cerca.</summary>
        private bool BuscarSitio(Vector3 centro, out Vector3 sitio)
        {
            WorldGenerator wg = WorldGenerator.instance;
            float agua = ZoneSystem.instance.m_waterLevel;
            // Checks a 7x7 grid spaced 8 m apart, from -24 to +24 m around the centre; the first
            // point that passes every test wins.
            for (int i = -3; i <= 3; i++)
                for (int j = -3; j <= 3; j++)
                {
                    float x = centro.x + i * 8f, z = centro.z + j * 8f;
                    if ((wg.GetBiome(x, z) & MonolitosRules.Biomas) == 0) continue;
                    float h = wg.GetHeight(x, z);
                    // Requires ground at least 1.5 m above the water level.
                    if (h < agua + 1.5f) continue;
                    bool parado = true;
                    // Samples eight points at 45° steps on a 3 m circle. Each must be within 1.2 m
                    // of the centre height, and the loop stops at the first one that fails.
                    for (int k = 0; k < 8 && parado; k++)
                    {
                        float a = k * Mathf.PI / 4f;
                        parado = Mathf.Abs(wg.GetHeight(x + Mathf.Sin(a) * 3f, z + Mathf.Cos(a) * 3f) - h) < 1.2f;
                    }
                    if (!parado) continue;
                    // Assigned before the base check because HayBase needs it; a later candidate
                    // overwrites it.
                    sitio = new Vector3(x, h, z);
                    if (HayBase(sitio) || Location.IsInsideNoBuildLocation(sitio)) continue;
                    return true;
                }
            sitio = Vector3.zero;
            return false;
        }

        private bool HayBase(Vector3 p)
        {
            _piezas.Clear();
            // Any piece within 30 m with a non-zero creator ID counts as a player base.
            Piece.GetAllPiecesInRadius(p, 30f, _piezas);
            foreach (Piece pieza in _piezas)
                if (pieza != null && pieza.GetCreator() != 0L) return true;
            return false;
        }
    }
}
