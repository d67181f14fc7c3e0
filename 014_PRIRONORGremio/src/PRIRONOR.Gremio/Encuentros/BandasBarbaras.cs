/*
 * Registers the two barbarian creature prefabs and, on the server, periodically spawns nomad bands
 * around players. RegistrarPrefabs clones the Draugr into a troop prefab and a leader prefab and
 * attaches the band components. Crear later looks both prefabs up by name and returns 0 if either
 * is missing. Once a minute, Update fills the shared _jugadores list, rolls a chance for each
 * player and picks a point in a ring around them. The point is rejected if it lies too near any
 * player or any living band member. Crear puts the leader on the ground and arranges the troops in
 * a circle, tagging each with rank, level and the leader's id.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Planos;
using UnityEngine;

namespace PRIRONOR.Gremio.Encuentros
{
    /// <summary>
    /// Los bárbaros nómadas de PRIRONOR.Gremio (spec encuentros). Una banda la forman un líder y sus tropas, que
    /// aparecen juntos a cierta distancia de los jugadores, lejos de ellos y de otras bandas.
    /// </summary>
    public class BandasBarbaras : MonoBehaviour
    {
        /// <summary>Prefab de las tropas.</summary>
        public const string PrefabTropa = "MT_BarbaroNomada";
        /// <summary>Prefab del líder.</summary>
        public const string PrefabLider = "MT_BarbaroJefe";

        private const float Cada = 60f;
        /// <summary>
        /// Spawn ring around a player, 70–140 m. DistMin is also the minimum gap to every player,
        /// so a point 80 m from one player but 50 m from another is rejected.
        /// </summary>
        private const float DistMin = 70f, DistMax = 140f;
        /// <summary>
        /// Any living BarbaroNomada within 250 m of the point, troop or leader, blocks a new band
        /// there.
        /// </summary>
        private const float RadioBandaExistente = 250f;

        /// <summary>
        /// Reused every tick: Update clears and refills it, and LejosDeTodos reads it, so it only
        /// holds current positions after Update has filled it.
        /// </summary>
        private readonly List<Vector3> _jugadores = new List<Vector3>(16);
        private float _siguiente;

        /// <summary>Crea los dos prefabs sobre el Draugr y los registra.</summary>
        public static void RegistrarPrefabs()
        {
            Registrar(PrefabTropa, "gremio_barbaro", false, true);
            Registrar(PrefabLider, "gremio_barbaro_jefe", true, true);
        }

        /// <summary>Clona el Draugr con nombre, vida y velocidad de bárbaro y le añade los componentes de la banda.</summary>
        internal static GameObject Registrar(string nombre, string nombreKey, bool lider, bool nomada)
        {
            // Without the base Draugr nothing is created or registered, and RegistrarPrefabs
            // ignores the null result.
            if (PrefabManager.Instance.GetPrefab("Draugr") == null) return null;

            CreatureConfig cfg = new CreatureConfig { Name = Tr.Token(nombreKey), Faction = Character.Faction.Boss, Group = "BarbarosNomadas" };
            CustomCreature c = new CustomCreature(nombre, "Draugr", cfg);
            GameObject go = c.Prefab;
            if (go == null) return null;

            Humanoid hum = go.GetComponent<Humanoid>();
            // The leader gets 400 health and a troop 220. m_boss is cleared even though the
            // faction is Boss.
            if (hum != null) { hum.m_name = Tr.Token(nombreKey); hum.m_boss = false; hum.m_health = lider ? 400f : 220f; hum.m_speed = 5f; hum.m_runSpeed = 9f; }
            Humanizar.Aplicar(go, Oficio.Forajido, true, false, lider ? 60 : 15, -1);

            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (ai != null) ai.m_attackPlayerObjects = false;

            // EsLider is stored on the prefab component, so every instance spawned from it
            // inherits the flag.
            BarbaroNomada b = go.GetComponent<BarbaroNomada>() ?? go.AddComponent<BarbaroNomada>();
            b.EsLider = lider;
            // Each component is added only if absent, so no prefab ends up with duplicates.
            if (nomada && go.GetComponent<CampamentoBanda>() == null) go.AddComponent<CampamentoBanda>();
            if (go.GetComponent<CombateNpc>() == null) go.AddComponent<CombateNpc>();
            if (go.GetComponent<GuarnicionBandida>() == null) go.AddComponent<GuarnicionBandida>();

            CreatureManager.Instance.AddCreature(c);
            return go;
        }

        private void Update()
        {
            // _siguiente starts at 0, so the first call runs at once. It is advanced before the
            // config check, so a disabled setting still waits out the full 60 s.
            if (Time.time < _siguiente) return;
            _siguiente = Time.time + Cada;
            if (!ConfigEncuentros.BandasActivas.Value) return;

            ZNet zn = ZNet.instance;
            // Only the server spawns bands, and only once the scene and world generator exist.
            if (zn == null || !zn.IsServer() || ZNetScene.instance == null || WorldGenerator.instance == null) return;

            _jugadores.Clear();
            // The local player exists only on a host; peers contribute their reference positions.
            if (Player.m_localPlayer != null) _jugadores.Add(Player.m_localPlayer.transform.position);
            foreach (ZNetPeer peer in zn.GetPeers()) if (peer != null) _jugadores.Add(peer.m_refPos);

            for (int i = 0; i < _jugadores.Count; i++)
            {
                // Each player is rolled separately: with ProbabilidadBanda 0.3, Random.value above
                // 0.3 skips that player, so about 30% of ticks try a band near them.
                if (Random.value > ConfigEncuentros.ProbabilidadBanda.Value) continue;
                Vector3 p = _jugadores[i] + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward
                                          * Random.Range(DistMin, DistMax);
                if (!LejosDeTodos(p) || HayBandaCerca(p)) continue;
                Crear(p);
            }
        }

        /// <summary>
        /// Compares squared distances, 70² = 4900, to avoid a square root.
        /// </summary>
        private bool LejosDeTodos(Vector3 p)
        {
            for (int i = 0; i < _jugadores.Count; i++)
                if ((_jugadores[i] - p).sqrMagnitude < DistMin * DistMin) return false;
            return true;
        }

        private static bool HayBandaCerca(Vector3 p)
        {
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && !c.IsDead() && c.GetComponent<BarbaroNomada>() != null
                    && (c.transform.position - p).sqrMagnitude < RadioBandaExistente * RadioBandaExistente) return true;
            return false;
        }

        /// <summary>Una banda entera, y el número de cabezas que la componen; 0 si no puede salir (agua, rango nulo).</summary>
        public static int Crear(Vector3 p)
        {
            GameObject prefabRaso = ZNetScene.instance.GetPrefab(PrefabTropa);
            GameObject prefabLider = ZNetScene.instance.GetPrefab(PrefabLider);
            // A negative class means this biome has no rank, and no band spawns there.
            int clase = EncuentrosRules.RangoBioma((int)WorldGenerator.instance.GetBiome(p));
            if (prefabRaso == null || prefabLider == null || clase < 0) return 0;
            float suelo;
            // The ground must exist and lie at least 1 m above water level.
            if (!PlanoInteligente.Suelo(p, out suelo) || suelo < ZoneSystem.instance.m_waterLevel + 1f) return 0;
            p.y = suelo + 0.2f;
            if (CompaneroNpc.CercaDeLava(p, 6f)) return 0;

            GameObject lider = Object.Instantiate(prefabLider, p, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            ZNetView nv = lider.GetComponent<ZNetView>();
            // Troops receive this id as their leader. If the view is invalid, it is None and Fijar
            // stores no leader on them.
            ZDOID idLider = nv != null && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None;
            BarbaroNomada.Fijar(lider, EncuentrosRules.RangoLider(clase, Random.value),
                                EncuentrosRules.Nivel(true, Random.value), ZDOID.None);

            // The size counts the leader, so the loop adds tamano − 1 troops. With 5, troops stand
            // 2.2 m from the leader at 72°, 144°, 216° and 288°. With 1, no troops appear.
            int tamano = EncuentrosRules.TamanoBanda(Random.value);
            for (int i = 1; i < tamano; i++)
            {
                Vector3 ofs = p + Quaternion.Euler(0f, i * 360f / tamano, 0f) * Vector3.forward * 2.2f;
                float sueloMiembro;
                // If ground isn't found, the troop keeps the leader's height.
                if (PlanoInteligente.Suelo(ofs, out sueloMiembro)) ofs.y = sueloMiembro + 0.2f;
                int rango = EncuentrosRules.RangoMiembro(clase, Random.value);
                BarbaroNomada.Fijar(Object.Instantiate(prefabRaso, ofs, Quaternion.identity),
                                    rango, EncuentrosRules.Nivel(false, Random.value), idLider);
            }
            Debug.Log("[PRIRONOR.Gremio] Banda de " + tamano + " bárbaros en " + p.ToString("0") + ".");
            return tamano;
        }
    }

    /// <summary>Comando de depuración: crea una banda 25 m delante del personaje.</summary>
    public class BandasCommand : ConsoleCommand
    {
        public override string Name { get { return "gremio_banda"; } }
        public override bool IsCheat { get { return true; } }
        public override string Help { get { return "Spawn a nomad barbarian band ~25 m in front of you (devcommands)"; } }

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Skips the timer, the config switch and the player and band distance checks, but
            // Crear's biome, water and lava checks still apply.
            int tamano = BandasBarbaras.Crear(p.transform.position + p.transform.forward * 25f);
            Console.instance?.Print(tamano > 0 ? "Band of " + tamano + " barbarians." : "Could not spawn (water, unloaded ground or no rank for this biome).");
        }
    }
}
