// Stand-in for Jotunn's Logger: Jotunn's own log lines through a BepInEx log source named "Jotunn".
using BepInEx.Logging;
namespace Jotunn
{
    internal static class Logger
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");

        public static void LogInfo(object data) => Log.LogInfo(data);
        public static void LogWarning(object data) => Log.LogWarning(data);
        public static void LogError(object data) => Log.LogError(data);
    }
}
