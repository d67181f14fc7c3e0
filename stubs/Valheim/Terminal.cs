// Stand-in for Valheim's Terminal (assembly_valheim): the console's command table; a typed line "name arg1 arg2" runs the registered command.
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(' ');
            Context = context;
        }
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false)
        {
            Command = command;
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            commands[command.ToLower()] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            m_action(args);
        }

        // Single player: this machine is the server, so network and server-only commands are allowed; cheats need devcommands.
        public bool IsValid(Terminal context, bool skipAllowedCheck = false)
        {
            // The skipAllowedCheck argument is ignored, and IsNetwork and OnlyServer are never
            // read here, so only the cheat flag decides, whereas the game's check also weighs the
            // network and server-only flags.
            return !IsCheat || context.IsCheatsEnabled();
        }
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public static bool m_cheat;
    private static bool m_terminalInitialized;

    protected virtual void Awake()
    {
        InitTerminal();
    }

    public static void InitTerminal()
    {
        if (m_terminalInitialized)
            return;
        m_terminalInitialized = true;

        new ConsoleCommand("help", "Shows a list of console commands", delegate (ConsoleEventArgs args)
        {
            var lista = new List<string>();
            foreach (var c in commands.Values)
                if (c.IsValid(args.Context))
                    lista.Add(c.Command + " - " + c.Description);
            lista.Sort(StringComparer.Ordinal);
            foreach (string linea in lista)
                args.Context.AddString(linea);
        });

        new ConsoleCommand("devcommands", "enables cheats", delegate (ConsoleEventArgs args)
        {
            m_cheat = !m_cheat;
            args.Context?.AddString("Dev commands: " + m_cheat);
            args.Context?.AddString("WARNING: using any dev commands is not recommended and is done at your own risk.");
        });

        new ConsoleCommand("god", "invincible mode", delegate (ConsoleEventArgs args)
        {
            Player.m_localPlayer.SetGodMode(!Player.m_localPlayer.InGodMode());
            args.Context?.AddString("God mode:" + Player.m_localPlayer.InGodMode());
        }, isCheat: true);

        new ConsoleCommand("raiseskill", "[skill] [amount]", delegate (ConsoleEventArgs args)
        {
            if (args.Args.Length > 2 && int.TryParse(args.Args[2], out int cantidad))
                Player.m_localPlayer.GetSkills().CheatRaiseSkill(args.Args[1], cantidad);
            else
                args.Context?.AddString("Syntax: raiseskill [skill] [amount]");
        }, isCheat: true);
    }

    public bool IsCheatsEnabled()
    {
        return m_cheat;
    }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        InitTerminal();
        string[] array = text.Split(' ');
        ConsoleCommand command;
        if (commands.TryGetValue(array[0].ToLower(), out command))
        {
            if (command.IsValid(this, skipAllowedCheck))
                command.RunAction(new ConsoleEventArgs(text, this));
            else if (!silentFail)
                AddString("'" + array[0] + "' is not valid in the current context.");
        }
        else if (!silentFail)
        {
            AddString("'" + array[0] + "' is not a recognized command. Type 'help' to see a list of valid commands.");
        }
    }

    // What the game would add to the console window goes to standard output.
    public void AddString(string text)
    {
        System.Console.Out.WriteLine(text);
    }
}
