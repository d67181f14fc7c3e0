// Helper of the stand-in (not Unity API): ray and point tests against the collider shapes.
namespace UnityEngine
{
    internal static class Formas
    {
        public static Vector3 PuntoEnSegmento(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l2 = ab.sqrMagnitude;
            if (l2 < 1E-12f) return a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
            return a + ab * t;
        }

        // Entrada del rayo (dirección normalizada) en la esfera; false si el origen está dentro o no la toca.
        public static bool RayoEsfera(Ray ray, Vector3 c, float r, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Vector3 oc = ray.origin - c;
            float cc = oc.sqrMagnitude - r * r;
            if (cc <= 0f) return false;
            float b = Vector3.Dot(oc, ray.direction);
            float h = b * b - cc;
            if (h < 0f) return false;
            t = -b - Mathf.Sqrt(h);
            if (t < 0f) return false;
            normal = (ray.GetPoint(t) - c).normalized;
            return true;
        }

        // Cápsula = cilindro del segmento + esferas en los extremos: la entrada más cercana de las tres.
        public static bool RayoCapsula(Ray ray, Vector3 a, Vector3 b, float r, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Vector3 o = ray.origin, d = ray.direction;
            if ((o - PuntoEnSegmento(o, a, b)).sqrMagnitude <= r * r) return false;
            float mejor = float.PositiveInfinity;
            Vector3 ba = b - a;
            float baba = Vector3.Dot(ba, ba);
            if (baba > 1E-12f)
            {
                Vector3 oa = o - a;
                float bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
                float qa = baba - bard * bard;
                float qb = baba * rdoa - baoa * bard;
                float qc = baba * oaoa - baoa * baoa - r * r * baba;
                float h = qb * qb - qa * qc;
                if (qa > 1E-9f && h >= 0f)
                {
                    float tc = (-qb - Mathf.Sqrt(h)) / qa;
                    float y = baoa + tc * bard;
                    if (tc >= 0f && y > 0f && y < baba) mejor = tc;
                }
            }
            if (RayoEsfera(ray, a, r, out float ta, out Vector3 _) && ta < mejor) mejor = ta;
            if (RayoEsfera(ray, b, r, out float tb, out Vector3 _) && tb < mejor) mejor = tb;
            if (float.IsPositiveInfinity(mejor)) return false;
            t = mejor;
            Vector3 p = ray.GetPoint(t);
            normal = (p - PuntoEnSegmento(p, a, b)).normalized;
            return true;
        }

        // Rayo contra caja alineada en los ejes locales "t" (o, d ya en esos ejes; t es el mismo que en mundo).
        public static bool RayoCaja(Vector3 o, Vector3 d, Bounds caja, Transform tr, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            if (caja.Contains(o)) return false;
            Vector3 mn = caja.min, mx = caja.max;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int eje = -1;
            float signo = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1E-12f)
                {
                    if (o[i] < mn[i] || o[i] > mx[i]) return false;
                    continue;
                }
                float t1 = (mn[i] - o[i]) / d[i], t2 = (mx[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; s = 1f; }
                if (t1 > tmin) { tmin = t1; eje = i; signo = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (eje < 0 || tmin < 0f) return false;
            t = tmin;
            Vector3 nl = Vector3.zero;
            nl[eje] = signo;
            normal = tr.TransformDirection(nl).normalized;
            return true;
        }

        // Möller–Trumbore, solo caras delanteras (en Unity, las de giro horario vistas de frente).
        public static bool RayoTriangulo(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t, out Vector3 normal)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a;
            normal = Vector3.Cross(e1, e2);
            if (Vector3.Dot(d, normal) >= 0f) return false;
            Vector3 p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Mathf.Abs(det) < 1E-12f) return false;
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            normal = normal.normalized;
            return t >= 0f;
        }
    }
}
