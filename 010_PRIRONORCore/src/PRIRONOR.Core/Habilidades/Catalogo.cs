using System.Collections.Generic;

namespace PRIRONOR.Core.Habilidades
{
    /// <summary>
    /// El catálogo de todas las habilidades de los mods de MT instalados (lo lista
    /// <c>mt_habilidades</c> y se precargan sus iconos). Una por código: registrar otra
    /// con el mismo código la sustituye.
    /// </summary>
    public static class Catalogo
    {
        private static readonly List<Habilidad> Lista = new List<Habilidad>();

        /// <summary>Todas las registradas, en orden de registro.</summary>
        public static IReadOnlyList<Habilidad> Todas => Lista;

        public static void Registrar(Habilidad h)
        {
            // Null is ignored.
            if (h == null) return;
            string codigo = h.Codigo;
            // Matches by reference or by code and replaces in place, so a re-registered ability
            // keeps its original position.
            int i = Lista.FindIndex(x => ReferenceEquals(x, h) || x.Codigo == codigo);
            if (i >= 0) Lista[i] = h;
            else Lista.Add(h);
        }

        public static void Registrar(IEnumerable<Habilidad> habilidades)
        {
            if (habilidades == null) return;
            foreach (Habilidad h in habilidades) Registrar(h);
        }
    }
}
