// Stand-in for Unity's AudioMixerGroup (UnityEngine.Audio): a named group of the game's audio mixer that sources play through.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
