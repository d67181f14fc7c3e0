// Helper of the stand-in (not Unity API): carries a local box into world space through a matrix.
namespace UnityEngine
{
    internal static class Limites
    {
        public static Bounds AMundo(Bounds local, Matrix4x4 m)
        {
            Vector3 c = local.center, e = local.extents;
            Bounds b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 esquina = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                b.Encapsulate(m.MultiplyPoint3x4(esquina));
            }
            return b;
        }
    }
}
