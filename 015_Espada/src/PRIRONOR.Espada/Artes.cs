/*
 * Stores the secret arts a player has learned as a comma-separated list of enum integers in the
 * player's custom data, and caps how many can be learned by the Water style rank. Learn reads the
 * list through Learned, rejects duplicates and over-cap requests, then appends and writes the
 * whole list back; Has and HasPrivacion re-read the stored list on every call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Espada
{
    // 5 técnicas de tajo de Norte & Agua. El progreso se guarda en el personaje.
    public static class Artes
    {
        public static string Name(Arte a)
        {
            switch (a)
            {
                case Arte.Corriente: return "I · " + Tr.Get("espada_current_parry_arrows_projectiles");
                case Arte.EspejoDelAgua: return "II · " + Tr.Get("espada_water_mirror_block_from_behind");
                case Arte.Contracorriente: return "III · " + Tr.Get("espada_countercurrent_after_parry_hit_always");
                case Arte.Remolino: return "IV · " + Tr.Get("espada_whirlpool_perfect_parry_staggers_everyone");
                // Any value not matched above falls here and is labeled V.
                default: return "V · " + Tr.Get("espada_still_waters_stand_1_s");
            }
        }
        // Nº de huecos de arte secreta según el rango de Agua.
        public static int Slots(Player p)
        {
            int r = Estilos.Rank(p, Estilo.Agua);
            // Rank 6 or more gives 3 slots, 5 gives 2, 4 gives 1 and anything below 4 gives none.
            return r >= 6 ? 3 : (r >= 5 ? 2 : (r >= 4 ? 1 : 0));
        }

        private const string Key = "PRIRONOR.Espada.Artes";

        public static List<Arte> Learned(Player p)
        {
            // A missing key leaves raw null, which yields an empty list.
            p.m_customData.TryGetValue(Key, out string raw);
            return string.IsNullOrEmpty(raw)
                ? new List<Arte>()
                : raw.Split(',').Select(s => (Arte)int.Parse(s)).ToList();
        }

        public static bool Has(Player p, Arte a) { return Learned(p).Contains(a); }

        // Devuelve un mensaje traducido.
        public static string Learn(Player p, Arte a)
        {
            List<Arte> l = Learned(p);
            if (l.Contains(a)) return Tr.Get("espada_already_master_that_art");
            // When the list already holds as many arts as there are slots, nothing is added.
            if (l.Count >= Slots(p)) return Tr.Get("espada_can_t_learn_more_arts", Slots(p));
            l.Add(a);
            // For example, arts with values 0 and 3 are saved as "0,3".
            p.m_customData[Key] = string.Join(",", l.Select(x => ((int)x).ToString()));
            return Tr.Get("espada_learned_secret_art", Name(a));
        }

        // Privación del agua: rango 6 de Agua con Corriente y Espejo del Agua.
        public static bool HasPrivacion(Player p)
        {
            return Estilos.Rank(p, Estilo.Agua) >= 6 && Has(p, Arte.Corriente) && Has(p, Arte.EspejoDelAgua);
        }
    }
}
