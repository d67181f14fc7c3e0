/*
 * Pure predicates over plain values: which temporary "sfx_" effects can be ignored, when travel
 * protection holds, and when an unloaded far-off position should be recovered.
 */
namespace PRIRONOR.Core
{
    // Reglas puras y testeables del viaje.
    public static class ViajeRules
    {
        public static bool EfectoIgnorable(string nombre, bool destruccionTemporal)
            => destruccionTemporal && nombre != null && nombre.StartsWith("sfx_", System.StringComparison.Ordinal);

        public static bool Protegido(bool viajando, bool viajeRegistrado, float visibleDesde, float ahora)
            => viajando || (viajeRegistrado && (visibleDesde < 0f || ahora - visibleDesde < 1f));

        /// <summary>
        /// 25600 is 160 squared, so recovery needs a finite distance over 160 units.
        /// </summary>
        public static bool RecuperarAusente(bool posicionValida, bool cargado, float distanciaCuadrada)
            => posicionValida && !cargado && !float.IsNaN(distanciaCuadrada) && !float.IsInfinity(distanciaCuadrada) && distanciaCuadrada > 25600f;
    }
}
