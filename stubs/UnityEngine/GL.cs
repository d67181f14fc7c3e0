// Stand-in for Unity's GL immediate mode: keeps the matrix stack, the current colour and the vertices of the open primitive; draws nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GL
    {
        public const int TRIANGLES = 4;

        private static Matrix4x4 s_proyeccion = Matrix4x4.identity;
        private static Matrix4x4 s_modelo = Matrix4x4.identity;
        private static readonly Stack<Matrix4x4[]> s_pila = new Stack<Matrix4x4[]>();
        private static readonly List<Vector3> s_vertices = new List<Vector3>();
        private static Color s_color = UnityEngine.Color.white;
        private static int s_modo = -1;

        // Sin GPU no hay convención de plataforma que ajustar: la proyección queda como viene.
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            return proj;
        }

        public static void PushMatrix() { s_pila.Push(new[] { s_proyeccion, s_modelo }); }

        public static void PopMatrix()
        {
            if (s_pila.Count == 0) return;
            Matrix4x4[] m = s_pila.Pop();
            s_proyeccion = m[0];
            s_modelo = m[1];
        }

        // Coordenadas de píxel: (0,0) abajo a la izquierda hasta (Screen.width, Screen.height).
        public static void LoadPixelMatrix() { LoadPixelMatrix(0f, Screen.width, 0f, Screen.height); }

        public static void LoadPixelMatrix(float left, float right, float bottom, float top)
        {
            s_proyeccion = Matrix4x4.Ortho(left, right, bottom, top, -1f, 100f);
            s_modelo = Matrix4x4.identity;
        }

        public static void Begin(int mode)
        {
            s_modo = mode;
            s_vertices.Clear();
        }

        public static void Color(Color c) { s_color = c; }

        public static void Vertex3(float x, float y, float z)
        {
            if (s_modo < 0) return;
            s_vertices.Add(new Vector3(x, y, z));
        }

        public static void End()
        {
            // The vertices are dropped; Unity would draw the primitive here.
            s_modo = -1;
            s_vertices.Clear();
        }
    }
}
