/*
 * Keeps per-character counters in Player.m_customData as invariant-culture strings keyed by
 * achievement name. Add counts double for the second and third styles. A style's rank is the
 * highest Needed step that every one of its required achievements reaches.
 */
using System;
using System.Globalization;
using System.Linq;

namespace PRIRONOR.Espada
{
    // Logros por estilo: se guardan como contadores por personaje y, según cuántos se consigan,
    // sube el rango de cada estilo.
    public static class Logros
    {
        // Nombre visible de cada logro.
        public static string Name(Logro l) => l switch
        {
            Logro.PrimerGolpe     => PRIRONOR.Core.I18n.Tr.Get("espada_first_hits_with_sword"),
            Logro.MuerteRapida    => PRIRONOR.Core.I18n.Tr.Get("espada_enemies_slain_under_5_s"),
            Logro.GolpeCorriendo  => PRIRONOR.Core.I18n.Tr.Get("espada_running_hits"),
            Logro.CadenaCompleta  => PRIRONOR.Core.I18n.Tr.Get("espada_full_combos"),
            Logro.ParryPerfecto   => PRIRONOR.Core.I18n.Tr.Get("espada_perfect_parries"),
            Logro.Contraataque    => PRIRONOR.Core.I18n.Tr.Get("espada_counterattacks_after_parry"),
            Logro.EsquivaLimite   => PRIRONOR.Core.I18n.Tr.Get("espada_last_moment_dodges"),
            Logro.Espalda         => PRIRONOR.Core.I18n.Tr.Get("espada_hits_from_behind"),
            Logro.Tambaleado      => PRIRONOR.Core.I18n.Tr.Get("espada_hits_on_staggered_enemies"),
            Logro.MuerteOtraArma  => PRIRONOR.Core.I18n.Tr.Get("espada_kills_with_different_weapon_than"),
            Logro.CambioArma      => PRIRONOR.Core.I18n.Tr.Get("espada_weapon_swaps_combat"),
            Logro.Desarmado       => PRIRONOR.Core.I18n.Tr.Get("espada_bare_handed_hits"),
            _                     => PRIRONOR.Core.I18n.Tr.Get("espada_secondary_attacks"),
        };

        /// <summary>
        /// The enum name becomes part of the key, so renaming a member orphans its saved count.
        /// </summary>
        static string Key(Logro l) => "PRIRONOR.Espada.L." + l;

        /// <summary>
        /// A missing or unparsable entry reads as 0.
        /// </summary>
        public static int Count(Player p, Logro l) =>
            p.m_customData.TryGetValue(Key(l), out string s)
                && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;

        // Los logros del segundo y del tercer estilo cuentan el doble.
        public static void Add(Player p, Logro l, int amount = 1)
        {
            if (p == null) return;
            // Entries from Required[1] and Required[2] count double; one ParryPerfecto adds 2.
            if (Required[1].Contains(l) || Required[2].Contains(l))
                amount *= 2;
            p.m_customData[Key(l)] = (Count(p, l) + amount).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes the value as given, without doubling.
        /// </summary>
        public static void Set(Player p, Logro l, int value) =>
            p.m_customData[Key(l)] = value.ToString(CultureInfo.InvariantCulture);

        // Logros que cada estilo necesita para subir rango.
        public static readonly Logro[][] Required = new[]
        {
            new[] { Logro.PrimerGolpe, Logro.MuerteRapida, Logro.GolpeCorriendo },
            new[] { Logro.ParryPerfecto, Logro.Contraataque, Logro.EsquivaLimite },
            new[] { Logro.Espalda, Logro.Tambaleado, Logro.MuerteOtraArma }
        };

        // Cuántas veces hay que haber conseguido cada logro del estilo por rango (índice = rango).
        public static readonly int[] Needed = { 0, 30, 150, 600, 2000, 6000, 15000 };

        /// <summary>
        /// Needed rises in order, so the last step met is the highest. For example, counts of 40,
        /// 200 and 35 give rank 1: all are at least 30, but not all reach 150.
        /// </summary>
        public static int RankFromLogros(Player p, Estilo e)
        {
            int rank = 0;
            for (int i = 1; i < Needed.Length; i++)
            {
                // The style value indexes Required directly.
                if (Required[(int)e].All(l => Count(p, l) >= Needed[i]))
                    rank = i;
            }
            return rank;
        }
    }
}
