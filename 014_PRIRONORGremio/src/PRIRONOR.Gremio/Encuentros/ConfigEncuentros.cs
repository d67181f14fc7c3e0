/*
 * Binds every encounter setting for adventurer parties, barbarian bands and bandit strongholds to
 * a BepInEx config file, and exposes each one as a static entry that the rest of the feature
 * reads. Enlazar must run before any entry is read, because every field stays null until it is
 * bound. After binding, it moves users who still have the old default place list onto the new
 * default list.
 */
using BepInEx.Configuration;

namespace PRIRONOR.Gremio.Encuentros
{
    public static class ConfigEncuentros
    {
        public static ConfigEntry<bool> Activos;
        public static ConfigEntry<float> Probabilidad;
        public static ConfigEntry<float> Debiles;
        public static ConfigEntry<float> DistanciaMin;
        public static ConfigEntry<float> DistanciaMax;
        public static ConfigEntry<float> MinutosEntreIntentos;
        public static ConfigEntry<string> Lugares;

        /// <summary>
        /// The migration only runs when the stored value equals this string exactly. A list with
        /// any edit, such as reordered entries or added spaces, is kept as it is.
        /// </summary>
        private const string LugaresAntes = "village,goblincamp,greydwarf_camp,swamphut,ruin,tower";
        /// <summary>
        /// Each entry is a substring, matched case-insensitively against location prefab names by
        /// EncuentrosRules.Coincide. Names that start with "mt_" never match, whatever this list
        /// contains.
        /// </summary>
        private const string LugaresPorDefecto =
            "village,goblincamp,greydwarf_camp,swamphut,ruin,tower,charred,fortress,excavation,giant,morgenhole";

        public static ConfigEntry<bool> BandasActivas;
        public static ConfigEntry<float> ProbabilidadBanda;

        public static ConfigEntry<bool> GuaridasActivas;
        public static ConfigEntry<bool> GuaridasEnMapa;
        public static ConfigEntry<float> DiasReocupar;

        public static void Enlazar(ConfigFile c)
        {
            Activos = c.Bind("Adventurer parties", "Enabled", true,
                "Low-rank adventurer parties (3-4) attacking villages and camps, of the rank of the biome.");
            // AcceptableValueRange keeps the value between 0 and 1, so the setting reads directly
            // as a probability.
            Probabilidad = c.Bind("Adventurer parties", "Chance", 0.35f,
                new ConfigDescription(
                    "Chance that a village near you has a party attacking it (checked once every few minutes per village).",
                    new AcceptableValueRange<float>(0f, 1f)));
            Debiles = c.Bind("Adventurer parties", "WeakChance", 0.30f,
                new ConfigDescription(
                    "Chance that the party is one rank weaker than the place needs (they can lose).",
                    new AcceptableValueRange<float>(0f, 1f)));
            // These two distances, in metres, set the band of distance from the player in which a
            // village can roll for a party.
            DistanciaMin = c.Bind("Adventurer parties", "MinDistance", 60f,
                    "Only villages at least this far from you (m), so they do not appear in front of you.");
            DistanciaMax = c.Bind("Adventurer parties", "MaxDistance", 150f, "And no farther than this (m).");
            MinutosEntreIntentos = c.Bind("Adventurer parties", "MinutesBetweenTries", 30f,
                    "Minutes before the same village can roll for a party again.");
            // The command gremio_encuentros splits this string on commas, and Coincide trims and
            // lowercases each piece and skips empty ones. So "village, ruin," behaves like
            // "village,ruin".
            Lugares = c.Bind("Adventurer parties", "Places", LugaresPorDefecto,
                "Parts of location names that count as villages or camps (comma separated). Command gremio_encuentros lists the places near you.");
            // Migración suave: si tenías la lista de antes (solo village,goblincamp,...)
            // se pasa a la nueva, que incluye charred, morgenhole, giant y el resto.
            if (Lugares.Value == LugaresAntes)
            {
                Lugares.Value = LugaresPorDefecto;
            }

            // The "band appears 70-140 m away" text is only a description; no code here uses those
            // numbers.
            BandasActivas = c.Bind("Barbarian bands", "Enabled", true,
                "Hostile nomad barbarian bands (3-5) in full Viking armour: low or mid rank troops and a high rank leader.");
            ProbabilidadBanda = c.Bind("Barbarian bands", "ChancePerMinute", 0.04f,
                new ConfigDescription("Chance per minute and player that a band appears 70-140 m away (one band per 250 m at most).",
                    new AcceptableValueRange<float>(0f, 1f)));

            // EstandarteBandido reads this entry on every tick. Turning it off stops occupation
            // and reoccupation for banners that already exist.
            GuaridasActivas = c.Bind("Bandit strongholds", "Enabled", true,
                "Bandit camps and simple forts built from vanilla pieces, each ruled by a rank-S skilled warlord (parries, dodges, has a fighting style) with his troops. Restart needed to add or remove them from new zones.");
            // The value is a number of in-game days. It becomes a time in seconds through
            // FortalezaRules.Reocupar, which multiplies it by the day length.
            DiasReocupar = c.Bind("Bandit strongholds", "ReoccupyDays", 5f,
                new ConfigDescription(
                    "In-game days after killing the warlord before another band takes the stronghold back (only when nobody is near).",
                    new AcceptableValueRange<float>(0.5f, 60f)));
            GuaridasEnMapa = c.Bind("Bandit strongholds", "ShowOnMap", true,
                "Strongholds you discover get a mark on your map.");
        }
    }
}
