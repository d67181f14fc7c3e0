// Stand-in for Unity's Material.
namespace UnityEngine
{
    public class Material : Object
    {
    }
}
