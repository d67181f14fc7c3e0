// Stand-in for Unity's MeshRenderer: shows the MeshFilter's mesh (its bounds come from it); draws nothing.
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
        internal override Bounds? LimitesLocales()
        {
            MeshFilter f = GetComponent<MeshFilter>();
            if (f == null || f.sharedMesh == null) return null;
            return f.sharedMesh.bounds;
        }
    }
}
