// Stand-in for Unity's Shader.
namespace UnityEngine
{
    public class Shader : Object
    {
    }
}
