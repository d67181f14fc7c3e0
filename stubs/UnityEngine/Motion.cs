// Stand-in for Unity's Motion: base of animation clips.
namespace UnityEngine
{
    public class Motion : Object
    {
    }
}
