/*
 * Console report on the ancient circle of the 1 km cell under the local player. It works out the
 * cell from the player's x and z, asks RedCirculosRules whether the cell has a circle and
 * ColocadorCirculos.Sitios where it would stand, then reads the cell's global key to tell whether
 * the server has placed it yet.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using PRIRONOR.Core.Planos;
using UnityEngine;

namespace PRIRONOR.Teletransporte
{
    /// <summary>Console command: is this cell's circle generated, and precisely where.</summary>
    public class CirculosCommand : ConsoleCommand
    {
        public override string Name => "mt_circulos";
        public override string Help => "Ancient teleport circles: whether your 1 km cell has one and where";

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null) return;
            long mundo = ZNet.instance.GetWorldUID();
            int cx = RedCirculosRules.Celda(CeldasRules.Zona(p.transform.position.x));
            int cy = RedCirculosRules.Celda(CeldasRules.Zona(p.transform.position.z));
            var sitios = new List<Vector3>();
            bool hay = RedCirculosRules.TieneCirculo(mundo, cx, cy);
            if (hay) ColocadorCirculos.Sitios(mundo, cx, cy, sitios);
            // This is the same per-cell global key that ColocadorCirculos sets only after a
            // successful placement, so "placed" here means the placer finished that cell.
            bool puesto = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(RedCirculosRules.ClaveCelda(cx, cy));
            string estado = hay
                ? sitios.Count > 0
                    ? "circle near " + sitios[0].x.ToString("0") + ", " + sitios[0].z.ToString("0")
                      + (RedCirculosRules.EsDelGremio(mundo, cx, cy) ? " (guild)" : " (free)") + (puesto ? " - placed" : " - not placed yet: get close")
                    : "no circle: no dry flat ground in that zone"
                : "no circle (try a neighbouring cell)";
            Console.instance.Print("Cell " + cx + "," + cy + ": " + estado);
        }
    }
}
