// Stand-in for BepInEx's ManualLogSource: writes "[Level  :Source] text" lines to standard output (Debug hidden, as BepInEx's console default).
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogError(object data) => Escribir("Error", data);
        public void LogWarning(object data) => Escribir("Warning", data);
        public void LogInfo(object data) => Escribir("Info", data);
        /// <summary>
        /// Dropped here; BepInEx passes it to listeners.
        /// </summary>
        public void LogDebug(object data) { }

        private void Escribir(string nivel, object data)
        {
            Logger.Escribir("[" + nivel.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}
