using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PRIRONOR.Aldeas.Creatures;
using PRIRONOR.Core.Mapa;
using PRIRONOR.Core.Planos;
using UnityEngine;

namespace PRIRONOR.Aldeas.Mundo
{
    /// <summary>
    /// Aldeas del mundo: los planos de las casas se incrustan como Embedded
    /// (*.blueprint) y la plaza se genera.
    ///   - Generador en server (cada ~12 s sobre peers+local): cachea en
    ///     memoria las celdas sin sitio válido y, cuando un jugador se acerca
    ///     a una aldea nueva, coloca plaza + casas + aldeanos y la marca con
    ///     una clave global.
    ///   - Avistador en cliente: marker del pueblo en el mapa a ≤ 800 m
    ///     (reutiliza MarcasLugares).
    /// </summary>
    public static class AldeasEnMundo
    {
        private static bool _iniciado;

        public static void Init()
        {
            if (_iniciado) { return; }
            _iniciado = true;
            RegistrarPlanosIncrustados();
            GameObject go = new GameObject("MT_AldeasMundo");
            UnityEngine.Object.DontDestroyOnLoad((UnityEngine.Object)go);
            if (MTAldeasPlugin.MostrarEnMapa.Value)
            {
                go.AddComponent<AvistadorAldeas>(); // solo cliente
            }
            go.AddComponent<ColocadorAldeas>(); // no-op en cliente sin server
        }

        /// <summary>Registra los planos incrustados en el ensamblado y la
        /// plaza generada.</summary>
        private static void RegistrarPlanosIncrustados()
        {
            Assembly asm = typeof(AldeasEnMundo).Assembly;
            foreach (string res in asm.GetManifestResourceNames())
            {
                if (!res.EndsWith(".blueprint")) { continue; }
                using (Stream s = asm.GetManifestResourceStream(res))
                {
                    if (s == null) { continue; }
                    using (StreamReader sr = new StreamReader(s))
                    {
                        PRIRONOR.Core.Planos.Planos.RegistrarIncrustado(
                            Path.GetFileNameWithoutExtension(
                                res.Replace("Planos/", "")),
                            sr.ReadToEnd());
                    }
                }
            }
            // Plaza: la genera AldeaRules; su Embedded se registra acá.
            List<PiezaPlano> plaza = AldeaRules.GenerarPlaza();
            PRIRONOR.Core.Planos.Planos.RegistrarIncrustado(
                AldeaRules.PlanoPoblado,
                PRIRONOR.Core.Planos.PlanoRules.Escribir(plaza,
                    AldeaRules.PlanoPoblado, "MT"));
        }

        /// <summary>Coloca plaza, casas y aldeanos alrededor de centro.</summary>
        public static void MontarAldea(Vector3 centro, Quaternion rot)
        {
            int _n;
            float f = rot.eulerAngles.y;
            PRIRONOR.Core.Planos.Planos.Colocar(AldeaRules.GenerarPlaza(),
                centro, f, 0L, false, true, out _n);
            List<PiezaPlano> g = PRIRONOR.Core.Planos.Planos.Cargar(
                AldeaRules.PlanoCasaGranjero);
            Vector3 wg = centro + rot * new Vector3(14f, 0f, 4f);
            if (g != null)
            {
                PRIRONOR.Core.Planos.Planos.Colocar(g, wg,
                    (rot * Quaternion.Euler(0f, 180f, 0f)).eulerAngles.y,
                    0L, false, true, out _n);
            }
            List<PiezaPlano> h = PRIRONOR.Core.Planos.Planos.Cargar(
                AldeaRules.PlanoCasaLenador);
            Vector3 wl = centro + rot * new Vector3(-14f, 0f, 4f);
            if (h != null)
            {
                PRIRONOR.Core.Planos.Planos.Colocar(h, wl,
                    f, 0L, false, true, out _n);
            }

            // Tercera casa frente a la plaza.
            Vector3 wh = centro + rot * new Vector3(0f, 0f, 16f);
            if (g != null)
            {
                PRIRONOR.Core.Planos.Planos.Colocar(g, wh,
                    (rot * Quaternion.Euler(0f, 270f, 0f)).eulerAngles.y,
                    0L, false, true, out _n);
            }

            SpawnearAldeano(wg, wg + rot * new Vector3(0f, 0f, -4f),
                centro, RolAldeano.Granjero);
            SpawnearAldeano(wl, wl + rot * new Vector3(0f, 0f, -4f),
                centro, RolAldeano.Lenador);
            SpawnearAldeano(wh, centro, centro,
                RolAldeano.Posadera);               // la posadera atiende en la hoguera
            SpawnearAldeano(
                centro + rot * Vector3.back * 3f, centro, centro,
                RolAldeano.Anciano);                // el anciano, junto a la hoguera
        }

        private static void SpawnearAldeano(Vector3 casa, Vector3 trabajo,
                                            Vector3 plaza, RolAldeano rol)
        {
            GameObject prefab = ZNetScene.instance?.GetPrefab(
                AldeanoCreature.PrefabName);
            if (prefab == null) { return; }
            GameObject npc = UnityEngine.Object.Instantiate(prefab,
                trabajo, Quaternion.identity);
            AldeanoNpc cerebro = npc.GetComponent<AldeanoNpc>();
            if (cerebro != null) { cerebro.ConfigurarSitios(casa, trabajo, plaza, rol); }
        }
    }

    /// <summary>
    /// Avistador cliente: marca en el mapa las aldeas cercanas.
    /// </summary>
    public class AvistadorAldeas : MonoBehaviour
    {
        private const float Intervalo = 4f;
        private const float RadioAvistar = 800f;

        private float _siguiente;

        private void Awake()
        {
            // El tipo de marca que se avista: sin él MarcasLugares no pone el pin.
            LugaresMapa.Registrar(AldeaRules.PlanoPoblado, null, "aldeas_mapa_aldea");
        }

        private void Update()
        {
            if (Time.time < _siguiente) { return; }
            _siguiente = Time.time + Intervalo;

            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null || WorldGenerator.instance == null) { return; }
            long mundo = ZNet.instance.GetWorldUID();
            Vector3 pos = p.transform.position;
            int acx = Mathf.FloorToInt((pos.x + 32f) / 1024f);
            int acy = Mathf.FloorToInt((pos.z + 32f) / 1024f);

            // 3×3 celdas alrededor del jugador.
            for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            {
                int cx = acx + dx;
                int cy = acy + dy;
                if (!AldeaRules.TieneAldea(mundo, cx, cy)) { continue; }
                AldeaRules.ZonaElegida(mundo, cx, cy, out int zx, out int zy);
                Vector3 alde = new Vector3(zx * 64f, 0f, zy * 64f);

                float dist2D = Vector2.Distance(
                    new Vector2(pos.x, pos.z), new Vector2(alde.x, alde.z));
                if (dist2D > RadioAvistar) { continue; }

                // Solo se marcan aldeas en Meadows/BlackForest.
                Heightmap.Biome bio = WorldGenerator.instance.GetBiome(alde.x, alde.z, 0.02f, false);
                if (bio != Heightmap.Biome.Meadows && bio != Heightmap.Biome.BlackForest) { continue; }
                MarcasLugares.Avistar(AldeaRules.PlanoPoblado, alde);
            }
        }
    }

    /// <summary>
    /// Generador server: cachea vacíos + coloca lo nuevo.
    /// </summary>
    public class ColocadorAldeas : MonoBehaviour
    {
        private const float Intervalo = 12f;
        // Sitio: Meadows/BlackForest, sobre el agua y sin mucho desnivel.
        private static readonly PRIRONOR.Core.Planos.RequisitosSitio Requisitos =
            new PRIRONOR.Core.Planos.RequisitosSitio
            {
                Bioma = b => b == Heightmap.Biome.Meadows ||
                    b == Heightmap.Biome.BlackForest,
                Huella = 22f,
                SobreAguaCentro = 3f,
                SobreAguaBorde = 2f,
                Desnivel = 2.5f
            };

        private float _siguiente;
        private readonly List<Vector3> _posiciones = new List<Vector3>(16);
        private readonly HashSet<long> _vacias = new HashSet<long>();

        private void Update()
        {
            if (Time.time < _siguiente) { return; }
            _siguiente = Time.time + Intervalo;

            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || ZoneSystem.instance == null ||
                WorldGenerator.instance == null)
            {
                return;
            }

            _posiciones.Clear();
            if (Player.m_localPlayer != null)
            {
                _posiciones.Add(Player.m_localPlayer.transform.position);
            }
            List<ZNetPeer> peers = net.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                if (peers[i] != null) { _posiciones.Add(peers[i].m_refPos); }
            }
            long mundo = net.GetWorldUID();

            for (int p = 0; p < _posiciones.Count; p++)
            {
                Vector3 pos = _posiciones[p];
                int acx = Mathf.FloorToInt((pos.x + 32f) / 1024f);
                int acy = Mathf.FloorToInt((pos.z + 32f) / 1024f);
                if (!AldeaRules.TieneAldea(mundo, acx, acy)) { continue; }

                string clave = AldeaRules.ClaveCelda(acx, acy);
                if (ZoneSystem.instance.GetGlobalKey(clave)) { continue; }
                AldeaRules.ZonaElegida(mundo, acx, acy, out int zx, out int zy);
                Vector3 centro = new Vector3(zx * 64f, 0f, zy * 64f);
                long vacIdx = ((long)acx << 32) ^ (uint)acy;
                if (_vacias.Contains(vacIdx)) { continue; }
                if (new Vector2(pos.x - centro.x, pos.z - centro.z).magnitude > 180f)
                {
                    continue; // demasiado lejos para pagar el cálculo este barrido
                }

                if (!PRIRONOR.Core.Planos.SitiosTerreno.Vale(WorldGenerator.instance,
                    centro.x, centro.z, Requisitos, out float alt))
                {
                    _vacias.Add(vacIdx); continue;
                }
                centro.y = alt;
                if (PRIRONOR.Core.Planos.SitiosTerreno.HayBase(centro, 45f) ||
                    Location.IsInsideNoBuildLocation(centro) ||
                    PRIRONOR.Core.Planos.EscudoGremio.Protege(centro))
                {
                    _vacias.Add(vacIdx); continue;
                }
                // Aplana el terreno ANTES de las casas.
                PRIRONOR.Core.Planos.SitiosTerreno.Alisar(centro, 20f, 28f, 0f);
                AldeasEnMundo.MontarAldea(centro, Quaternion.identity);
                // Solo se marca AQUÍ, tras colocar la aldea.
                ZoneSystem.instance.SetGlobalKey(clave);
            }
        }
    }
}
