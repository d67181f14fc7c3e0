/*
 * Global static VFX counters and a display flag, zero or false until set.
 */
namespace PRIRONOR.Core.Vfx
{
    public static class Perf
    {
        public static int VfxActivos, VfxLibres, VfxCreados, VfxReusados;
        public static bool Mostrar;
    }
}
