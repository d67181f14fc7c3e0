// Stand-in for Unity's Physics: queries (rays, sphere casts, overlaps, capsule checks) over the live colliders, honouring layer masks and triggers. No simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static bool queriesHitTriggers { get; set; } = true;

        private static readonly HashSet<long> s_ignorados = new HashSet<long>();

        // Los colisionadores que cuentan: habilitados, en objetos activos, en la máscara, y triggers según la consulta.
        private static List<Collider> Candidatos(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var r = new List<Collider>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                r.Add(c);
            }
            return r;
        }

        // Todos los impactos del rayo (o de la esfera de radio "radio" que avanza por él), del más cercano al más lejano.
        private static List<RaycastHit> Impactos(Ray ray, float radio, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var r = new List<RaycastHit>();
            if (ray.direction.sqrMagnitude < 1E-12f) return r;
            foreach (Collider c in Candidatos(layerMask, q))
            {
                if (!c.Cortar(ray, radio, out float t, out Vector3 n) || t > maxDistance) continue;
                r.Add(new RaycastHit(c, ray.GetPoint(t) - n * radio, n, t));
            }
            // Hits are sorted nearest first, so Raycast and SphereCast take element 0. Unity
            // leaves the order of RaycastAll and the NonAlloc results undefined, so code that
            // relies on this order can pass here and fail in Unity.
            r.Sort((a, b) => a.distance.CompareTo(b.distance));
            return r;
        }

        // ---- Raycast ----

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> l = Impactos(ray, 0f, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = l.Count > 0 ? l[0] : default(RaycastHit);
            return l.Count > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Impactos(ray, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastNonAlloc(new Ray(origin, direction), results, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Copiar(Impactos(ray, 0f, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        private static int Copiar(List<RaycastHit> l, RaycastHit[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(l.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = l[i];
            return n;
        }

        // ---- Linecast ----

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Linecast(start, end, out RaycastHit _, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        // ---- SphereCast ----

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SphereCast(new Ray(origin, direction), radius, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> l = Impactos(ray, Mathf.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = l.Count > 0 ? l[0] : default(RaycastHit);
            return l.Count > 0;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Copiar(Impactos(new Ray(origin, direction), Mathf.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction), results);
        }

        // ---- CapsuleCast ----

        // La cápsula (segmento point1-point2, radio) barrida en la dirección: el impacto más cercano de las esferas que la forman.
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            bool hay = false;
            float r = Mathf.Max(0f, radius);
            // Unity sweeps the true capsule, but this stub casts spheres at steps of about one
            // radius (at least 0.05) along the segment and keeps the nearest hit. For example, a
            // segment of length 2 with radius 0.5 gives 4 steps, so 5 spheres at 0, 0.5, 1, 1.5
            // and 2 along it.
            int pasos = Mathf.Max(1, Mathf.CeilToInt((point2 - point1).magnitude / Mathf.Max(0.05f, r)));
            for (int i = 0; i <= pasos; i++)
            {
                Vector3 o = Vector3.Lerp(point1, point2, (float)i / pasos);
                List<RaycastHit> l = Impactos(new Ray(o, direction), r, maxDistance, layerMask, queryTriggerInteraction);
                if (l.Count > 0 && (!hay || l[0].distance < hitInfo.distance))
                {
                    hitInfo = l[0];
                    hay = true;
                }
            }
            return hay;
        }

        // ---- Overlap ----

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var r = new List<Collider>();
            foreach (Collider c in Candidatos(layerMask, queryTriggerInteraction))
                if ((c.PuntoCercano(position) - position).sqrMagnitude <= radius * radius) r.Add(c);
            return r.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null) return 0;
            Collider[] todos = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(todos.Length, results.Length);
            Array.Copy(todos, results, n);
            return n;
        }

        // ¿Toca la cápsula (segmento start-end, radio) algún colisionador? La distancia a una forma convexa es convexa
        // a lo largo del segmento: se busca su mínimo por sección áurea.
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider c in Candidatos(layerMask, queryTriggerInteraction))
                if (DistanciaSegmento(c, start, end) <= radius) return true;
            return false;
        }

        private static float DistanciaSegmento(Collider c, Vector3 a, Vector3 b)
        {
            Func<float, float> f = s =>
            {
                Vector3 p = Vector3.LerpUnclamped(a, b, s);
                return (c.PuntoCercano(p) - p).magnitude;
            };
            float lo = 0f, hi = 1f;
            const float k = 0.618034f;
            float x1 = hi - k * (hi - lo), x2 = lo + k * (hi - lo);
            float f1 = f(x1), f2 = f(x2);
            for (int i = 0; i < 40 && hi - lo > 1E-05f; i++)
            {
                if (f1 > f2) { lo = x1; x1 = x2; f1 = f2; x2 = lo + k * (hi - lo); f2 = f(x2); }
                else { hi = x2; x2 = x1; f2 = f1; x1 = hi - k * (hi - lo); f1 = f(x1); }
            }
            return Mathf.Min(Mathf.Min(f(0f), f(1f)), Mathf.Min(f1, f2));
        }

        // ---- Sin simulación: lo que se pide se guarda ----

        private static long Par(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            if (x > y) { int t = x; x = y; y = t; }
            return ((long)x << 32) ^ (uint)y;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 is null || collider2 is null) return;
            // This only records the pair, keyed by the two instance IDs in ascending order so both
            // argument orders match. Nothing here reads the set, while in Unity the pair stops
            // colliding in the simulation.
            if (ignore) s_ignorados.Add(Par(collider1, collider2));
            else s_ignorados.Remove(Par(collider1, collider2));
        }

        // Las consultas leen los transforms en vivo: no hay nada que sincronizar.
        public static void SyncTransforms() { }
    }
}
