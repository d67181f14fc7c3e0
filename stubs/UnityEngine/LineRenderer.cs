// Stand-in for Unity's LineRenderer.
namespace UnityEngine
{
    public class LineRenderer : Renderer
    {
    }
}
