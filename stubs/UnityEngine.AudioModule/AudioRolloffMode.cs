// Stand-in for Unity's AudioRolloffMode (UnityEngine.AudioModule).
namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }
}
