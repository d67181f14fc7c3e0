// Stand-in for Unity's Debug: log lines go to the console, as BepInEx shows Unity's log.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// Unlike Unity, this only prints to the console, raises no log-message event and ignores
        /// any context argument.
        /// </summary>
        private static void Escribir(string nivel, object message)
        {
            Console.WriteLine("[" + nivel + ": Unity Log] " + (message ?? "Null"));
        }

        public static void Log(object message) { Escribir("Info   ", message); }
        public static void Log(object message, Object context) { Escribir("Info   ", message); }
        public static void LogWarning(object message) { Escribir("Warning", message); }
        public static void LogWarning(object message, Object context) { Escribir("Warning", message); }
        public static void LogError(object message) { Escribir("Error  ", message); }
        public static void LogError(object message, Object context) { Escribir("Error  ", message); }
        public static void LogException(Exception exception) { Escribir("Error  ", exception); }
        public static void LogException(Exception exception, Object context) { Escribir("Error  ", exception); }
    }
}
