/*
 * Server-side placement of the ancient teleport circles. Update runs once every ten seconds and
 * gathers the host player's position and each peer's reference position. Revisar checks each
 * position's cell and, near the origin, the start cell as well. ReviewCell skips cells already
 * marked by their global key or remembered as empty. Otherwise it places the circle, bare or
 * inside a ruin template, at the first eligible site within 120 m of that player. The static
 * Sitios is shared with the console command, so both see the same sites in the same order.
 */
using System.Collections.Generic;
using PRIRONOR.Core.Planos;
using UnityEngine;

namespace PRIRONOR.Teletransporte
{
    /// <summary>
    /// The server side of the ancient circles: every 10 s it checks the cell of the
    /// host and of each peer and places that cell's circle once a player is near its
    /// site. A global key per cell marks it as placed.
    /// </summary>
    public class ColocadorCirculos : MonoBehaviour
    {
        const float Cada = 10.0f;
        const float DistanciaSitio = 120f, RadioBase = 30f;

        float _siguiente;
        long? _cachedWorld;
        /// <summary>
        /// Cells known to have no circle or no usable site, keyed as in ReviewCell. It is cleared
        /// when the world UID changes, so verdicts from another world don't carry over.
        /// </summary>
        readonly HashSet<long> _vacias = new HashSet<long>();
        readonly List<Vector3> _posiciones = new List<Vector3>(16);

        /// <summary>
        /// The biome predicate accepts only these six biomes and returns false for any other. The
        /// numbers are handed to SitiosTerreno, which applies them.
        /// </summary>
        public static readonly RequisitosSitio Requisitos = new RequisitosSitio
        {
            Bioma = b => b == Heightmap.Biome.Meadows || b == Heightmap.Biome.BlackForest
                || b == Heightmap.Biome.Swamp || b == Heightmap.Biome.Mountain
                || b == Heightmap.Biome.Plains || b == Heightmap.Biome.Mistlands,
            Huella = 7f,
            SobreAguaCentro = 3f,
            SobreAguaBorde = 2f,
            Desnivel = 1.5f
        };

        void Update()
        {
            if (Time.time < _siguiente) return;
            _siguiente = Time.time + Cada;
            // A missing config entry counts as enabled.
            if (!(MTTeletransportePlugin.CirculosEnElMundo?.Value ?? true)) return;
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || ZoneSystem.instance == null || ZNetScene.instance == null
                || WorldGenerator.instance == null) return;
            _posiciones.Clear();
            if (Player.m_localPlayer != null) _posiciones.Add(Player.m_localPlayer.transform.position);
            List<ZNetPeer> peers = net.GetPeers();
            for (int k = 0; k < peers.Count; k++) if (peers[k] != null) _posiciones.Add(peers[k].m_refPos);
            long mundo = net.GetWorldUID();
            // Cell verdicts depend on the world UID, so a different UID invalidates the empty-cell
            // cache.
            if (_cachedWorld != mundo) { _vacias.Clear(); _cachedWorld = mundo; }
            for (int k = 0; k < _posiciones.Count; k++) Revisar(mundo, _posiciones[k]);
        }

        void Revisar(long mundo, Vector3 jugador)
        {
            int cx = RedCirculosRules.Celda(CeldasRules.Zona(jugador.x));
            int cy = RedCirculosRules.Celda(CeldasRules.Zona(jugador.z));
            ReviewCell(mundo, jugador, cx, cy);
            // Near the start, the start cell is checked as well.
            if (!RedCirculosRules.EsInicio(cx, cy) && cx >= -1 && cx <= 1 && cy >= -1 && cy <= 1)
                ReviewCell(mundo, jugador, 0, 0);
        }

        readonly List<UnityEngine.Vector3> _sitios = new List<UnityEngine.Vector3>(32);

        void ReviewCell(long mundo, Vector3 jugador, int cx, int cy)
        {
            // Packs the pair into one key: cx in the high 32 bits and cy, as unsigned, in the low
            // 32. For example, cx 1, cy 2 gives 0x100000002, and cx 0, cy -1 gives 0xFFFFFFFF, so
            // every pair is distinct.
            long no = ((long)cx << 32) ^ (uint)cy;
            if (_vacias.Contains(no)) return;
            string clave = RedCirculosRules.ClaveCelda(cx, cy);
            if (ZoneSystem.instance.GetGlobalKey(clave)) return;
            if (!RedCirculosRules.TieneCirculo(mundo, cx, cy)) { _vacias.Add(no); return; }
            Sitios(mundo, cx, cy, _sitios);
            if (_sitios.Count == 0) { _vacias.Add(no); return; }

            for (int k = 0; k < _sitios.Count; k++)
            {
                Vector3 sitio = _sitios[k];
                // Distance is measured on the horizontal plane only; height is ignored.
                if (new Vector2(jugador.x - sitio.x, jugador.z - sitio.z).sqrMagnitude > DistanciaSitio * DistanciaSitio) continue;
                if (SitiosTerreno.HayBase(sitio, RadioBase) || Location.IsInsideNoBuildLocation(sitio) || EscudoGremio.Protege(sitio)) continue;
                // Only the first near, unblocked site is tried, and the key is set only on
                // success, so a failed attempt is retried on the next ten-second pass.
                if (Poner(sitio, mundo, cx, cy, no)) ZoneSystem.instance.SetGlobalKey(clave);
                return;
            }
        }

        /// <summary>
        /// The sites of one cell, in the order the placer and the console command
        /// consult them: the chosen zone, and when it has none, the eight zones around it.
        /// </summary>
        public static void Sitios(long mundo, int cx, int cy, List<Vector3> lista)
        {
            lista.Clear();
            int zx, zy;
            RedCirculosRules.ZonaElegida(mundo, cx, cy, out zx, out zy);
            SitiosTerreno.Probar(zx, zy, 2, 10f, Requisitos, lista);
            for (int dx = -1; dx <= 1 && lista.Count == 0; dx++)
                for (int dy = -1; dy <= 1 && lista.Count == 0; dy++)
                    if (dx != 0 || dy != 0)
                        SitiosTerreno.Probar(zx + dx, zy + dy, 1, 20f, Requisitos, lista);
        }

        static bool Poner(Vector3 sitio, long mundo, int cx, int cy, long celda)
        {
            // The angle is the low 16 bits of world UID xor cell key, taken mod 360. A value of
            // 1000 gives 280 degrees, and the result is the same every time for a given world and
            // cell.
            float giro = ((mundo ^ celda) & 0xFFFF) % 360f;
            List<PiezaPlano> baul = RuinasCirculo.Preparar(mundo, cx, cy, RedCirculosRules.EsDelGremio(mundo, cx, cy));
            if (baul != null)
            {
                for (int k = 0; k < baul.Count; k++)
                {
                    GameObject peana0 = ZNetScene.instance.GetPrefab(baul[k].Nombre);
                    if (peana0 == null || peana0.GetComponent<ZNetView>() == null) return false;
                }
                float r = PlanoRules.Radio(baul);
                SitiosTerreno.Alisar(sitio, r + 0.5f, r + 6.0f, 0f);
                int sobrantes;
                int liguero = Planos.Colocar(baul, sitio, giro, 0L, false, true, out sobrantes);
                if (sobrantes != 0 || liguero < baul.Count) return false;
                UnityEngine.Debug.Log($"[PRIRONOR.Teletransporte] Círculo antiguo con ruina en {sitio.ToString("0")} ({liguero} piezas).");
                return true;
            }

            GameObject peana = ZNetScene.instance.GetPrefab("MT_CirculoAntiguo");
            if (peana == null || peana.GetComponent<ZNetView>() == null) return false;
            SitiosTerreno.Alisar(sitio, 3.2f, 9f, 2.6f);

            GameObject pieza = Object.Instantiate(peana, sitio + Vector3.up * 0.05f, Quaternion.Euler(0f, giro, 0f));
            ZNetView zv = pieza != null ? pieza.GetComponent<ZNetView>() : null;
            if (zv == null || !zv.IsValid()) return false;
            UnityEngine.Debug.Log($"[PRIRONOR.Teletransporte] Círculo antiguo en {sitio.ToString("0")}.");
            return true;
        }
    }
}
