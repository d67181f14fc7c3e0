// Stand-in for Unity's Light.
namespace UnityEngine
{
    public class Light : Behaviour
    {
    }
}
