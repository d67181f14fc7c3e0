using System.Collections.Generic;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Planos;
using UnityEngine;

namespace PRIRONOR.Gremio.Mundo
{
    /// <summary>
    /// Coloca un sitio por celda de 512 m cuando un jugador se acerca. Las subclases dicen
    /// qué celdas tienen sitio, dónde y qué se construye; una sola Update en el servidor
    /// mira cada pocos segundos la posición de los jugadores. Las celdas sin sitio se
    /// recuerdan solo durante la sesión; una clave global marca las ya construidas.
    /// </summary>
    public abstract class ColocadorPorCeldas : MonoBehaviour
    {
        private const float Cada = 10f;
        private const float Cerca = 160f;
        private float _siguiente;
        private readonly HashSet<long> _vacias = new HashSet<long>();
        private readonly List<Vector3> _posiciones = new List<Vector3>(16);
        /// <summary>
        /// Esperar means no site qualified but at least one Ashlands site had no heightmap loaded.
        /// The cell is not added to _vacias, so it is checked again on a later pass.
        /// </summary>
        private enum Busqueda { Hay, NoHay, Esperar }

        protected abstract int Celda(int zona);
        protected abstract string Clave(int cx, int cy);
        protected abstract bool Tiene(long mundo, int cx, int cy);
        protected abstract Vector3[] Sitios(long mundo, int cx, int cy);
        protected abstract void Construir(long mundo, int cx, int cy, Vector3 sitio);
        protected virtual bool Activo { get { return true; } }
        protected virtual float RadioSinBases { get { return 35f; } }

        private void Update()
        {
            // Runs at most once every Cada (10 s) of game time.
            if (Time.time < _siguiente) return;
            _siguiente = Time.time + Cada;
            ZNet zn = ZNet.instance;
            // Only the server places sites. If any world system is missing, the pass is skipped
            // without moving _siguiente back, so the next try is 10 s later.
            if (!Activo || zn == null || !zn.IsServer() || ZoneSystem.instance == null ||
                ZNetScene.instance == null || WorldGenerator.instance == null) return;

            _posiciones.Clear();
            // The local player, if any, is added alongside the peers' reference positions. Each
            // position is checked on its own.
            if (Player.m_localPlayer != null) _posiciones.Add(Player.m_localPlayer.transform.position);
            List<ZNetPeer> peers = zn.GetPeers();
            for (int i = 0; i < peers.Count; i++)
                if (peers[i] != null) _posiciones.Add(peers[i].m_refPos);

            long mundo = zn.GetWorldUID();
            for (int i = 0; i < _posiciones.Count; i++) Revisar(mundo, _posiciones[i]);
        }

        /// <summary>Zona de ZoneSystem de un metro: zona 0 centrada en el origen,
        /// zona 'entero' = [entero*64-32, entero*64+32).</summary>
        private static int Zona(float v) { return Mathf.FloorToInt((v + 32f) / 64f); }

        private void Revisar(long mundo, Vector3 jugador)
        {
            int cx = Celda(Zona(jugador.x));
            int cy = Celda(Zona(jugador.z));
            // _vacias lives only for this session, so after a restart the empty cells are worked
            // out again. Built cells are remembered through the global key instead.
            if (_vacias.Contains(SitiosCelda.Celda(cx, cy))) return;
            string clave = Clave(cx, cy);
            if (ZoneSystem.instance.GetGlobalKey(clave)) return;
            if (!Tiene(mundo, cx, cy)) { _vacias.Add(SitiosCelda.Celda(cx, cy)); return; }

            Vector3[] sitios = Sitios(mundo, cx, cy);
            if (sitios.Length == 0) { _vacias.Add(SitiosCelda.Celda(cx, cy)); return; }

            Vector3 desde = sitios[0];
            // Distance is measured in the XZ plane to the first site, even when a later one gets
            // built. Players more than Cerca (160 m) away do nothing yet.
            if (new Vector2(jugador.x - desde.x, jugador.z - desde.z).magnitude > Cerca) return;

            Vector3 sitio;
            Busqueda busqueda = BuscarSitio(sitios, out sitio);
            if (busqueda == Busqueda.Esperar) return;      // sin cargar: ya volverá a mirar
            if (busqueda == Busqueda.NoHay) { _vacias.Add(SitiosCelda.Celda(cx, cy)); return; }
            // The key is set only after Construir returns, so a Construir that throws leaves the
            // cell to be tried again.
            Construir(mundo, cx, cy, sitio);
            ZoneSystem.instance.SetGlobalKey(clave);
        }

        private const float RadioLava = 14f;

        /// <summary>
        /// Sites are tried in order. A site is skipped if it has bases within RadioSinBases, lies
        /// in a no-build location, or is under a guild shield. In Ashlands it is also skipped if it
        /// is within RadioLava of lava.
        /// </summary>
        private Busqueda BuscarSitio(Vector3[] sitios, out Vector3 sitio)
        {
            bool esperar = false;
            for (int i = 0; i < sitios.Length; i++)
            {
                Vector3 c = sitios[i];
                if (SitiosTerreno.HayBase(c, RadioSinBases) || Location.IsInsideNoBuildLocation(c) ||
                    EscudoGremio.Protege(c)) continue;
                if (WorldGenerator.instance.GetBiome(c) == Heightmap.Biome.AshLands)
                {
                    // Sin heightmap cargado no se puede mirar la lava: se espera.
                    if (Heightmap.FindHeightmap(c) == null) { esperar = true; continue; }
                    if (CompaneroNpc.CercaDeLava(c, RadioLava)) continue;
                }
                sitio = c;
                return Busqueda.Hay;
            }
            sitio = Vector3.zero;
            return esperar ? Busqueda.Esperar : Busqueda.NoHay;
        }
    }
}
