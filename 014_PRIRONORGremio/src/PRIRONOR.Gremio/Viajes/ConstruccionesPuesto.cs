using System;
using System.Collections.Generic;
using System.Reflection;
using PRIRONOR.Core.Planos;

namespace PRIRONOR.Gremio.Viajes {
    /// <summary>Construcciones del avance del puesto: blueprints del catálogo
    /// <c>PlanosPuestos</c>, repartidos por nivel: cabaña (1), casa de dos plantas o
    /// puestos de mercado (2), salón (3).</summary>
    public static class ConstruccionesPuesto {
        static readonly CatalogoPlanos Catalogo = new CatalogoPlanos(typeof(ConstruccionesPuesto).Assembly,
            "PlanosPuestos", "puestos");

        /// <summary>
        /// The index is the upgrade number n. A blueprint belongs to a level when its lowercase
        /// name contains one of the words, so both "casa" and "mercado" blueprints serve upgrade 1.
        /// </summary>
        static readonly string[][] Niveles = {
            new[] {"cabana"},
            new[] {"casa", "mercado"},
            new[] {"salon"}
        };

        public static int Cuantas { get { return Catalogo.Cuantos; } }

        /// <summary>Plano de la mejora <paramref name="n"/> (0 cabaña, 1 casa, 2 salón),
        /// elegido entre los de su nivel (o entre todos si el nivel no tiene ninguno).</summary>
        public static List<PiezaPlano> ParaMejora(long mundo, float x, float z, int n) {
            List<string> nombres = Catalogo.Nombres();
            List<int> candidatas = new List<int>();
            if (n < Niveles.Length) {
                for (int i = 0; i < nombres.Count; i++) {
                    if (DelNivel(nombres[i], Niveles[n])) candidatas.Add(i);
                }
            }
            // When n is past the last level, or no name matches, every blueprint becomes a
            // candidate. With an empty catalogue the list stays empty.
            if (candidatas.Count == 0) for (int i = 0; i < nombres.Count; i++) candidatas.Add(i);
            int pos = CirculosRules.Mejora(mundo, x, z, n, candidatas.Count);
            // A negative position gives null, and ConstruirMejora treats null as nothing to build.
            return pos >= 0 ? Catalogo.Cargar(candidatas[pos]) : null;
        }

        static bool DelNivel(string nombre, string[] palabras) {
            string n = nombre.ToLowerInvariant();
            foreach (string p in palabras) if (n.Contains(p)) return true;
            return false;
        }
    }
}
