/*
 * Declares the travel and outpost settings as static BepInEx config entries and binds them in
 * Enlazar. Every field stays null until Enlazar has run on a ConfigFile, so code that reads Value,
 * such as PeajeGremio and PuestoQueCrece, must only run after that. Integer settings get their
 * allowed range through Rango, and the two radii build float ranges inline. ShowGuildCamps and
 * StageCosts are bound with a plain description and no range.
 */
using BepInEx.Configuration;

namespace PRIRONOR.Gremio.Viajes {
    public static class ConfigViajes {
        public static ConfigEntry<int> Tarifa;
        public static ConfigEntry<int> PorcentajeRenta;
        public static ConfigEntry<int> MaxCirculosVendidos;
        public static ConfigEntry<int> MaxSemanasRenta;
        public static ConfigEntry<int> MaxDiasRenta;
        public static ConfigEntry<int> IngresoPuestoPorDia;
        public static ConfigEntry<int> CosteMejora;
        public static ConfigEntry<int> MaxMejoras;
        public static ConfigEntry<int> EstablecidosDeCadaDiez;
        /// <summary>
        /// Kept as free text rather than numbers; PuestoQueCrece passes it through
        /// CirculosRules.LeerCostes every time it works out a cost, so no range applies to it here.
        /// </summary>
        public static ConfigEntry<string> CostesEtapas;
        public static ConfigEntry<float> RadioEstandarte;
        public static ConfigEntry<float> RadioSinJugadores;
        public static ConfigEntry<bool> CampamentosEnMapa;

        public static void Enlazar(ConfigFile c) {
            CampamentosEnMapa = c.Bind("Map", "ShowGuildCamps", false,
                "Mark guild camps on the map when you get close (spotted from 700 m). Off: only teleport circles are marked.");
            Tarifa = c.Bind("Teleport circles", "Fare", 20,
                Rango("Fixed gold to travel from a circle to a guild circle (any distance). Scrolls never pay it.", 0, 999));
            PorcentajeRenta = c.Bind("Teleport circles", "RentPercent", 20,
                Rango("Percent of the fares paid by (simulated) travellers at your sold circles that the guild sends you each week by mail.", 0, 100));
            MaxSemanasRenta = c.Bind("Teleport circles", "RentMaxWeeks", 2,
                Rango("Weeks of circle rent that pile up while you are away.", 1, 10));
            MaxCirculosVendidos = c.Bind("Teleport circles", "RentMaxCircles", 5,
                Rango("Sold circles that pay rent (more can be sold, they just do not add rent).", 0, 50));
            // Besides circle rent, this is the day cap that PuestoQueCrece passes to
            // CirculosRules.Ingreso, so outpost income stops piling up after this many game days
            // away.
            MaxDiasRenta = c.Bind("Teleport circles", "RentMaxDays", 7,
                Rango("Game days of rent (and outpost income) that pile up while you are away.", 1, 60));
            // Rango only builds int ranges, so the two float settings construct their
            // AcceptableValueRange<float> directly.
            RadioEstandarte = c.Bind("Teleport circles", "BannerRadius", 10f,
                new ConfigDescription("Place the Guild Banner within this many metres of a free circle to sell it.",
                    new AcceptableValueRange<float>(3f, 30f)));
            RadioSinJugadores = c.Bind("Guild outposts", "BuildOnlyWithNoPlayerWithin", 100f,
                new ConfigDescription("Outposts only build while no player is this close (m).",
                    new AcceptableValueRange<float>(40f, 300f)));
            IngresoPuestoPorDia = c.Bind("Guild outposts", "IncomePerDay", 10,
                Rango("Gold an outpost earns per game day from passing travellers (fares paid by players are added too).", 0, 500));
            // This has a plain string description, so BepInEx checks no format or range on it.
            CostesEtapas = c.Bind("Guild outposts", "StageCosts", "40,60,80,120",
                "Gold the outpost needs for stage 2 (fire), 3 (torches), 4 (scroll vendor and bank) and 5 (guards).");
            CosteMejora = c.Bind("Guild outposts", "UpgradeCost", 300,
                Rango("Gold for each upgrade after the ground stages (cabin, two-storey house, hall).", 1, 99999));
            MaxMejoras = c.Bind("Guild outposts", "MaxUpgrades", 3,
                Rango("Upgrades (buildings) per outpost: 1 cabin, 2 two-storey house, 3 hall.", 0, 10));
            // PuestoQueCrece.Iniciar only consults this for circles whose seller is 0, and it only
            // does so the first time the outpost's ZDO is set up.
            EstablecidosDeCadaDiez = c.Bind("Guild outposts", "EstablishedOutOfTen", 5,
                Rango("Guild circles of the world that start as a full ground outpost (the rest start with only the banner).", 0, 10));
        }

        /// <summary>
        /// Wraps the description with an inclusive int range. BepInEx clamps values that fall
        /// outside it, so an edited file with Fare = 5000 is read as 999.
        /// </summary>
        static ConfigDescription Rango(string texto, int min, int max) {
            return new ConfigDescription(texto, new AcceptableValueRange<int>(min, max));
        }
    }
}
