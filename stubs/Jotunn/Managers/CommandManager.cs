// Stand-in for Jotunn's CommandManager: makes a ConsoleCommand runnable from the game's console (Terminal).
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
namespace Jotunn.Managers
{
    public class CommandManager
    {
        private static CommandManager _instance;
        public static CommandManager Instance => _instance ?? (_instance = new CommandManager());

        private readonly List<ConsoleCommand> _comandos = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name))
                return;
            if (_comandos.Any(c => c.Name == cmd.Name) || Terminal.commands.ContainsKey(cmd.Name.ToLower()))
            {
                Logger.LogWarning("Console command " + cmd.Name + " is already registered");
                return;
            }
            _comandos.Add(cmd);
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()),
                cmd.IsCheat, cmd.IsNetwork, cmd.OnlyServer);
        }
    }
}
