// Stand-in for Unity's Mesh: keeps vertices, triangles per submesh, normals, uv, colours, skinning data, bounds and index format.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normales = new Vector3[0];
        private Vector4[] m_tangentes = new Vector4[0];
        private Vector2[] m_uv = new Vector2[0];
        private Vector2[] m_uv2 = new Vector2[0];
        private Color[] m_colores = new Color[0];
        private BoneWeight[] m_pesos = new BoneWeight[0];
        private Matrix4x4[] m_bindposes = new Matrix4x4[0];
        // Las listas y arreglos se sustituyen enteros, nunca se tocan en sitio: una copia por Instantiate no comparte cambios.
        private List<int[]> m_submallas = new List<int[]> { new int[0] };
        private Bounds m_limites;

        public Mesh() { }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        /// <summary>
        /// Always readable here; in Unity a mesh imported without Read/Write enabled reports false
        /// and refuses CPU access to its data.
        /// </summary>
        public bool isReadable { get { return true; } }
        /// <summary>
        /// Blend shapes are not kept in this stub, so the count is fixed at 0, unlike Unity's
        /// meshes, which keep theirs.
        /// </summary>
        public int blendShapeCount { get { return 0; } }

        // No blend shapes here: every index is out of range, as Unity reports it.
        public string GetBlendShapeName(int shapeIndex)
        {
            throw new System.ArgumentOutOfRangeException(nameof(shapeIndex));
        }
        public int vertexCount { get { return m_vertices.Length; } }

        public Bounds bounds
        {
            get { return m_limites; }
            set { m_limites = value; }
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])m_vertices.Clone(); }
            set
            {
                // Neither existing triangle indices nor indexFormat are checked against the new
                // vertex count here; Unity logs an error when the array is smaller than the
                // triangles reference or has more than 65535 vertices with UInt16 indices.
                m_vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                RecalculateBounds();
            }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])m_normales.Clone(); }
            set { m_normales = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector4[] tangents
        {
            get { return (Vector4[])m_tangentes.Clone(); }
            set { m_tangentes = value != null ? (Vector4[])value.Clone() : new Vector4[0]; }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])m_uv.Clone(); }
            set { m_uv = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        }

        public Vector2[] uv2
        {
            get { return (Vector2[])m_uv2.Clone(); }
            set { m_uv2 = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        }

        public Color[] colors
        {
            get { return (Color[])m_colores.Clone(); }
            set { m_colores = value != null ? (Color[])value.Clone() : new Color[0]; }
        }

        public BoneWeight[] boneWeights
        {
            get { return (BoneWeight[])m_pesos.Clone(); }
            set { m_pesos = value != null ? (BoneWeight[])value.Clone() : new BoneWeight[0]; }
        }

        public Matrix4x4[] bindposes
        {
            get { return (Matrix4x4[])m_bindposes.Clone(); }
            set { m_bindposes = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0]; }
        }

        public int subMeshCount
        {
            get { return m_submallas.Count; }
            set
            {
                if (value < 0) value = 0;
                m_submallas = new List<int[]>(m_submallas);
                while (m_submallas.Count < value) m_submallas.Add(new int[0]);
                if (m_submallas.Count > value) m_submallas.RemoveRange(value, m_submallas.Count - value);
            }
        }

        // Todos los triángulos de todas las submallas (al asignar, queda una sola submalla).
        public int[] triangles
        {
            get
            {
                var todos = new List<int>();
                foreach (int[] s in m_submallas) todos.AddRange(s);
                return todos.ToArray();
            }
            set
            {
                ComprobarIndices(value);
                m_submallas = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] };
                RecalculateBounds();
            }
        }

        private void ComprobarIndices(IList<int> indices)
        {
            if (indices == null) return;
            if (indices.Count % 3 != 0) throw new ArgumentException("Mesh: triangle index count must be a multiple of 3");
            foreach (int i in indices)
                if (i < 0 || i >= m_vertices.Length)
                    throw new ArgumentException("Mesh: some indices are referencing out of bounds vertices (" + i + " of " + m_vertices.Length + ")");
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= m_submallas.Count) throw new IndexOutOfRangeException("Mesh.GetTriangles: submesh index out of bounds");
            return (int[])m_submallas[submesh].Clone();
        }

        public void SetTriangles(int[] triangles, int submesh) { SetTriangles(triangles, submesh, true); }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= m_submallas.Count) throw new IndexOutOfRangeException("Mesh.SetTriangles: submesh index out of bounds");
            ComprobarIndices(triangles);
            m_submallas = new List<int[]>(m_submallas);
            m_submallas[submesh] = triangles != null ? (int[])triangles.Clone() : new int[0];
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh) { SetTriangles(triangles?.ToArray(), submesh, true); }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices?.ToArray(); }

        public void SetNormals(List<Vector3> inNormals) { normals = inNormals?.ToArray(); }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Only channels 0 and 1 are kept and any other channel is ignored, while Unity
            // supports UV channels 0 to 7.
            if (channel == 0) uv = uvs?.ToArray();
            else if (channel == 1) uv2 = uvs?.ToArray();
        }

        public void Clear()
        {
            m_vertices = new Vector3[0];
            m_normales = new Vector3[0];
            m_tangentes = new Vector4[0];
            m_uv = new Vector2[0];
            m_uv2 = new Vector2[0];
            m_colores = new Color[0];
            m_pesos = new BoneWeight[0];
            m_submallas = new List<int[]> { new int[0] };
            m_limites = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                m_limites = new Bounds();
                return;
            }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (Vector3 v in m_vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            Bounds b = new Bounds();
            b.SetMinMax(min, max);
            m_limites = b;
        }

        // Normal por vértice: suma de las normales (sin normalizar, ponderadas por área) de sus triángulos.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (int[] s in m_submallas)
            {
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 a = m_vertices[s[i]], b = m_vertices[s[i + 1]], c = m_vertices[s[i + 2]];
                    Vector3 cara = Vector3.Cross(b - a, c - a);
                    n[s[i]] += cara;
                    n[s[i + 1]] += cara;
                    n[s[i + 2]] += cara;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normales = n;
        }

        // Tangentes a partir de las uv (método de Lengyel), w = signo de la bitangente.
        public void RecalculateTangents()
        {
            int nv = m_vertices.Length;
            if (m_uv.Length != nv || m_normales.Length != nv)
            {
                m_tangentes = new Vector4[nv];
                return;
            }
            var tan1 = new Vector3[nv];
            var tan2 = new Vector3[nv];
            foreach (int[] s in m_submallas)
            {
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    int i1 = s[i], i2 = s[i + 1], i3 = s[i + 2];
                    Vector3 v1 = m_vertices[i1], v2 = m_vertices[i2], v3 = m_vertices[i3];
                    Vector2 w1 = m_uv[i1], w2 = m_uv[i2], w3 = m_uv[i3];
                    float x1 = v2.x - v1.x, x2 = v3.x - v1.x, y1 = v2.y - v1.y, y2 = v3.y - v1.y, z1 = v2.z - v1.z, z2 = v3.z - v1.z;
                    float s1 = w2.x - w1.x, s2 = w3.x - w1.x, t1 = w2.y - w1.y, t2 = w3.y - w1.y;
                    float d = s1 * t2 - s2 * t1;
                    float r = Math.Abs(d) < 1E-12f ? 0f : 1f / d;
                    Vector3 sdir = new Vector3((t2 * x1 - t1 * x2) * r, (t2 * y1 - t1 * y2) * r, (t2 * z1 - t1 * z2) * r);
                    Vector3 tdir = new Vector3((s1 * x2 - s2 * x1) * r, (s1 * y2 - s2 * y1) * r, (s1 * z2 - s2 * z1) * r);
                    tan1[i1] += sdir; tan1[i2] += sdir; tan1[i3] += sdir;
                    tan2[i1] += tdir; tan2[i2] += tdir; tan2[i3] += tdir;
                }
            }
            var t = new Vector4[nv];
            for (int i = 0; i < nv; i++)
            {
                Vector3 n = m_normales[i];
                Vector3 tg = (tan1[i] - n * Vector3.Dot(n, tan1[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, tan1[i]), tan2[i]) < 0f ? -1f : 1f;
                t[i] = new Vector4(tg.x, tg.y, tg.z, w);
            }
            m_tangentes = t;
        }
    }
}
