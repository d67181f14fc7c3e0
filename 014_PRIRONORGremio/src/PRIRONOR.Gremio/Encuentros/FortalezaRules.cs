using System.Collections.Generic;
using PRIRONOR.Core.Planos;
using PRIRONOR.Gremio.Mundo;

namespace PRIRONOR.Gremio.Encuentros
{
    /// <summary>
    /// Guaridas de bandidos sobre el terreno: un caudillo (S hecho y derecho) y sus leales.
    /// </summary>
    public static class FortalezaRules
    {
        // Dos tipos de guarida hechos con piezas de Valheim.
        public const string PlanoCampamento = "campamento_bandido";
        public const string PlanoFortaleza = "fortaleza_bandida";

        public enum Tipo { Campamento, Fortaleza }

        // Una celda de cada cuatro tiene guarida; en biomas duros salen más fortalezas.
        public const int UnaDeCada = 4;
        public const double ProbFortaleza = 0.45;
        public const double ProbFortalezaAlta = 0.70;

        // El jefe de la guarida es S hecho y derecho.
        public const int RangoCaudillo = 6;
        // El señor de la guarida se pone mejor que el rango del bioma.
        public const int EquipoCaudilloExtra = 2;
        public const int NivelCaudillo = 3;

        public const float RadioGuardia = 24f;

        // Nadie a menos de esto para que otra banda retome la guarida.
        public const float RadioJugadorCerca = 60f;
        public const float RadioVigilar = 6f;

        // Sales de CeldasRules para la celda, la zona y el tipo.
        private const int SalCelda = 21;
        private const int SalZona = 22;
        private const int SalTipo = 23;

        private const int Margen = 1;

        public const float AnchoEmpalizada = 2f;

        // Estandartes propios, uno por tipo de guarida.
        public const string Estandarte = "MT_EstandarteBandido";
        public const string EstandarteFortaleza = "MT_EstandarteBandidoFortaleza";

        /// <summary>
        /// The row index is the biome rank, 0-6. Ranks outside that range use the nearest row (see
        /// Tesoro).
        /// </summary>
        private static readonly string[][] TesorosRango =
        {
            new[] { "Amber" },
            new[] { "Amber", "AmberPearl" },
            new[] { "Amber", "AmberPearl", "Ruby" },
            new[] { "AmberPearl", "Ruby", "SilverNecklace" },
            new[] { "Ruby", "SilverNecklace" },
            new[] { "Ruby", "SilverNecklace" },
            new[] { "SilverNecklace", "Ruby" },
        };

        /// <summary>¿La celda tiene guarida? Nunca la del origen ni una con campamento.</summary>
        public static bool TieneGuarida(long mundo, int cx, int cy)
        {
            // The origin cell never has a stronghold, and a cell with a camp never has one. The 4
            // passed here is the one-in-four roll.
            return (cx != 0 || cy != 0)
                && !CampamentoRules.TieneCampamento(mundo, cx, cy)
                && CeldasRules.Toca(mundo, cx, cy, SalCelda, 4);
        }

        /// <summary>Zona de la celda donde va la guarida.</summary>
        public static void ZonaElegida(long mundo, int cx, int cy, out int zx, out int zy)
        {
            CeldasRules.Zona(mundo, cx, cy, SalZona, 8, Margen, out zx, out zy);
        }

        public static string ClaveCelda(int cx, int cy)
        {
            return "mt_bandidos_c_" + cx + "_" + cy;
        }

        /// <summary>Biomas donde puede haber guarida: pradera, selva negra, llanuras, bruma y ceniza.</summary>
        public static bool BiomaValido(int bioma)
        {
            return bioma == EncuentrosRules.Pradera || bioma == EncuentrosRules.SelvaNegra
                || bioma == EncuentrosRules.Llanuras || bioma == EncuentrosRules.Ceniza
                || bioma == EncuentrosRules.Bruma;
        }

        /// <summary>Campamento o fortaleza; en la pradera, siempre campamento.</summary>
        public static Tipo TipoDe(long mundo, int cx, int cy, int bioma)
        {
            if (bioma == EncuentrosRules.Pradera) return Tipo.Campamento;

            // Turns the cell hash into thousandths. For example, 449 gives 0.449, which is below
            // 0.45 and so a fortress.
            double prob = PRIRONOR.Core.Planos.CeldasRules.Mezcla(mundo, cx, cy, SalTipo) % 1000 / 1000.0;
            // En Bruma y Ceniza sale fortaleza más a menudo.
            bool alto = bioma == EncuentrosRules.Bruma || bioma == EncuentrosRules.Ceniza;
            return prob < (alto ? ProbFortalezaAlta : ProbFortaleza) ? Tipo.Fortaleza : Tipo.Campamento;
        }

        public static int Tropa(Tipo t)
        {
            return t == Tipo.Fortaleza ? 5 : 3;
        }

        public static int RangoEquipoCaudillo(int rangoBioma)
        {
            // Biome rank plus 2, capped at S. For example, rank 5 gives min(6, 7) = 6, and rank -1
            // is floored to 0 and gives 2.
            return System.Math.Min(RangoCaudillo, System.Math.Max(0, rangoBioma) + EquipoCaudilloExtra);
        }

        /// <summary>Uno de cada cuatro es mago de hueso; el resto de hacha y escudo.</summary>
        public static int RolCaudillo(int semilla)
        {
            // The multiplication wraps (unchecked), and the cast to uint makes the shift logical.
            // The result is 1 for one residue of four and 0 otherwise.
            return ((uint)(semilla * unchecked((int)0x9E3779B1)) >> 9) % 4 == 0 ? 1 : 0;
        }

        /// <summary>Sitio de cada miembro de la guarida, en un corro de 6 m girado con ella.</summary>
        public static void Sitio(int indice, int total, out float dx, out float dz)
        {
            // Max(1, total) avoids a division by zero. Slot 0 is at angle 0, which is (0, 6)
            // straight ahead. With total 4, slot 1 is at 90°, which is (6, 0).
            double angulo = 2 * System.Math.PI * indice / System.Math.Max(1, total);
            dx = (float)(System.Math.Sin(angulo) * 6.0);
            dz = (float)(System.Math.Cos(angulo) * 6.0);
        }

        /// <summary>¿Puede volver a tomarla alguien? Pasados los días y sin nadie a tiro.</summary>
        public static bool Reocupar(double ahora, double conquistada, float dias, float segundosDia, bool alguienCerca)
        {
            // conquistada must be positive, so an unset time of 0 never reoccupies here. Negative
            // days clamp to 0. For example, 5 days × 1800 s requires 9000 s.
            return conquistada > 0
                && !alguienCerca
                && ahora - conquistada >= System.Math.Max(0f, dias) * System.Math.Max(RadioJugadorCerca, segundosDia);
        }

        /// <summary>Monedas del cofre según el tipo de guarida y el rango del bioma.</summary>
        public static int OroBotin(Tipo t, int rangoBioma)
        {
            // Coins scale with rank + 1. For example, a fortress at rank 3 gives 120 × 4 = 480,
            // and a camp at rank 0 gives 50.
            return (t == Tipo.Fortaleza ? 120 : 50) * (1 + System.Math.Max(0, rangoBioma));
        }

        public static int Tesoros(Tipo t)
        {
            return t == Tipo.Fortaleza ? 3 : 1;
        }

        /// <summary>Joya del abanico del rango, para que cada visita a una guarida sea cosa distinta.</summary>
        public static string Tesoro(int rangoBioma, double azar)
        {
            string[] abanico = TesorosRango[System.Math.Max(0, System.Math.Min(TesorosRango.Length - 1, rangoBioma))];
            // azar is capped below 1 so the index never reaches the length. With 2 items, an azar
            // of 1.0 gives 1.999998, which is index 1.
            int indice = (int)(System.Math.Max(0.0, System.Math.Min(0.999999, azar)) * abanico.Length);
            return abanico[indice];
        }

        public static List<PiezaPlano> Plano(Tipo t)
        {
            return t == Tipo.Fortaleza ? Fortaleza() : Campamento();
        }

        private static List<PiezaPlano> Campamento()
        {
            List<PiezaPlano> l = new List<PiezaPlano>();
            l.Add(PlanoRules.EnCorro("fire_pit", 0f, 0f, false));
            Empalizada(l, 9f, 20f, null);
            Corro(l, "bed", new[] { 70f, 125f, 235f, 290f }, 5f, true);
            l.Add(PlanoRules.EnCorro("wood_stack", 200f, 7f, true));
            Corro(l, "piece_groundtorch_wood", new[] { 18f, 342f }, 10.5f, false);
            l.Add(PlanoRules.EnCorro(Estandarte, 180f, 6.5f, true));
            return l;
        }

        private static List<PiezaPlano> Fortaleza()
        {
            List<PiezaPlano> l = new List<PiezaPlano>();
            l.Add(PlanoRules.EnCorro("fire_pit", 0f, 0f, false));
            // Empalizada con un hueco al norte, donde va la puerta.
            Empalizada(l, 14f, 9f, "wood_gate");
            l.Add(PlanoRules.EnCorro("piece_throne01", 180f, 10f, true));
            l.Add(PlanoRules.EnCorro(EstandarteFortaleza, 180f, 12f, true));
            Corro(l, "piece_banner01", new[] { 162f, 198f }, 11.5f, true);
            Corro(l, "bed", new[] { 60f, 95f, 130f, 230f, 265f, 300f }, 9.5f, true);
            l.Add(PlanoRules.EnCorro("piece_table", 140f, 5f, true));
            Corro(l, "piece_bench01", new[] { 125f, 155f }, 6.3f, true);
            l.Add(PlanoRules.EnCorro("wood_stack", 220f, 11.5f, true));
            Corro(l, "piece_groundtorch_wood", new[] { 10f, 350f }, 15.5f, false);
            Corro(l, "piece_groundtorch_wood", new[] { 90f, 270f }, 12f, false);
            return l;
        }

        /// <summary>Empalizada con un hueco al norte; si hay puerta, va en el hueco.</summary>
        private static void Empalizada(List<PiezaPlano> l, float r, float hueco, string puerta)
        {
            // One stake per 2 m of circumference, rounded up. For example, r = 9 gives 56.5 / 2 =
            // 28.3, so 29 slots 12.4° apart.
            int n = (int)System.Math.Ceiling(2 * System.Math.PI * r / AnchoEmpalizada);
            for (int i = 0; i < n; i++)
            {
                float a = i * 360f / n;
                // Skips slots closer than hueco to 0°, leaving a gap 2 × hueco wide. With r = 9
                // and hueco = 20, slots 0°, 12.4° and 347.6° are dropped, leaving 26 stakes. With
                // r = 14 and hueco = 9, 41 of 44 stakes remain.
                if (a < hueco || a > 360f - hueco) continue;
                l.Add(PlanoRules.EnCorro("stake_wall", a, r, true));
            }
            // The gate sits at 0°, the middle of the gap.
            if (puerta != null) l.Add(PlanoRules.EnCorro(puerta, 0f, r, true));
        }

        /// <summary>Pieza a cada punto de los ángulos dados y al radio indicado.</summary>
        private static void Corro(List<PiezaPlano> l, string prefab, float[] angulos, float r, bool miraAlCentro)
        {
            for (int i = 0; i < angulos.Length; i++)
            {
                l.Add(PlanoRules.EnCorro(prefab, angulos[i], r, miraAlCentro));
            }
        }
    }
}
