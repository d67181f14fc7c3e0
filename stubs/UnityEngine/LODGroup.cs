// Stand-in for Unity's LODGroup: the level-of-detail switch of a model (it switches nothing here).
namespace UnityEngine
{
    public class LODGroup : Component
    {
    }
}
