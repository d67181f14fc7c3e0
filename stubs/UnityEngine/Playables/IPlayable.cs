// Stand-in for Unity's IPlayable: what every playable struct gives (its handle).
namespace UnityEngine.Playables
{
    public interface IPlayable
    {
        PlayableHandle GetHandle();
    }
}
