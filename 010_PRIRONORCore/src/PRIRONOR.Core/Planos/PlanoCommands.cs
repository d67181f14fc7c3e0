/*
 * Three console commands save, build and list blueprints through the static Planos class. Saving
 * captures the pieces around the local player inside a radius and writes them to disk under the
 * given name. Building loads a blueprint by name and places it on the ground in front of the
 * player. Listing prints the names found on disk and those embedded in the mod.
 */
using HarmonyLib;
using Jotunn.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PRIRONOR.Core.Planos
{
    /// <summary>"mt_plano_guardar &lt;nombre&gt; [radio]" — guarda en disco las piezas que tienes construidas alrededor.</summary>
    public class PlanoGuardarCommand : ConsoleCommand
    {
        public override string Name { get { return "mt_plano_guardar"; } }
        public override string Help { get { return "mt_plano_guardar <name> [radius=12, or the mt_plano_ver radius] — save the pieces built around you as a blueprint (BepInEx/config/PRIRONOR/planos)"; } }

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if ((UnityEngine.Object)p == null || args.Length == 0)
            {
                Console.instance.Print(Help);
                return;
            }
            // The radius defaults to the one of the blueprint view being shown, or 12 when no view
            // is active.
            float radio = VistaPlano.Activa != null ? VistaPlano.Activa.Radio : 12f;
            if (args.Length > 1)
            {
                // If the text doesn't parse, TryParse leaves radio at 0 and the clamp below raises
                // it to 2. For example, "abc" saves only what lies within 2 m.
                float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out radio);
            }
            radio = Mathf.Clamp(radio, 2f, 60f);
            // Passing the player's yaw stores the pieces already straightened. Placing them later
            // with a new yaw rotates them to face the way they were seen here.
            List<PiezaPlano> piezas = Planos.Capturar(p.transform.position, p.transform.eulerAngles.y, radio);
            if (piezas.Count == 0)
            {
                Console.instance.Print("No pieces within " + radio + " m.");
                return;
            }
            // Null comes back when the name cleans down to nothing, so the view is hidden only
            // after a real save.
            string guardado = Planos.Guardar(args[0], piezas, p.GetPlayerName());
            if (guardado != null)
            {
                // Guardado: se recoge la silueta que se estaba viendo.
                VistaPlano.Ocultar();
            }
            Console.instance.Print(guardado != null ? "Saved " + piezas.Count + " pieces to " + guardado : "Invalid name.");
        }
    }

    /// <summary>"mt_plano_colocar &lt;nombre&gt;" — monta un plano delante del jugador.</summary>
    public class PlanoColocarCommand : ConsoleCommand
    {
        public override string Name { get { return "mt_plano_colocar"; } }
        public override string Help { get { return "mt_plano_colocar <name> [noshield] [nobase] — build a blueprint in front of you (Guild shield unless noshield; foundation and stairs to the ground unless nobase)"; } }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if ((UnityEngine.Object)p == null || args.Length == 0)
            {
                Console.instance.Print(Help + "\nAvailable: " + String.Join(", ", Planos.Disponibles().ToArray()));
                return;
            }
            List<PiezaPlano> piezas = Planos.Cargar(args[0]);
            if (piezas == null || piezas.Count == 0)
            {
                Console.instance.Print("Blueprint not found: " + args[0]);
                return;
            }
            // Flags are exact, case-sensitive matches anywhere in args, so "NoShield" is ignored.
            bool escudo = Array.IndexOf(args, "noshield") < 0;
            bool cimientos = Array.IndexOf(args, "nobase") < 0;
            float giro;
            // The target is a ground point max(2, blueprint radius) + 3 m ahead of the player,
            // with the player's yaw. A radius of 10 places it 13 m away.
            Vector3 destino = Planos.Destino(p, PlanoRules.Radio(piezas), out giro, 0f);
            int desconocidas;
            // With a shield the pieces get no owner id and are marked for the guild; without one,
            // the local player becomes their creator. "nobase" switches off the foundation and
            // stairs step.
            int puestas = Planos.Colocar(piezas, destino, giro, escudo, cimientos, out desconocidas);
            Console.instance.Print("Built " + puestas + " pieces" + (desconocidas > 0 ? " (" + desconocidas + " unknown prefabs skipped)" : "")
                                   + (escudo ? ", shielded." : "."));
        }
    }

    /// <summary>"mt_planos" — lista los planos disponibles.</summary>
    public class PlanosListaCommand : ConsoleCommand
    {
        public override string Name { get { return "mt_planos"; } }
        public override string Help { get { return "List the available blueprints"; } }

        public override void Run(string[] args)
        {
            List<string> lista = Planos.Disponibles();
            // The folder path is printed so the user knows where to put blueprint files.
            Console.instance.Print(lista.Count == 0 ? "No blueprints. Folder: " + Planos.Carpeta : String.Join(", ", lista.ToArray()));
        }
    }
}
