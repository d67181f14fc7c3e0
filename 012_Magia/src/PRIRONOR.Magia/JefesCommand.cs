/*
 * Console command mt_jefes: scans every registered prefab and keeps each name containing any
 * keyword from a fixed list. It sorts the matches and writes them in a single log line, and prints
 * only their count to the console.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Entities;
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>Writes the real prefab names of the bosses and their effect areas to the BepInEx log.</summary>
    public class JefesCommand : ConsoleCommand
    {
        public override string Name { get { return "mt_jefes"; } }
        public override string Help { get { return "mt_jefes — Write the real prefab names of bosses and their attacks/effects to the log."; } }
        public override bool IsCheat { get { return false; } }

        /// <summary>
        /// Keys are matched as lower-case substrings, so broad keys such as "root" or "boss" can
        /// also match unrelated prefabs.
        /// </summary>
        private static readonly string[] Claves = { "eikthyr", "lightning", "gd_king", "elder", "root", "bonemass", "dragon", "moder", "goblinking", "yagluth", "meteor", "seekerqueen", "queen", "fader", "aoe_", "boss" };

        public override void Run(string[] args)
        {
            // Before the scene is loaded there is no prefab list, so the command only reports that
            // and stops.
            if (ZNetScene.instance == null) { Console.instance.Print("ZNetScene no está listo"); return; }
            var coincidencias = new System.Collections.Generic.List<string>();
            foreach (var go in ZNetScene.instance.m_prefabs)
            {
                if (go == null) continue;
                // Names are lowered before matching, and the break keeps each prefab listed once
                // even when several keys match.
                var nombre = go.name.ToLowerInvariant();
                foreach (var clave in Claves)
                    if (nombre.Contains(clave)) { coincidencias.Add(go.name); break; }
            }
            coincidencias.Sort();
            MTMagiaPlugin.Log.LogInfo("mt_jefes (" + coincidencias.Count + "): " + string.Join(", ", coincidencias));
            Console.instance.Print("mt_jefes: " + coincidencias.Count + " nombres escritos en BepInEx/LogOutput.log");
        }
    }
}
