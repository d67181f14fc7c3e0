// Stand-in for BepInEx's Logger: creates log sources; every source writes to standard output.
using System;
namespace BepInEx.Logging
{
    public static class Logger
    {
        private static readonly object Cerrojo = new object();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }

        internal static void Escribir(string linea)
        {
            lock (Cerrojo) System.Console.Out.WriteLine(linea);
        }
    }
}
