using System;
using Jotunn.Managers;
using PRIRONOR.Core;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.Mapa;
using PRIRONOR.Core.Registro;
using UnityEngine;

namespace PRIRONOR.Potencias.Components
{
    /// <summary>
    /// Orsted fuera de su guarida: cuando el mundo tiene la clave configurada, el personaje oye
    /// primero el rumor (aviso y marca del monumento más cercano en el mapa); después, una sola
    /// vez por mundo, aparece de noche junto a un monumento o en los caminos de ciertos biomas.
    /// </summary>
    public class EncuentrosOrsted : MonoBehaviour
    {
        /// <summary>Clave del mundo: una sola vez, el primero que llegue.</summary>
        private const string ClaveMundo = "mt_orsted_aparecido";
        /// <summary>Marca en el personaje: haber oído que está.</summary>
        private const string ClaveRumor = "mt_orsted_rumor";

        /// <summary>
        /// The checks below run once every 5 s, not every frame.
        /// </summary>
        private const float Cada = 5f;

        /// <summary>A lo más cerca de un monumento.</summary>
        private const float CercaMonumento = 25f;
        private const float DistanciaCamino = 22f;
        /// <summary>
        /// Bit flags: a road encounter needs the player's current biome to share at least one of
        /// these bits.
        /// </summary>
        private const Heightmap.Biome BiomasCamino = Heightmap.Biome.Mountain | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands;

        private float _siguiente;

        private void Update()
        {
            // Throttled to every 5 s. The roll on OrstedProbCamino below is therefore per check,
            // not per frame.
            if (Time.time < _siguiente) return;
            _siguiente = Time.time + Cada;

            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) return;
            if (ZoneSystem.instance == null || ZNetScene.instance == null) return;

            Player p = Player.m_localPlayer;
            // The world key is checked first. Once he has appeared anywhere in this world, nothing
            // else here runs again.
            if (ZoneSystem.instance.GetGlobalKey(ClaveMundo)) return;
            // Nothing happens until the configured boss key is set in the world.
            if (!ZoneSystem.instance.GetGlobalKey(MTPotenciasPlugin.OrstedJefe.Value)) return;

            // The rumour always comes before any appearance. The tick that gives it stops there,
            // so he cannot show up in the same 5 s.
            if (!p.m_customData.ContainsKey(ClaveRumor)) { Rumor(p); return; }
            // The monument route needs night and a loaded monument within 25 m. He appears 3 m off
            // on each axis so he does not stand inside the stone.
            if (EnvMan.IsNight() && JuntoAMonumento(p, out var sitio))
            { Aparecer(p, sitio + new Vector3(3f, 0f, 3f)); return; }

            // The road route has no night requirement. He appears 22 m in front of the player.
            if ((Heightmap.FindBiome(p.transform.position) & BiomasCamino) != 0
                && UnityEngine.Random.value < MTPotenciasPlugin.OrstedProbCamino.Value)
                Aparecer(p, p.transform.position + p.transform.forward * DistanciaCamino);
        }

        /// <summary>La primera vez que te enteras. Una sola vez por personaje.</summary>
        private static void Rumor(Player p)
        {
            // The mark goes on the character, not the world, so each character hears the rumour
            // once.
            p.m_customData[ClaveRumor] = "1";
            p.Message(MessageHud.MessageType.Center, PRIRONOR.Core.I18n.Tr.Get("potencias_orsted_rumor"));
            if (MonumentoCercano(p.transform.position, out Vector3 sitio) && Minimap.instance != null)
                Minimap.instance.AddPin(sitio, Minimap.PinType.Icon3, PRIRONOR.Core.I18n.Tr.Get("potencias_orsted_pin"),
                    true, false);
            Noticias.Pedir("orsted", p.GetPlayerName(), "");
        }

        /// <summary>
        /// Primer monumento sembrado cerca del jugador, por rejilla — sin escanear nada y sin
        /// depender de que el mundo lo cargue.
        /// </summary>
        private static bool MonumentoCercano(Vector3 desde, out Vector3 sitio)
        {
            // When nothing is found, sitio stays at the starting point and false is returned.
            sitio = desde;
            if (ZNet.instance == null) return false;
            long mundo = ZNet.instance.GetWorldUID();
            int cx = MonolitosRules.CeldaDe(desde.x), cy = MonolitosRules.CeldaDe(desde.z);
            float mejor = float.MaxValue;
            // Grows the square ring by ring, up to 3 cells out, and stops after the first ring
            // that holds any monolith. The nearest one in that ring wins, even if a closer one
            // lies in an untested ring.
            for (int r = 0; r <= 3 && mejor == float.MaxValue; r++)
                for (int x = cx - r; x <= cx + r; x++)
                    for (int y = cy - r; y <= cy + r; y++)
                        if (MonolitosRules.Tiene(mundo, x, y))
                        {
                            Vector3 p = MonolitosRules.Punto(mundo, x, y);
                            float d = (p - desde).sqrMagnitude;
                            if (d < mejor) { mejor = d; sitio = p; }
                        }
            return mejor < float.MaxValue;
        }

        /// <summary>
        /// Only monuments currently loaded, meaning in MonumentoPotencias.Activos, count here,
        /// unlike the grid search above.
        /// </summary>
        private static bool JuntoAMonumento(Player p, out Vector3 sitio)
        {
            sitio = Vector3.zero;
            foreach (MonumentoPotencias m in MonumentoPotencias.Activos)
                if (m != null && (m.transform.position - p.transform.position).sqrMagnitude
                    < CercaMonumento * CercaMonumento) { sitio = m.transform.position; return true; }
            return false;
        }

        private static void Aparecer(Player p, Vector3 sitio)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("MT_Orsted");
            // With no prefab it returns before the world key is set, so a later check can try
            // again.
            if (prefab == null) return;
            if (ZoneSystem.instance.GetSolidHeight(sitio, out float suelo))
                sitio.y = suelo + 0.2f; // al ras del terreno
            Vector3 mirar = p.transform.position - sitio;
            mirar.y = 0f;
            UnityEngine.Object.Instantiate(prefab, sitio,
                mirar.sqrMagnitude > 0.01f ? Quaternion.LookRotation(mirar) : Quaternion.identity);
            // The key is set only after the spawn, which makes this once per world.
            ZoneSystem.instance.SetGlobalKey(ClaveMundo);
            p.Message(MessageHud.MessageType.Center, PRIRONOR.Core.I18n.Tr.Get("potencias_orsted_aparece"));
        }
    }
}
