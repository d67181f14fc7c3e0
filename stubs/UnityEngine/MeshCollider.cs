// Stand-in for Unity's MeshCollider: a mesh in local space; rays hit its front-facing triangles.
namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override Bounds LimitesMundo()
        {
            if (sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
            return Limites.AMundo(sharedMesh.bounds, transform.localToWorldMatrix);
        }

        internal override bool Cortar(Ray ray, float radioExtra, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = -ray.direction;
            if (sharedMesh == null) return false;
            // A ray with extra radius against a concave mesh takes the base Collider test here,
            // not the triangles, while Unity sweeps such casts against the mesh's triangles.
            if (radioExtra > 0f || convex) return base.Cortar(ray, radioExtra, out t, out normal);
            Vector3 o = transform.InverseTransformPoint(ray.origin);
            Vector3 d = transform.InverseTransformPoint(ray.origin + ray.direction) - o;
            Vector3[] v = sharedMesh.vertices;
            int[] tri = sharedMesh.triangles;
            float mejor = float.PositiveInfinity;
            Vector3 nMejor = Vector3.zero;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                if (Formas.RayoTriangulo(o, d, v[tri[i]], v[tri[i + 1]], v[tri[i + 2]], out float ti, out Vector3 ni) && ti < mejor)
                {
                    mejor = ti;
                    nMejor = ni;
                }
            }
            if (float.IsPositiveInfinity(mejor)) return false;
            t = mejor;
            normal = transform.TransformDirection(nMejor).normalized;
            return true;
        }
    }
}
