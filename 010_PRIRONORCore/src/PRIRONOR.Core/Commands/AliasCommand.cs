/*
 * Exposes an existing console command under another name, copying its cheat, network and
 * server-only flags and its option list. Before delegating, it rewrites each argument that matches
 * an English word in the lookup table into the target's Spanish word.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;

namespace PRIRONOR.Core.Commands
{
    /// <summary>Vuelve a publicar un comando ya existente bajo otro nombre, sin un segundo juego de reglas:
    /// delega en <see cref="_target"/> con las mismas opciones y la misma autoridad (IsCheat/IsNetwork/OnlyServer).
    /// Los argumentos conocidos se traducen antes de delegar.</summary>
    public class AliasCommand : ConsoleCommand
    {
        private readonly string _name;
        private readonly string _help;
        private readonly ConsoleCommand _target;
        public AliasCommand(string name, string help, ConsoleCommand target)
        {
            _name = name;
            _help = help;
            _target = target;
        }
        public override string Name => _name;
        public override string Help => _help;
        /// <summary>
        /// These flags are read from the target on every access, so the alias carries the same
        /// restrictions as the command it wraps.
        /// </summary>
        public override bool IsCheat => _target.IsCheat;
        public override bool IsNetwork => _target.IsNetwork;
        public override bool OnlyServer => _target.OnlyServer;
        public override List<string> CommandOptionList() => _target.CommandOptionList();
        public override void Run(string[] args)
        {
            // Arguments are lowercased only for the lookup, and unmatched ones pass through with
            // their original case. For example, "Fire" becomes "fuego" but "Foo" stays "Foo".
            // Building a new array leaves the caller's args untouched.
            string[] translated = new string[args.Length];
            for (int i = 0; i < args.Length; i++)
                translated[i] = Args.TryGetValue(args[i].ToLowerInvariant(), out string es) ? es : args[i];
            _target.Run(translated);
        }
        /// <summary>
        /// Keys must be lowercase because Run lowercases with the invariant culture before looking
        /// them up. The values are what the target command receives.
        /// </summary>
        private static readonly Dictionary<string, string> Args = new Dictionary<string, string>
        {
            { "all", "todos" }, { "master", "maestro" }, { "forget", "olvidar" }, { "restore", "restaurar" },
            { "fire", "fuego" }, { "water", "agua" }, { "wind", "viento" }, { "earth", "tierra" },
            { "gravity", "gravedad" }, { "healing", "sanacion" }, { "detox", "desintoxicacion" },
            { "barrier", "barrera" }, { "summoning", "invocacion" }, { "blood", "sangre" },
            { "reserve", "reserva" }, { "mastery", "dominio" }, { "meditation", "meditacion" },
            { "greatreserve", "granreserva" }, { "reflex", "reflejo" }, { "sword", "espada" },
            { "north", "norte" },
        };
    }
}
