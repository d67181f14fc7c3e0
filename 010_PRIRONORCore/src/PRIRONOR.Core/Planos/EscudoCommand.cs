/*
 * Console command that acts on the Guild shield nearest the local player. The first argument picks
 * the action, and the optional second argument is read as a number. After the action, the shield's
 * state, level and radius are printed. Only "here" creates a shield, so it is the one action that
 * works with no shield nearby. Every other action goes through EscudoGremio.MasCercano and then
 * Configurar or Ajustar.
 */
using System;
using System.Globalization;
using Jotunn.Entities;
using UnityEngine;

namespace PRIRONOR.Core.Planos
{
    // Comando de consola para ajustar la mojonera del Gremio más cercana: encenderla, apagarla, cambiar su radio,
    // crear una nueva aquí o reajustarla para cubrir todo el campo.
    public class EscudoCommand : ConsoleCommand
    {
        public override string Name => "mt_escudo";
        public override string Help =>
            "mt_escudo <on|off|radius N|here N|fit> — nearest Guild shield: turn it on/off, " +
            "change its radius, create one here, or refit it to cover the whole camp";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player jugador = Player.m_localPlayer;
            if (jugador == null || args.Length == 0)
            {
                Console.instance.Print(Help);
                return;
            }

            // 20 is the default for "here" and "radius" when no number is given. If args[1] is
            // present but does not parse, TryParse sets parametro to 0 instead.
            float parametro = 20f;
            if (args.Length > 1)
            {
                float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out parametro);
            }

            if (args[0] == "here")
            {
                EscudoGremio nueva = EscudoGremio.Crear(jugador.transform.position, parametro);
                Console.instance.Print(nueva != null ? "Shield created." : "Shield prefab missing.");
                return;
            }

            EscudoGremio escudo = EscudoGremio.MasCercano(jugador.transform.position);
            if (escudo == null)
            {
                Console.instance.Print("No Guild shield loaded nearby.");
                return;
            }

            // Any word other than on, off, radius or fit matches none of these branches, so the
            // command only prints the current status.
            if (args[0] == "on")
            {
                escudo.Configurar(escudo.Radio, true);
            }
            else if (args[0] == "off")
            {
                escudo.Configurar(escudo.Radio, false);
            }
            else if (args[0] == "radius")
            {
                escudo.Configurar(parametro, escudo.Activo);
            }
            else if (args[0] == "fit")
            {
                escudo.Ajustar();
            }

            Console.instance.Print($"Shield: {(escudo.Activo ? "on" : "off")}, " +
                                   $"level {escudo.Nivel}, radius {escudo.Radio:0} m.");
        }
    }
}
