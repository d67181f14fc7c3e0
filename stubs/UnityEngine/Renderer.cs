// Stand-in for Unity's Renderer.
namespace UnityEngine
{
    public class Renderer : Component
    {
    }
}
