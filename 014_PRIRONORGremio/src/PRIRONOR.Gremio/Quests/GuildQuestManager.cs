/*
 * Holds the fixed catalog of guild quests, along with each player's guild points and total kills,
 * which are kept as strings in the player's custom data. The static constructor fills the catalog
 * once, and after that it is only read: quests are filtered by required rank, looked up by id, or
 * picked at random for a contract. Kills are forwarded to the contracts system. SumarRegistro adds
 * to the stored totals and then notifies the mailbox and the ranking. The stored point total is
 * also what the core progression reads as the player's own points.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Gremio.Quests
{
    public static class GuildQuestManager
    {
        public const string KeyPoints       = "mt_guild_points";
        public const string KeyKills        = "mt_guild_kills";
        public const string KeyActiveQuest  = "mt_guild_active_quest";
        public const string KeyActiveKills  = "mt_guild_active_kills";

        /// <summary>
        /// Filled by the static constructor before first use; nothing here changes it afterwards.
        /// </summary>
        private static readonly List<GuildQuestDef> Catalog;

        static GuildQuestManager()
        {
            Catalog = new List<GuildQuestDef>();
            RegisterCatalog();
        }

        private static void RegisterCatalog()
        {
            // Clearing first keeps a repeated call from duplicating entries.
            Catalog.Clear();
            // GetQuestById matches on the first argument, so ids must stay unique. The target
            // prefab may repeat, as Seeker does in two entries here.
            Catalog.Add(new GuildQuestDef("q_mist_patrol_2",      "gremio_q_mist_patrol_title",      "gremio_q_mist_patrol_desc",      "Seeker",           2,   240, 130, RangoAventurero.C).ConPruebas("Carapace", 1, 40));
            Catalog.Add(new GuildQuestDef("q_boar_5",             "gremio_q_boar_title",             "gremio_q_boar_desc",             "Boar",             5,    30,  20, RangoAventurero.F, new[] { "Boar_piggy" }).ConPruebas("RawMeat", 3, 60));
            Catalog.Add(new GuildQuestDef("q_neck_6",             "gremio_q_neck_title",             "gremio_q_neck_desc",             "Neck",             6,    25,  15, RangoAventurero.F).ConPruebas("NeckTail", 4, 60));
            Catalog.Add(new GuildQuestDef("q_greydwarf_8",        "gremio_q_greydwarf_title",        "gremio_q_greydwarf_desc",        "Greydwarf",        8,    60,  35, RangoAventurero.E).ConPruebas("GreydwarfEye", 5, 50));
            Catalog.Add(new GuildQuestDef("q_skeleton_6",         "gremio_q_skeleton_title",         "gremio_q_skeleton_desc",         "Skeleton",         6,   110,  65, RangoAventurero.D, new[] { "Skeleton_Poison" }).ConPruebas("BoneFragments", 6, 50));
            Catalog.Add(new GuildQuestDef("q_brute_3",            "gremio_q_brute_title",            "gremio_q_brute_desc",            "Greydwarf_Elite",  3,   140,  80, RangoAventurero.D, new[] { "Greydwarf_Shaman" }).ConPruebas("AncientSeed", 1, 40));
            Catalog.Add(new GuildQuestDef("q_draugr_8",           "gremio_q_draugr_title",           "gremio_q_draugr_desc",           "Draugr",           8,   200, 120, RangoAventurero.C, new[] { "Draugr_Ranged", "Draugr_Elite" }).ConPruebas("Entrails", 5, 50));
            Catalog.Add(new GuildQuestDef("q_leech_5",            "gremio_q_leech_title",            "gremio_q_leech_desc",            "Leech",            5,   180, 100, RangoAventurero.C).ConPruebas("Bloodbag", 4, 60));
            Catalog.Add(new GuildQuestDef("q_wolf_6",             "gremio_q_wolf_title",             "gremio_q_wolf_desc",             "Wolf",             6,   320, 180, RangoAventurero.B).ConPruebas("WolfPelt", 4, 60));
            Catalog.Add(new GuildQuestDef("q_drake_4",            "gremio_q_drake_title",            "gremio_q_drake_desc",            "Hatchling",        4,   350, 200, RangoAventurero.B).ConPruebas("FreezeGland", 3, 50));
            Catalog.Add(new GuildQuestDef("q_fuling_10",          "gremio_q_fuling_title",           "gremio_q_fuling_desc",           "Goblin",          10,   550, 300, RangoAventurero.A, new[] { "GoblinArcher", "GoblinBrute", "GoblinShaman" }).ConPruebas("BlackMetalScrap", 4, 50));
            Catalog.Add(new GuildQuestDef("q_lox_2",              "gremio_q_lox_title",              "gremio_q_lox_desc",              "Lox",              2,   600, 350, RangoAventurero.A).ConPruebas("LoxPelt", 2, 60));
            Catalog.Add(new GuildQuestDef("q_seeker_6",           "gremio_q_seeker_title",           "gremio_q_seeker_desc",           "Seeker",           6,  1200, 600, RangoAventurero.S, new[] { "SeekerBrute", "SeekerFlyer" }).ConPruebas("Carapace", 3, 50));
            Catalog.Add(new GuildQuestDef("q_gjall_1",            "gremio_q_gjall_title",            "gremio_q_gjall_desc",            "Gjall",            1,  1500, 800, RangoAventurero.S).ConPruebas("Bilebag", 1, 50));
        }

        /// <summary>
        /// Builds a new list on every call, holding in catalog order each quest whose required rank
        /// is at or below the given one. Callers can change the list without touching the catalog.
        /// </summary>
        public static List<GuildQuestDef> GetQuestsForRank(RangoAventurero maxRank)
        {
            var list = new List<GuildQuestDef>();
            for (int i = 0; i < Catalog.Count; i++)
            {
                if (Catalog[i].RequiredRank <= maxRank)
                    list.Add(Catalog[i]);
            }
            return list;
        }

        /// <summary>
        /// Linear search by exact, case-sensitive id; returns null when no entry matches.
        /// </summary>
        public static GuildQuestDef GetQuestById(string id)
        {
            for (int i = 0; i < Catalog.Count; i++)
            {
                if (Catalog[i].QuestId == id) return Catalog[i];
            }
            return null;
        }

        public static RangoAventurero GetPlayerRank(Player player) => EnlaceGremioCore.Rango(player);

        /// <summary>
        /// First collects quests whose required rank equals the given rank or sits one value below
        /// it. For example, rank value 3 draws from quests requiring 3 or 2. If that band is empty,
        /// it falls back to every quest at or below the rank. It returns null only when even that
        /// set is empty.
        /// </summary>
        public static GuildQuestDef ElegirContrato(RangoAventurero rango)
        {
            var faciles = new List<GuildQuestDef>();
            for (int i = 0; i < Catalog.Count; i++)
            {
                if (Catalog[i].RequiredRank <= rango && Catalog[i].RequiredRank >= rango - 1)
                    faciles.Add(Catalog[i]);
            }
            if (faciles.Count == 0) faciles = GetQuestsForRank(rango);
            // Random.Range with integer bounds excludes the upper bound, so the index always falls
            // inside the list.
            return faciles.Count > 0 ? faciles[UnityEngine.Random.Range(0, faciles.Count)] : null;
        }

        /// <summary>
        /// A null player, a missing key or a non-numeric stored value all count as 0.
        /// </summary>
        public static int GetPlayerPoints(Player player)
        {
            if (player == null) return 0;
            if (player.m_customData.TryGetValue(KeyPoints, out string str) && int.TryParse(str, out int val))
                return val;
            return 0;
        }

        /// <summary>
        /// Same parsing rules as the point total, applied to the kill count.
        /// </summary>
        public static int GetPlayerTotalKills(Player player)
        {
            if (player == null) return 0;
            if (player.m_customData.TryGetValue(KeyKills, out string str) && int.TryParse(str, out int val))
                return val;
            return 0;
        }

        /// <summary>
        /// The kill position is handed on unchanged alongside the prefab name.
        /// </summary>
        public static void OnMonsterKilled(Player player, string monsterPrefabName, UnityEngine.Vector3 sitio)
        {
            PRIRONOR.Gremio.Quests.Contratos.Baja(player, monsterPrefabName, sitio);
        }

        /// <summary>
        /// Adds the amounts to the stored totals. For example, 120 stored points plus 30 is saved
        /// as "150". A negative amount subtracts in the same way.
        /// </summary>
        internal static void SumarRegistro(Player player, int puntos, int bajas)
        {
            int puntosActualizados = GetPlayerPoints(player) + puntos;
            int bajasActualizadas = GetPlayerTotalKills(player) + bajas;

            // Both totals are written back before the mailbox check and the ranking update run,
            // and the ranking receives the same new totals.
            player.m_customData[KeyPoints] = puntosActualizados.ToString();
            player.m_customData[KeyKills] = bajasActualizadas.ToString();
            PRIRONOR.Gremio.Correo.Buzon.RevisarRango(player);
            PRIRONOR.Gremio.Ranking.GuildRankingManager.RegisterPlayerScore(player, puntosActualizados, bajasActualizadas);
        }
    }
}
