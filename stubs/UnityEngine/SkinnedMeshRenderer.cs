// Stand-in for Unity's SkinnedMeshRenderer: mesh, bones, root bone and local bounds, kept as set; draws nothing.
namespace UnityEngine
{
    public class SkinnedMeshRenderer : Renderer
    {
        private Bounds? m_limitesLocales;

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public Bounds localBounds
        {
            get
            {
                if (m_limitesLocales.HasValue) return m_limitesLocales.Value;
                return sharedMesh != null ? sharedMesh.bounds : new Bounds();
            }
            set { m_limitesLocales = value; }
        }

        internal override Bounds? LimitesLocales()
        {
            if (m_limitesLocales == null && sharedMesh == null) return null;
            return localBounds;
        }

        // The stand-in has no skinning: the pose baked is the mesh as it stands.
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null || sharedMesh == null) return;
            mesh.Clear();
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.triangles = sharedMesh.triangles;
            mesh.bounds = sharedMesh.bounds;
        }

        internal override Transform TransformDeLimites() { return rootBone != null ? rootBone : transform; }
    }
}
