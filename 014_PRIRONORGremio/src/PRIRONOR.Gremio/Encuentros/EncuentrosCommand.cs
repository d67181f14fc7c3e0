/*
 * A console command that lists every location within 300 m of the local player, sorted by
 * distance, and tags as "[village]" the ones whose prefab name matches the configured place list.
 * With the argument "grupo" and devcommands on, it spawns an adventurer party at the nearest
 * tagged place. The loop that builds the listing also tracks that nearest match and its radius,
 * and the spawn branch then uses them.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace PRIRONOR.Gremio.Encuentros
{
    public class EncuentrosCommand : ConsoleCommand
    {
        private const float Radio = 300f;

        public override string Name => "gremio_encuentros";
        public override string Help =>
            "Places near you (300 m) and whether adventurer parties attack them. 'gremio_encuentros grupo' spawns a party (devcommands).";

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZoneSystem.instance == null) return;

            // Pieces are not trimmed here, because Coincide trims and lowercases each one itself.
            string[] trozos = ConfigEncuentros.Lugares.Value.Split(',');
            List<KeyValuePair<float, string>> lineas = new List<KeyValuePair<float, string>>();
            Vector3 destino = Vector3.zero;
            // float.MaxValue means "no match yet". The spawn branch relies on this value to refuse
            // when no village is close.
            float mejorDist = float.MaxValue;
            // The radius starts at 12 and becomes the location's exterior radius only when that is
            // larger. For example, an exterior radius of 8 gives 12, and one of 20 gives 20.
            float radio = 12f;

            foreach (ZoneSystem.LocationInstance li in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (li.m_location == null) continue;
                float dist = Vector3.Distance(li.m_position, p.transform.position);
                // Places outside 300 m are dropped from both the listing and the choice of
                // destination.
                if (dist > Radio) continue;
                bool coincide = EncuentrosRules.Coincide(li.m_location.m_prefabName, trozos);
                lineas.Add(new KeyValuePair<float, string>(dist,
                    li.m_location.m_prefabName + "  " + dist.ToString("0") + " m" + (coincide ? "  [village]" : "")));
                // Every place within range is listed, but only a matching one can become the spawn
                // target.
                if (coincide && dist < mejorDist)
                {
                    mejorDist = dist;
                    destino = li.m_position;
                    radio = Mathf.Max(li.m_location.m_exteriorRadius, 12f);
                }
            }

            // The sort orders the lines by distance, so the nearest place prints first.
            lineas.Sort((a, b) => a.Key.CompareTo(b.Key));
            foreach (KeyValuePair<float, string> l in lineas) Console.instance?.Print(l.Value);
            if (lineas.Count == 0) Console.instance?.Print("No places within " + Radio.ToString() + " m.");

            if (args.Length > 0 && args[0] == "grupo")
            {
                // Only spawning needs cheats; the listing works without them.
                if (!Terminal.m_cheat) { Console.instance?.Print("Needs devcommands."); return; }
                if (mejorDist == float.MaxValue) { Console.instance?.Print("No village near."); return; }
                int n = GruposAventureros.Crear(destino, radio, p.transform.position);
                // A result of 0 means nothing was spawned.
                Console.instance?.Print(n > 0 ? "Party of " + n.ToString() + " sent." : "Could not spawn (zone not loaded or no rank for this biome).");
            }
        }
    }
}
