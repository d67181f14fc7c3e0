using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Npc;

namespace PRIRONOR.Gremio.Guardias
{
    /// <summary>
    /// Nombres y apodos de los aventureros, sacados del uid: el título es
    /// «nombre + apodo». Por rol hay apodos serios; en los rangos altos
    /// salen a veces legendarios y en los bajos, a veces cómicos.
    /// </summary>
    public static class AventureroNombres
    {
        public const int ApodosPorRol       = 4;
        public const int LegendariosPorRol  = 2;
        public const int Comicos            = 6;
        public const int Roles              = 5;

        /// <summary>Qué clave de apodo le toca a un rol dado por el hash del uid:
        ///    · rango 5+: la mitad lleva un título LEGENDARIO.
        ///    · rango bajo: tres de cada diez llevan un título CÓMICO.
        ///   Los demás, los títulos serios del rol.</summary>
        public static string ClaveApodo(int uidHash, int rol, int rango)
        {
            // The cast to uint keeps the modulo non-negative for negative hashes and makes the
            // right shifts fill with zeros.
            uint h = (uint)uidHash;
            // An out-of-range role falls back to role 0, so keys only use roles 0 to 4.
            if (rol < 0 || rol >= Roles) rol = 0;

            // Bit 2 picks the legendary half. The index comes from bits 6 and up, so the bit that
            // made the choice does not also pick the title.
            if (rango >= 5 && (h >> 2 & 1u) == 0)
                return "gremio_tit_leg_" + rol + "_" + (h >> 6) % (uint)LegendariosPorRol;

            // The XOR makes this roll differ from plain h % 100. Values 0 to 29 out of 100 give a
            // comic title.
            if (rango < 5 && (h ^ 0x5A5A5A5Au) % 100u < 30)
                return "gremio_tit_com_" + (h >> 4) % (uint)Comicos;

            // Rank 5+ hashes with bit 2 set also land here and get serious titles.
            return "gremio_tit_" + rol + "_" + (h >> 4) % (uint)ApodosPorRol;
        }
        /// <summary>El nombre que le toca a este uid.</summary>
        public static string Nombre(int uidHash)
        {
            // With 56 names, a uidHash of -1 becomes 4294967295, which gives index 31.
            return Nombres[(int)((uint)uidHash % (uint)Nombres.Length)];
        }

        /// <summary>El título completo: nombre y apodo con el formato traducido.</summary>
        public static string GenerarTitulo(int uidHash, MochilaRules.RolAventurero rol, int rango)
        {
            return Tr.Get("gremio_tit_formato", Nombre(uidHash), Tr.Get(ClaveApodo(uidHash, (int)rol, rango)));
        }

        public static readonly string[] Nombres =
        {
            "Jack", "Alden", "Brog", "Eldrin", "Grim", "Theron", "Kael", "Rorik",
            "Vaughn", "Bran", "Doran", "Garrick", "Soren", "Torvald", "Cedric", "Finn",
            "Roland", "Balian", "Hakon", "Leif", "Vali", "Tybalt", "Bjorn", "Jarek",
            "Corin", "Wulf", "Halvar", "Einar", "Magnus", "Dag", "Stian", "Ragnar",
            "Astrid", "Freya", "Hilda", "Sigrid", "Brynhild", "Gunnar", "Torin", "Alvar",
            "Boris", "Darius", "Goran", "Marek", "Therese", "Kari", "Viggo", "Yvaine",
            "Arne", "Ivar", "Sten", "Oda", "Runa", "Edda", "Liv", "Rowan",
        };
    }
}
