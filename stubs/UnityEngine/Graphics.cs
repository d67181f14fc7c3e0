// Stand-in for Unity's Graphics: running a command buffer draws nothing (no GPU); the buffer keeps its commands.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
    }
}
