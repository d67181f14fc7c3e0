// Stand-in for Unity's SphereCollider: center and radius in local space, scaled by the transform.
namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal Vector3 CentroMundo() { return transform.TransformPoint(center); }
        internal float RadioMundo() { return radius * EscalaMayor(); }

        internal override Bounds LimitesMundo()
        {
            float r = RadioMundo();
            return new Bounds(CentroMundo(), Vector3.one * (2f * r));
        }

        internal override Vector3 PuntoCercano(Vector3 p)
        {
            Vector3 c = CentroMundo();
            float r = RadioMundo();
            Vector3 d = p - c;
            if (d.sqrMagnitude <= r * r) return p;
            return c + d.normalized * r;
        }

        internal override bool Cortar(Ray ray, float radioExtra, out float t, out Vector3 normal)
        {
            Vector3 c = CentroMundo();
            return Formas.RayoEsfera(ray, c, RadioMundo() + radioExtra, out t, out normal);
        }
    }
}
