// Stand-in for Unity's RuntimePlatform.
namespace UnityEngine
{
    /// <summary>
    /// Desktop values only; Unity's RuntimePlatform also lists mobile and console platforms.
    /// </summary>
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
}
