/*
 * Defines the admin-only BepInEx settings for mini-boss spawning, packs and replacements in the
 * "Mini Bosses" section, and for companion-based toughness in a separate "Party Toughness"
 * section. It also keeps a case-insensitive set of excluded creature prefabs, built from the
 * comma-separated Excluded entry when Bind runs and rebuilt each time that entry changes. Excluida
 * checks a fixed prefix list before that set.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace PRIRONOR.Monstruos
{
    public static class MonstruosConfig
    {
        public static ConfigEntry<bool> Activo;
        public static ConfigEntry<bool> Manada;
        public static ConfigEntry<bool> AguanteGrupo;
        public static ConfigEntry<float> AguantePorCompanero;
        public static ConfigEntry<int> AguanteTope;
        public static ConfigEntry<float> Probabilidad, ProbabilidadRelevo, Radio;
        public static ConfigEntry<int> MaxRelevos, ManadaExtra;
        public static ConfigEntry<string> Excluidas;

        public const string Seccion = "Mini Bosses";

        /// <summary>
        /// Marks every entry as admin-only. When rango is null, the description carries no
        /// acceptable-value range.
        /// </summary>
        private static ConfigDescription Admin(string texto, AcceptableValueBase rango = null)
            => new ConfigDescription(texto, rango, new ConfigurationManagerAttributes { IsAdminOnly = true });

        public static void Bind(ConfigFile cfg)
        {
            Activo = cfg.Bind(Seccion, "Enabled", true, Admin(
                "A creature that spawns away from players can become a mini boss (max stars, bigger, more health and damage, scaled to the tōki/mana level of the strongest player nearby). Never right in front of you."));
            Probabilidad = cfg.Bind(Seccion, "Chance", 0.15f, Admin(
                "Chance that a spawning creature becomes a mini boss (0.15 = 15 %), if there is no other mini boss in Radius.", new AcceptableValueRange<float>(0f, 1f)));
            Radio = cfg.Bind(Seccion, "Radius", 100f, Admin(
                "Only one mini boss alive within this many meters.", new AcceptableValueRange<float>(20f, 500f)));
            ProbabilidadRelevo = cfg.Bind(Seccion, "ReplacementChance", 0.4f, Admin(
                "When a mini boss dies, chance that another one (one rank higher) comes.", new AcceptableValueRange<float>(0f, 1f)));
            Manada = cfg.Bind(Seccion, "Pack", true, Admin(
                "Mini bosses come with a pack of their own kind (Elite 2, Champion 3, Lord 4)."));
            ManadaExtra = cfg.Bind(Seccion, "PackExtra", 0, Admin(
                "Extra pack members (negative = fewer). Max 6 in total.", new AcceptableValueRange<int>(-4, 4)));
            MaxRelevos = cfg.Bind(Seccion, "MaxReplacements", 2, Admin(
                "How many mini bosses can come one after another after the first one dies.", new AcceptableValueRange<int>(0, 2)));
            Excluidas = cfg.Bind(Seccion, "Excluded",
                "Seagal,Crow,Chicken,Hen,Hare,Fish1,Fish2,Fish3,Leech,Bat",
                Admin("Creature prefabs (comma separated) that never become mini bosses. Flying creatures, tamed ones, companions, dungeon creatures and Dvergr are always excluded."));

            // These entries use their own section name, so moving the "Mini Bosses" section out of
            // the core config does not cover them.
            AguanteGrupo = cfg.Bind("Party Toughness", "Enabled", true, Admin(
                "Wild creatures get tougher when NPC companions are nearby (Valheim already does this for players, not for companions)."));
            AguantePorCompanero = cfg.Bind("Party Toughness", "PerCompanion", 0.5f, Admin(
                "Each companion within 30 m counts as this much of an extra player: damage taken is divided by (1 + this × companions). 0.5 = half a player.",
                new AcceptableValueRange<float>(0f, 2f)));
            AguanteTope = cfg.Bind("Party Toughness", "MaxCompanions", 5, Admin(
                "Most companions counted.", new AcceptableValueRange<int>(0, 10)));

            // The set is filled once from the loaded value and then rebuilt on every change.
            // Without this first call, only the fixed prefixes would apply until the entry was
            // edited.
            Leer();
            Excluidas.SettingChanged += (a, b) => Leer();
        }

        /// <summary>
        /// Leer assigns a freshly built set here rather than changing this one in place. Before
        /// Bind runs, the set is empty.
        /// </summary>
        private static HashSet<string> _excluidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns false for null. A prefab is excluded if its name starts with a fixed prefix,
        /// ignoring case; otherwise it must match a CSV entry exactly, also ignoring case.
        /// </summary>
        public static bool Excluida(string prefab)
        {
            if (prefab == null) return false;
            foreach (string p in PrefijosFijos)
                if (prefab.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
            return _excluidas.Contains(prefab);
        }

        // Dvergr siempre excluidos, fijo y fuera del CSV editable.
        private static readonly string[] PrefijosFijos = { "Dverger" };

        private static void Leer()
        {
            HashSet<string> s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null value is treated as empty. Each piece is trimmed and blank pieces are
            // skipped, so " Crow, ,Bat,crow" gives the set {Crow, Bat}, with duplicates of
            // different case collapsing into one.
            foreach (string x in (Excluidas.Value ?? "").Split(','))
                if (x.Trim().Length > 0) s.Add(x.Trim());
            _excluidas = s;
        }
    }
}
