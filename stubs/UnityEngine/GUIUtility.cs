// Stand-in for Unity's GUIUtility: GUI-to-screen points, rotating GUI.matrix around a pivot, control ids.
namespace UnityEngine
{
    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }

        public static int hotControl { get; set; }

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) { return GUI.LocalAPantalla(guiPoint); }

        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) { return GUI.PantallaALocal(screenPoint); }

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Matrix4x4 mat = GUI.matrix;
            GUI.matrix = Matrix4x4.identity;
            Vector2 p = GUI.LocalAPantalla(pivotPoint);
            var punto = new Vector3(p.x, p.y, 0f);
            Matrix4x4 giro = Matrix4x4.TRS(punto, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-punto, Quaternion.identity, Vector3.one);
            GUI.matrix = giro * mat;
        }
    }
}
