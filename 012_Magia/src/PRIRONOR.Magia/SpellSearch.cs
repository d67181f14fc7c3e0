using System;
using System.Globalization;
using System.Linq;

namespace PRIRONOR.Magia
{
    // Búsqueda de conjuros por texto: todas las palabras han de estar en el nombre, la
    // descripción, la escuela, el rol o el rango — "fuego" lista lo de fuego.
    internal static class SpellSearch
    {
        internal static bool Matches(Spell s, string query)
        {
            string haystack = s.Name + " " + s.Description + " " + Escuelas.Name(s.School)
                + " " + (s.School2.HasValue ? Escuelas.Name(s.School2.Value) : "")
                + " " + Spell.RolName(s.Rol) + " " + Escuelas.RankNames[s.Rank];
            // A null or blank query has no words, so All accepts every spell. Each word matches as
            // a case-insensitive substring, in any order.
            return (query ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .All(word => CultureInfo.InvariantCulture.CompareInfo.IndexOf(haystack, word,
                    CompareOptions.OrdinalIgnoreCase) >= 0);
        }
    }
}
