namespace PRIRONOR.Gremio.Encuentros
{
    public static class EncuentrosRules
    {
        // Biomas de Valheim (véase Biome en Heightmap).
        public const int Pradera = 1;
        public const int Pantano = 2;
        public const int Montana = 4;
        public const int SelvaNegra = 8;
        public const int Llanuras = 16;
        public const int Ceniza = 32;
        public const int Norte = 64;
        public const int Bruma = 512;

        // Dureza del grupo: un tramo arriba del rango del bioma.
        public const double MasFuertes = 0.25;

        // Fase del grupo: ataca la aldea, acampa cerca y vuelve de viaje.
        public const int Atacando = 0;
        public const int Viajando = 1;
        public const int Acampando = 2;
        public enum Fase { Atacando = EncuentrosRules.Atacando, Viaje = EncuentrosRules.Viajando, Acampado = EncuentrosRules.Acampando }
        public const float CalmaParaIrse = 40f;     // sin nadie cerca → acampa
        public const float Campamento = 90f;        // rato acampados antes de volver a la aldea
        public const float Llegado = 12f;           // distancia para dar por llegado al destino

        // Fase de la banda de bárbaros: vaga por la zona y acampa a ratos de día.
        public const int Vagando = 0;
        public const int BandaAcampando = 1;
        public const float VagarAntesDeAcampar = 300f;
        public const float CampamentoBanda = 120f;

        public static int RangoBioma(int bioma)
        {
            switch (bioma)
            {
                case Pradera: return 0;
                case SelvaNegra: return 1;
                case Pantano: return 2;
                case Montana: return 3;
                case Llanuras: return 4;
                case Bruma: return 5;
                // Ceniza and Norte share the top rank 6; an unknown biome gives -1.
                case Ceniza:
                case Norte: return 6;
                default: return -1;
            }
        }

        /// <summary>Rango del grupo a partir del del bioma: un poco por encima o por debajo.</summary>
        public static int RangoGrupo(int rangoBioma, double azar, double debiles)
        {
            if (rangoBioma < 0) return -1;
            // With debiles 0.2: azar below 0.2 is one rank lower (floor 0), 0.2 to 0.45 one higher
            // (cap 6), otherwise the biome's rank.
            if (azar < debiles) return System.Math.Max(0, rangoBioma - 1);
            if (azar < debiles + MasFuertes) return System.Math.Min(6, rangoBioma + 1);
            return rangoBioma;
        }

        /// <summary>Tamaño del grupo: 3 o 4.</summary>
        public static int Tamano(double azar)
        {
            return azar < 0.5 ? 3 : 4;
        }

        /// <summary>
        /// Fase siguiente del grupo de encuentro. Atacando → por calma acampa;
        /// viajando → al llegar a la aldea ataca, a un destino "campo" acampa; acampando → a los
        /// Campamento segundos vuelve de viaje (de noche sigue acampado).
        /// </summary>
        public static int SiguienteFase(int fase, float segundosCalma, bool llegado, bool destinoEsAldea,
            bool deNoche)
        {
            switch (fase)
            {
                case Atacando: return segundosCalma >= CalmaParaIrse ? Acampando : Atacando;
                case Viajando:
                    if (!llegado) return Viajando;
                    return destinoEsAldea ? Atacando : Acampando;
                // At night a camp stays put even after Campamento seconds of calm.
                case Acampando: return (segundosCalma >= Campamento) && !deNoche ? Viajando : Acampando;
                // An unknown phase resumes travel.
                default: return Viajando;
            }
        }

        /// <summary>Hueco en el corro: anillo de radio 2.5 m por índice.</summary>
        public static void Hueco(int indice, int total, out float dx, out float dz)
        {
            // A total of 0 is treated as 1. With 4 members, index 1 sits at (2.5, 0).
            double angulo = 2 * System.Math.PI * indice / System.Math.Max(1, total);
            dx = (float)(System.Math.Sin(angulo) * 2.5);
            dz = (float)(System.Math.Cos(angulo) * 2.5);
        }

        /// <summary>
        /// Rango de los miembros de una BANDA de bárbaros: el del bioma menos uno
        /// o igual (al azar).
        /// </summary>
        public static int RangoMiembro(int rangoBioma, double azar)
        {
            // Members are capped at rank 5, while the leader can reach 6.
            return rangoBioma < 0 ? -1 : System.Math.Min(5, System.Math.Max(0, rangoBioma - (azar < 0.5 ? 1 : 0)));
        }

        /// <summary>Rango del caudillo de una banda: el del bioma más uno (a veces dos).</summary>
        public static int RangoLider(int rangoBioma, double azar)
        {
            return rangoBioma < 0 ? -1 : System.Math.Min(6, rangoBioma + (azar < 0.6 ? 1 : 2));
        }

        /// <summary>Tamaño de la banda: 3, 4 o 5.</summary>
        public static int TamanoBanda(double azar)
        {
            // Azar is clamped to 0..0.999, so 1.0 still gives 5: below 1/3 gives 3, below 2/3
            // gives 4.
            return 3 + (int)(System.Math.Max(0.0, System.Math.Min(0.999, azar)) * 3);
        }

        /// <summary>Fase de la banda: vaga un rato, luego acampa a ratos de día.</summary>
        public static int FaseBanda(int fase, float segundosEnFase, bool deNoche)
        {
            if (fase == Vagando)
            {
                return deNoche || segundosEnFase >= VagarAntesDeAcampar ? BandaAcampando : Vagando;
            }

            // By day the band wanders again after CampamentoBanda seconds; at night it stays
            // camped.
            return deNoche || segundosEnFase < CampamentoBanda ? BandaAcampando : Vagando;
        }

        public static int Nivel(bool lider, double azar)
        {
            // A leader is always level 3; others get level 2 with MasFuertes probability.
            if (lider) return 3;
            return azar < MasFuertes ? 2 : 1;
        }

        /// <summary>
        /// Indexed by rank 0..6; rank 6 maps to 7.
        /// </summary>
        public static readonly int[] EquipoDeRango = { 0, 1, 2, 3, 4, 5, 7 };

        /// <summary>¿El nombre del lugar es uno de los que cuentan (village, camp, ...)?</summary>
        public static bool Coincide(string nombreLugar, string[] trozos)
        {
            if (string.IsNullOrEmpty(nombreLugar) || trozos == null) return false;
            string n = nombreLugar.ToLowerInvariant();
            // Nunca contar construcciones propias (MT_...) ni por asomo.
            if (n.StartsWith("mt_")) return false;
            for (int i = 0; i < trozos.Length; i++)
            {
                string t = trozos[i].Trim().ToLowerInvariant();
                // Blank patterns are skipped; otherwise "" would match every name.
                if (t.Length > 0 && n.Contains(t)) return true;
            }
            return false;
        }
    }
}
