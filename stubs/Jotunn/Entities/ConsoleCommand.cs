// Stand-in for Jotunn's ConsoleCommand: a console command the CommandManager makes runnable.
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public virtual bool IsNetwork => false;
        public virtual bool OnlyServer => false;
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => null;
    }
}
