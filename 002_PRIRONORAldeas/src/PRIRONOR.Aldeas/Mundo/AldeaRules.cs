using System.Collections.Generic;
using PRIRONOR.Core.Planos;
using UnityEngine;

namespace PRIRONOR.Aldeas.Mundo
{
    /// <summary>
    /// Reglas cableadas de las aldeas: rejilla de celdas, zona elegida y
    /// plano generado de la plaza.
    /// </summary>
    public static class AldeaRules
    {
        public const string PlanoCasaGranjero = "aldea_casa_granjero";
        public const string PlanoCasaLenador = "aldea_casa_lenador";
        public const string PlanoPoblado = "aldea_poblado";

        /// <summary>Zonas por eje de celda (16² = 256 candidatas).</summary>
        public const int ZonasPorCelda = 16;
        /// <summary>1 cada N celdas en promedio.</summary>
        public const int UnaDeCada = 4;

        public const string PrefabAldeano = "MT_Aldeano";

        // Plaza + huerto, offsets relativos al centro (hoguera en 0,0 = anclor).
        private static readonly Pieza[] ElementosPlazaYHuerto =
        {
            new Pieza { Prefab = "fire_pit", X = 0f, Z = 0f, RotY = 0f },
            new Pieza { Prefab = "wood_bench", X = -2.5f, Z = 0f, RotY = 90f },
            new Pieza { Prefab = "wood_bench", X = 2.5f, Z = 0f, RotY = 270f },
            new Pieza { Prefab = "wood_bench", X = 0f, Z = -2.5f, RotY = 0f },
            new Pieza { Prefab = "piece_groundtorch_wood", X = -3.5f, Z = -3.5f, RotY = 45f },
            new Pieza { Prefab = "piece_groundtorch_wood", X = 3.5f, Z = -3.5f, RotY = 315f },

            // Huerto vallado.
            new Pieza { Prefab = "wood_fence", X = 10f, Z = 6f }, new Pieza { Prefab = "wood_fence", X = 13f, Z = 6f }, new Pieza { Prefab = "wood_fence", X = 16f, Z = 6f },
            new Pieza { Prefab = "wood_fence", X = 10f, Z = 12f }, new Pieza { Prefab = "wood_fence", X = 13f, Z = 12f }, new Pieza { Prefab = "wood_fence", X = 16f, Z = 12f },
            new Pieza { Prefab = "wood_fence", X = 9f, Z = 8f, RotY = 90f }, new Pieza { Prefab = "wood_fence", X = 9f, Z = 10f, RotY = 90f },
            new Pieza { Prefab = "wood_fence", X = 17f, Z = 8f, RotY = 90f }, new Pieza { Prefab = "wood_fence", X = 17f, Z = 10f, RotY = 90f },
            new Pieza { Prefab = "Pickable_Carrot", X = 11.5f, Z = 8f }, new Pieza { Prefab = "Pickable_Carrot", X = 13.5f, Z = 8f }, new Pieza { Prefab = "Pickable_Carrot", X = 15.5f, Z = 8f },
            new Pieza { Prefab = "Pickable_Turnip", X = 11.5f, Z = 10f }, new Pieza { Prefab = "Pickable_Turnip", X = 13.5f, Z = 10f }, new Pieza { Prefab = "Pickable_Turnip", X = 15.5f, Z = 10f },

            // Taller con pilas de madera.
            new Pieza { Prefab = "wood_stack", X = -10f, Z = 6f }, new Pieza { Prefab = "wood_stack", X = -12f, Z = 6f },
            new Pieza { Prefab = "piece_logbench", X = -11f, Z = 4f },
        };

        /// <summary>Si la celda tiene aldea (determinista por mundo).</summary>
        public static bool TieneAldea(long mundo, int cx, int cy)
        {
            if (cx == 0 && cy == 0) { return false; } // hub: cerca de spawn, no aldea
            return CeldasRules.Toca(mundo, cx, cy, 7, UnaDeCada);
        }

        /// <summary>Zona elegida dentro de la celda.</summary>
        public static void ZonaElegida(long mundo, int cx, int cy, out int zx, out int zy)
        {
            CeldasRules.Zona(mundo, cx, cy, 8, ZonasPorCelda, 2, out zx, out zy);
        }

        public static string ClaveCelda(int cx, int cy) => $"mt_aldea_c_{cx}_{cy}";

        /// <summary>Plano generado de la plaza (para registrarlo como Embedded).</summary>
        public static List<PiezaPlano> GenerarPlaza()
        {
            List<PiezaPlano> piezas = new List<PiezaPlano>();
            for (int i = 0; i < ElementosPlazaYHuerto.Length; i++)
            {
                Pieza x = ElementosPlazaYHuerto[i];
                Quaternion giro = Quaternion.Euler(0f, x.RotY, 0f); // PiezaPlano lleva un cuaternión, no grados
                piezas.Add(new PiezaPlano
                {
                    Nombre = x.Prefab,
                    Px = x.X,
                    Py = 0f,
                    Pz = x.Z,
                    Ry = giro.y,
                    Rw = giro.w,
                    Sx = 1f, Sy = 1f, Sz = 1f
                });
            }
            return piezas;
        }

        private struct Pieza { public string Prefab; public float X, Z, RotY; }
    }
}
