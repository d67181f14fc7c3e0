// The meshes of GameObject.CreatePrimitive (our own helper): Unity's primitive shapes and sizes, built from plain geometry.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Primitivas
    {
        private const int Lados = 16;

        internal static Mesh Malla(PrimitiveType tipo)
        {
            var m = new Mesh { name = tipo.ToString() };
            switch (tipo)
            {
                case PrimitiveType.Quad:
                    Poner(m, new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) },
                        new[] { 0, 3, 1, 3, 0, 2 });
                    break;
                case PrimitiveType.Plane:
                    Poner(m, new[] { new Vector3(-5f, 0f, -5f), new Vector3(5f, 0f, -5f), new Vector3(-5f, 0f, 5f), new Vector3(5f, 0f, 5f) },
                        new[] { 0, 2, 3, 0, 3, 1 });
                    break;
                case PrimitiveType.Cube:
                    var v = new List<Vector3>();
                    // Unity's cube has 24 vertices with hard edges. Here the 8 corners are shared,
                    // so RecalculateNormals blends each corner's three faces into one slanted
                    // normal.
                    for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
                    Poner(m, v.ToArray(), new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3 });
                    break;
                case PrimitiveType.Cylinder:
                    Torno(m, new List<Vector2> { new Vector2(0f, -1f), new Vector2(0.5f, -1f), new Vector2(0.5f, 1f), new Vector2(0f, 1f) });
                    break;
                case PrimitiveType.Capsule:
                    Torno(m, Arco(0.5f, -0.5f, 0.5f));
                    break;
                default:
                    Torno(m, Arco(0.5f, 0f, 0f));
                    break;
            }
            return m;
        }

        // A sphere's profile of that radius, its lower half centred at y = abajo and its upper half at y = arriba.
        private static List<Vector2> Arco(float radio, float abajo, float arriba)
        {
            var perfil = new List<Vector2>();
            for (int i = 0; i <= Lados / 2; i++)
            {
                float a = Mathf.PI * i / Lados - Mathf.PI / 2f;
                perfil.Add(new Vector2(radio * Mathf.Cos(a), abajo + radio * Mathf.Sin(a)));
            }
            for (int i = 0; i <= Lados / 2; i++)
            {
                float a = Mathf.PI * i / Lados;
                perfil.Add(new Vector2(radio * Mathf.Cos(a), arriba + radio * Mathf.Sin(a)));
            }
            return perfil;
        }

        // Turns a profile (distance from the Y axis, height) around the Y axis.
        private static void Torno(Mesh m, List<Vector2> perfil)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            foreach (Vector2 p in perfil)
                for (int j = 0; j < Lados; j++)
                {
                    float a = 2f * Mathf.PI * j / Lados;
                    v.Add(new Vector3(p.x * Mathf.Cos(a), p.y, p.x * Mathf.Sin(a)));
                }
            for (int i = 0; i + 1 < perfil.Count; i++)
                for (int j = 0; j < Lados; j++)
                {
                    int a = i * Lados + j, b = i * Lados + (j + 1) % Lados, c = a + Lados, d = b + Lados;
                    t.AddRange(new[] { a, c, d, a, d, b });
                }
            Poner(m, v.ToArray(), t.ToArray());
        }

        /// <summary>
        /// No UVs are set, while Unity's primitive meshes come with texture coordinates.
        /// </summary>
        private static void Poner(Mesh m, Vector3[] vertices, int[] triangulos)
        {
            m.vertices = vertices;
            m.triangles = triangulos;
            m.RecalculateNormals();
            m.RecalculateBounds();
        }
    }
}
