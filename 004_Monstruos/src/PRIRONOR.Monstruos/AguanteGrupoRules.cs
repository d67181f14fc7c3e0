/*
 * Damage multiplier 1/(1 + p·n) with n capped at tope: 3 nearby, 0.1 each, gives ≈0.77.
 */
using System;

namespace PRIRONOR.Monstruos
{
    public static class AguanteGrupoRules
    {
        public static float Factor(int companeros, float porCompanero, int tope)
        {
            var n = Math.Max(0, Math.Min(companeros, Math.Max(0, tope)));
            var p = Math.Max(0f, porCompanero);
            return 1f / (1f + p * n);
        }
    }
}
