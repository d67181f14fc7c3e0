namespace PRIRONOR.Core
{
    /// <summary>
    /// Fórmulas completas y válidas para cualquier ritmo mayor o igual a 1.
    /// </summary>
    public static class RitmoRules
    {
        public static float Crecimiento(int m) => m;
        /// <summary>
        /// +50% por nivel de ritmo por encima de 1.
        /// 1×/2×/3×/4×/5× → ×1/×1,5/×2/×2,5/×3.
        /// </summary>
        public static float Comodidad(int m) => 1f + (m - 1) * 0.5f;
        public static float Poder(int m) => 1f + (m - 1) * 0.2f;
        public static float PoderDano(int m) => 1f + (m - 1) * 0.1f;
    }
}
