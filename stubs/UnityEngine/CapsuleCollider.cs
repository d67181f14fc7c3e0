// Stand-in for Unity's CapsuleCollider: center, radius, height and axis direction in local space, scaled by the transform.
namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0 = X, 1 = Y, 2 = Z.
        public int direction { get; set; } = 1;

        // Segmento central y radio en mundo.
        internal void Segmento(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 eje = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            Vector3 s = transform.lossyScale;
            float sEje = Mathf.Abs(direction == 0 ? s.x : direction == 2 ? s.z : s.y);
            float sRadio = direction == 0 ? Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))
                : direction == 2 ? Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y))
                : Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            r = radius * sRadio;
            float mitad = Mathf.Max(0f, height * sEje * 0.5f - r);
            Vector3 c = transform.TransformPoint(center);
            Vector3 dir = transform.rotation * eje;
            a = c - dir * mitad;
            b = c + dir * mitad;
        }

        internal override Bounds LimitesMundo()
        {
            Segmento(out Vector3 a, out Vector3 b, out float r);
            Bounds caja = new Bounds(a, Vector3.one * (2f * r));
            caja.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
            return caja;
        }

        internal override Vector3 PuntoCercano(Vector3 p)
        {
            Segmento(out Vector3 a, out Vector3 b, out float r);
            Vector3 q = Formas.PuntoEnSegmento(p, a, b);
            Vector3 d = p - q;
            if (d.sqrMagnitude <= r * r) return p;
            return q + d.normalized * r;
        }

        internal override bool Cortar(Ray ray, float radioExtra, out float t, out Vector3 normal)
        {
            Segmento(out Vector3 a, out Vector3 b, out float r);
            return Formas.RayoCapsula(ray, a, b, r + radioExtra, out t, out normal);
        }
    }
}
