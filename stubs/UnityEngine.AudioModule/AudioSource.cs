// Stand-in for Unity's AudioSource.
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
    }
}
