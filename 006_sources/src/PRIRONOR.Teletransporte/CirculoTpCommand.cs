/*
 * Cheat console command that sends the local player, through ViajeGrupo.Viajar, to the spawn point
 * and rotation of the first entry that RedCirculos.ObtenerDestinos returns for the player's
 * position. When that list is empty it prints a notice and does nothing.
 */
using Jotunn.Entities;
using PRIRONOR.Core.Planos;
using UnityEngine;
using ZoneSystem = global::ZoneSystem;

namespace PRIRONOR.Teletransporte
{
    public class CirculoTpCommand : ConsoleCommand
    {
        public override string Name => "mt_circulo_tp";
        public override bool IsCheat => true;
        public override string Help => "Travel (with your party) to the first activated teleport circle";

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            var destinos = RedCirculos.ObtenerDestinos(p, p.transform.position, 6.0f);
            if (destinos.Count == 0)
            {
                Console.instance?.Print("No activated teleport circles.");
                return;
            }
            ViajeGrupo.Viajar(p, destinos[0].GetSpawnPoint(), destinos[0].Rotacion);
        }
    }
}
