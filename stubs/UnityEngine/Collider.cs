// Stand-in for Unity's Collider: enabled/isTrigger, world bounds from its shape and transform, ClosestPoint and Raycast against its shape.
namespace UnityEngine
{
    public class Collider : Component
    {
        private bool m_activo = true;

        public bool enabled
        {
            get { return m_activo; }
            set { m_activo = value; }
        }

        public bool isTrigger { get; set; }

        // Escala mayor del transform (las formas redondas crecen con ella, como en PhysX).
        internal float EscalaMayor()
        {
            Vector3 s = transform.lossyScale;
            return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }

        // Caja en mundo. Sin forma propia (colisionador base), un punto en la posición.
        public Bounds bounds { get { return LimitesMundo(); } }

        /// <summary>
        /// Disabled colliders and inactive objects still report their shape's box here, whereas
        /// Unity gives an empty box for them.
        /// </summary>
        internal virtual Bounds LimitesMundo() { return new Bounds(transform.position, Vector3.zero); }

        // Punto de la forma más cercano a "position" (el mismo punto si está dentro).
        public Vector3 ClosestPoint(Vector3 position) { return PuntoCercano(position); }

        internal virtual Vector3 PuntoCercano(Vector3 p) { return LimitesMundo().ClosestPoint(p); }

        // Entrada del rayo en la forma (t a lo largo de la dirección normalizada), sin contar si el origen está dentro.
        internal virtual bool Cortar(Ray ray, float radioExtra, out float t, out Vector3 normal)
        {
            Bounds b = LimitesMundo();
            b.Expand(radioExtra * 2f);
            normal = -ray.direction;
            if (b.Contains(ray.origin)) { t = 0f; return false; }
            return b.IntersectRay(ray, out t);
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            if (!m_activo || !gameObject.activeInHierarchy) return false;
            if (!Cortar(ray, 0f, out float t, out Vector3 n) || t > maxDistance) return false;
            hitInfo = new RaycastHit(this, ray.GetPoint(t), n, t);
            return true;
        }
    }
}
