// Stand-in for Unity's BoxCollider: center and size in local space, turned and scaled by the transform.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LimitesMundo()
        {
            return Limites.AMundo(new Bounds(center, size), transform.localToWorldMatrix);
        }

        internal override Vector3 PuntoCercano(Vector3 p)
        {
            Vector3 local = transform.InverseTransformPoint(p);
            Bounds caja = new Bounds(center, size);
            if (caja.Contains(local)) return p;
            return transform.TransformPoint(caja.ClosestPoint(local));
        }

        internal override bool Cortar(Ray ray, float radioExtra, out float t, out Vector3 normal)
        {
            // En ejes de la caja la recta sigue siendo recta y t no cambia (transformación afín).
            Vector3 o = transform.InverseTransformPoint(ray.origin);
            Vector3 d = transform.InverseTransformPoint(ray.origin + ray.direction) - o;
            Bounds caja = new Bounds(center, size);
            if (radioExtra > 0f)
            {
                float k = radioExtra / Mathf.Max(1E-06f, EscalaMenor());
                caja.Expand(2f * k);
            }
            return Formas.RayoCaja(o, d, caja, transform, out t, out normal);
        }

        private float EscalaMenor()
        {
            Vector3 s = transform.lossyScale;
            return Mathf.Min(Mathf.Abs(s.x), Mathf.Min(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }
    }
}
