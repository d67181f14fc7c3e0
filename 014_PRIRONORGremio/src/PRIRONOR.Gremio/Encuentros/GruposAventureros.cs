/*
 * On the server, decides every 20 seconds whether to send a group of adventurers at each matching
 * placed location, then spawns and sets up that group. Update gathers player positions once per
 * pass and reuses them for every location. Each location keeps its own cooldown, keyed by its
 * rounded x,z position. Group members carry a shared nonzero id in their ZDO, which HayGrupoCerca
 * reads to avoid stacking a second group near the same place.
 */
using System.Collections.Generic;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Planos;
using UnityEngine;

namespace PRIRONOR.Gremio.Encuentros
{
    /// <summary>
    /// Cada 20 s, solo en el servidor, recorre las ubicaciones colocadas que coinciden con la configuración.
    /// Si algún jugador está dentro de la banda de distancia y ninguno más cerca, se aplica la espera entre
    /// intentos y la probabilidad. Si pasan ambas, aparece un grupo de aventureros junto a la aldea, del lado
    /// de ese jugador, y la ataca.
    /// </summary>
    public class GruposAventureros : MonoBehaviour
    {
        private const float Cada = 20f;
        private const float RadioGrupoExistente = 120f;
        private const float MargenBorde = 10f;

        /// <summary>
        /// Time of the last attempt per location. The key is x,z rounded to whole units.
        /// </summary>
        private readonly Dictionary<Vector2i, float> _intentado =
            new Dictionary<Vector2i, float>();
        /// <summary>
        /// Reused buffer of player positions, cleared on each pass.
        /// </summary>
        private readonly List<Vector3> _jugadores = new List<Vector3>(16);

        private float _siguiente;

        private void Update()
        {
            // The timer advances before the other checks, so the checks also run at most once
            // every 20 seconds.
            if (Time.time < _siguiente) return;
            _siguiente = Time.time + Cada;
            if (!ConfigEncuentros.Activos.Value) return;
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || ZoneSystem.instance == null ||
                ZNetScene.instance == null) return;

            _jugadores.Clear();
            // On a host with a local player that player counts too; peers are counted by their
            // reference position.
            if (Player.m_localPlayer != null) _jugadores.Add(Player.m_localPlayer.transform.position);
            foreach (ZNetPeer peer in net.GetPeers()) if (peer != null) _jugadores.Add(peer.m_refPos);
            if (_jugadores.Count == 0) return;

            string[] lugares = ConfigEncuentros.Lugares.Value.Split(',');
            float min = ConfigEncuentros.DistanciaMin.Value;
            float max = ConfigEncuentros.DistanciaMax.Value;
            foreach (var loc in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (!loc.m_placed || loc.m_location == null) continue;
                if (!EncuentrosRules.Coincide(loc.m_location.m_prefabName, lugares)) continue;
                Vector3? testigo = JugadorEntre(loc.m_position, min, max);
                if (testigo == null) continue;
                var clave = new Vector2i(
                    Mathf.RoundToInt(loc.m_position.x), Mathf.RoundToInt(loc.m_position.z));
                // Locations still within their cooldown are skipped.
                if (_intentado.TryGetValue(clave, out float at)
                    && Time.time - at < ConfigEncuentros.MinutosEntreIntentos.Value * 60f) continue;
                // The attempt time is recorded before the random roll, so a failed roll also
                // starts the cooldown.
                _intentado[clave] = Time.time;
                if (Random.value > ConfigEncuentros.Probabilidad.Value) continue;
                if (HayGrupoCerca(loc.m_position)) continue;
                // The radius is at least 12, even for locations with a smaller exterior radius.
                Crear(loc.m_position, Mathf.Max(loc.m_location.m_exteriorRadius, 12f), testigo.Value);
            }
        }

        /// <summary>
        /// Uses horizontal distance only. Any player closer than min cancels the attempt. Otherwise
        /// the last player in range is returned. Example with min 50 and max 150: players at 80 and
        /// 40 give null.
        /// </summary>
        private Vector3? JugadorEntre(Vector3 p, float min, float max)
        {
            Vector3? cerca = null;
            for (int i = 0; i < _jugadores.Count; i++)
            {
                float d = new Vector2(_jugadores[i].x - p.x, _jugadores[i].z - p.z).magnitude;
                if (d < min) return null;
                if (d <= max) cerca = _jugadores[i];
            }
            return cerca;
        }

        /// <summary>
        /// ZDO key holding the group id; 0 means the character is not in a group.
        /// </summary>
        private static readonly int ZdoGrupo = "mt_grupo_mision".GetStableHashCode();

        private static bool HayGrupoCerca(Vector3 p)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                // Compares squared distances in 3D against 120 metres.
                if ((c.transform.position - p).sqrMagnitude > RadioGrupoExistente
                    * RadioGrupoExistente) continue;
                ZNetView view = c.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && view.GetZDO().GetInt(ZdoGrupo, 0) != 0) return true;
            }
            return false;
        }

        /// <summary>Spawnea el grupo. desde: jugador por el que estalla el ataque (el grupo se coloca en su lado de
        /// la aldea). Devuelve el tamaño del grupo, o 0 si no aparece.</summary>
        public static int Crear(Vector3 aldea, float radio, Vector3 desde)
        {
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("MT_Aventurero") : null;
            WorldGenerator gen = WorldGenerator.instance;
            // -1 means the biome has no rank, and no group is spawned.
            int rango = gen != null ? EncuentrosRules.RangoBioma((int)gen.GetBiome(aldea)) : -1;
            if (prefab == null || rango < 0) return 0;

            int grupo = EncuentrosRules.RangoGrupo(rango, Random.value, ConfigEncuentros.Debiles.Value);
            Vector3 dir = desde - aldea;
            dir.y = 0;
            // If the player stands at the village centre, the direction falls back to world
            // forward.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
            // The group centre is placed 10 units beyond the village edge, on the player's side.
            Vector3 centro = aldea + dir * (radio + MargenBorde);
            if (!PlanoInteligente.Suelo(centro, out float alto)) return 0;
            centro.y = alto;
            if (CompaneroNpc.CercaDeLava(centro, 4f)) return 0;

            // Random.Range with integers leaves out the maximum, so the id is 1 or more and never
            // reads as "no group".
            int grupoId = Random.Range(1, int.MaxValue);
            int tamano = EncuentrosRules.Tamano(Random.value);
            for (int i = 0; i < tamano; i++)
            {
                // Members stand evenly on a 1.8-unit circle: 4 members sit at 0, 90, 180 and 270
                // degrees. Each faces the village, because -dir points from the group back toward
                // it.
                Vector3 spot = centro + Quaternion.Euler(0, i * 360f / tamano, 0) * Vector3.forward * 1.8f;
                spot.y = PlanoInteligente.Suelo(spot, out float sy) ? sy + 0.2f : centro.y + 0.2f;
                GameObject go = Object.Instantiate(prefab, spot, Quaternion.LookRotation(-dir));
                ZNetView view = go.GetComponent<ZNetView>();
                // A member without a valid network view gets no group id, rank or anchor.
                if (view == null || !view.IsValid()) continue;
                view.GetZDO().Set(ZdoGrupo, grupoId);
                // The first member spawned is marked leader.
                if (i == 0) GrupoMision.MarcarLider(view);
                PRIRONOR.Gremio.Guardias.AventureroGremio.FijarRango(view, grupo);
                CompaneroNpc comp = go.GetComponent<CompaneroNpc>();
                if (comp != null)
                {
                    EncuentrosRules.Hueco(i, tamano, out float x, out float z);
                    // Each member is anchored to its own spot near the village, with the same
                    // anchor radius as the group's distance from the village centre.
                    comp.Anclar(aldea + new Vector3(x, 0, z));
                    comp.RadioAncla = radio + MargenBorde;
                }
            }
            Debug.Log($"[PRIRONOR.Gremio] Grupo de {tamano} aventureros (rango "
                + $"{Core.Npc.FuerzaRules.RangosAventurero[grupo]}) ataca la aldea en {aldea:0}.");
            return tamano;
        }
    }
}
