// Stand-in for Unity's DirectorUpdateMode: which clock a playable graph follows.
namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }
}
