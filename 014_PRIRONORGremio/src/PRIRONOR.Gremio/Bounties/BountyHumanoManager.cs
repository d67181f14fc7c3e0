/*
 * Keeps a fixed catalog of five human outlaw bounties, filled once by the static constructor. Each
 * entry holds localization keys, a creature prefab name, a required guild rank, gold and point
 * rewards, health and a weapon. Accepting a bounty writes its id into the player's custom data
 * under one key, so only one bounty is active and a new one replaces the old. When a defeated
 * prefab matches the active entry, the reward path clears that key, marks the id defeated, pays
 * coins, adds points and one kill, announces the result and sends the new totals to the guild
 * ranking. RegisterPrefabs builds one boss creature per entry from a Draugr base.
 */
using System.Collections.Generic;
using System.Text;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Core;
using PRIRONOR.Core.I18n;
using PRIRONOR.Gremio.Ranking;
using UnityEngine;

namespace PRIRONOR.Gremio.Bounties
{
    /// <summary>
    /// Descriptor estático de un bandido / forajido humano cazable del Gremio de Aventureros.
    /// </summary>
    public class BountyHumanoDef
    {
        /// <summary>
        /// Compared case-insensitively by every lookup here, and appended to KeyBountyDefeated to
        /// form the per-bounty defeated flag.
        /// </summary>
        public string Id { get; set; }
        public string NombreKey { get; set; }
        public string TituloKey { get; set; }
        public string DescKey { get; set; }
        /// <summary>
        /// Serves both as the name of the registered creature and as the value OnPrefabVencido
        /// compares against the defeated prefab's name.
        /// </summary>
        public string PrefabName { get; set; }
        public string BiomaNombreKey { get; set; }
        /// <summary>
        /// Used by its enum integer value for the hunt check. It also picks the Draugr base, the
        /// equipment tier and the fixed combat rank.
        /// </summary>
        public Quests.RangoAventurero RangoRequerido { get; set; }
        public int RecompensaOro { get; set; }
        public int RecompensaPuntos { get; set; }
        public float SaludBase { get; set; }
        public string ArmaPrefab { get; set; }

        public BountyHumanoDef(string id, string nombreKey, string tituloKey, string descKey, string prefabName,
                               string biomaNombreKey, Quests.RangoAventurero rangoRequerido, int recompensaOro,
                               int recompensaPuntos, float saludBase, string armaPrefab)
        {
            Id = id;
            NombreKey = nombreKey;
            TituloKey = tituloKey;
            DescKey = descKey;
            PrefabName = prefabName;
            BiomaNombreKey = biomaNombreKey;
            RangoRequerido = rangoRequerido;
            RecompensaOro = recompensaOro;
            RecompensaPuntos = recompensaPuntos;
            SaludBase = saludBase;
            ArmaPrefab = armaPrefab;
        }
    }

    /// <summary>
    /// Gestor de Cazarrecompensas Humanos del Gremio de Aventureros.
    /// Implementa el catálogo de bandidos cazables (Garreth, Malakor, Valen, Kira, Lord Vane),
    /// gestiona la aceptación, el seguimiento de kills y otorga oro / reputación automáticamente.
    /// </summary>
    public static class BountyHumanoManager
    {
        /// <summary>
        /// The stored value is always the catalog's Id as written there, not the casing the caller
        /// passed to AceptarBounty.
        /// </summary>
        public const string KeyActiveBounty = "mt_guild_active_bounty";
        /// <summary>
        /// Prefix only: the full key is this plus the bounty id, and OnForajidoDerrotado sets it to
        /// "1".
        /// </summary>
        public const string KeyBountyDefeated = "mt_guild_bounty_defeated_";

        // Margen: el jugador puede cazar forajidos de hasta un rango por encima del suyo.
        public const int RangosPorEncima = 1;

        /// <summary>
        /// Entry order is the order shown on the board and the order RegisterPrefabs registers
        /// creatures in.
        /// </summary>
        public static readonly List<BountyHumanoDef> Catalogo = new List<BountyHumanoDef>();

        static BountyHumanoManager()
        {
            // Running this in the static constructor means the catalog is filled before any member
            // of the class is first used.
            RegisterCatalog();
        }

        private static void RegisterCatalog()
        {
            // Clearing first keeps a repeated call from adding each outlaw twice.
            Catalogo.Clear();

            // 1. Garreth el Cruel (Rango E, Bosque Negro, 140 Oro)
            Catalogo.Add(new BountyHumanoDef(
                id: "garreth",
                nombreKey: "gremio_bounty_garreth_name",
                tituloKey: "gremio_bounty_garreth_title",
                descKey: "gremio_bounty_garreth_desc",
                prefabName: "MT_Bounty_Garreth",
                biomaNombreKey: "gremio_biome_blackforest",
                rangoRequerido: Quests.RangoAventurero.E,
                recompensaOro: 140,
                recompensaPuntos: 90,
                saludBase: 350f,
                armaPrefab: "Battleaxe"
            ));

            // 2. Malakor el Pútrido (Rango C, Pantano, 280 Oro)
            Catalogo.Add(new BountyHumanoDef(
                id: "malakor",
                nombreKey: "gremio_bounty_malakor_name",
                tituloKey: "gremio_bounty_malakor_title",
                descKey: "gremio_bounty_malakor_desc",
                prefabName: "MT_Bounty_Malakor",
                biomaNombreKey: "gremio_biome_swamp",
                rangoRequerido: Quests.RangoAventurero.C,
                recompensaOro: 280,
                recompensaPuntos: 180,
                saludBase: 650f,
                armaPrefab: "MaceIron"
            ));

            // 3. Valen Puño-de-Hierro (Rango B, Montañas, 480 Oro)
            Catalogo.Add(new BountyHumanoDef(
                id: "valen",
                nombreKey: "gremio_bounty_valen_name",
                tituloKey: "gremio_bounty_valen_title",
                descKey: "gremio_bounty_valen_desc",
                prefabName: "MT_Bounty_Valen",
                biomaNombreKey: "gremio_biome_mountain",
                rangoRequerido: Quests.RangoAventurero.B,
                recompensaOro: 480,
                recompensaPuntos: 300,
                saludBase: 1100f,
                armaPrefab: "SwordSilver"
            ));

            // 4. Ladrona Kira (Rango A, Llanura, 850 Oro)
            Catalogo.Add(new BountyHumanoDef(
                id: "kira",
                nombreKey: "gremio_bounty_kira_name",
                tituloKey: "gremio_bounty_kira_title",
                descKey: "gremio_bounty_kira_desc",
                prefabName: "MT_Bounty_Kira",
                biomaNombreKey: "gremio_biome_plains",
                rangoRequerido: Quests.RangoAventurero.A,
                recompensaOro: 850,
                recompensaPuntos: 500,
                saludBase: 1600f,
                armaPrefab: "KnifeBlackMetal"
            ));

            // 5. Lord Vane el Renegado (Rango S, Tierras Brumosas, 1800 Oro)
            Catalogo.Add(new BountyHumanoDef(
                id: "vane",
                nombreKey: "gremio_bounty_vane_name",
                tituloKey: "gremio_bounty_vane_title",
                descKey: "gremio_bounty_vane_desc",
                prefabName: "MT_Bounty_LordVane",
                biomaNombreKey: "gremio_biome_mistlands",
                rangoRequerido: Quests.RangoAventurero.S,
                recompensaOro: 1800,
                recompensaPuntos: 900,
                saludBase: 2800f,
                armaPrefab: "THSwordKrom"
            ));
        }

        /// <summary>
        /// Linear scan that returns the first case-insensitive match. A null or empty id returns
        /// null, so callers can pass the result of GetActiveBountyId straight in.
        /// </summary>
        public static BountyHumanoDef GetBountyById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < Catalogo.Count; i++)
            {
                if (string.Equals(Catalogo[i].Id, id, System.StringComparison.OrdinalIgnoreCase))
                {
                    return Catalogo[i];
                }
            }
            return null;
        }

        /// <summary>Comprueba si el jugador tiene rango suficiente para cazar este forajido.</summary>
        public static bool PuedeCazar(Player p, BountyHumanoDef b)
        {
            if (p == null || b == null) return false;
            Quests.RangoAventurero rankActual = Quests.GuildQuestManager.GetPlayerRank(p);
            // Compares enum integer values with a one-step margin. If the player's rank value is 2
            // and the required value is 3, then 2 + 1 >= 3 and the hunt is allowed; a required
            // value of 4 fails.
            return (int)rankActual + RangosPorEncima >= (int)b.RangoRequerido;
        }

        public static bool IsBountyActive(Player player, string bountyId)
        {
            if (player == null || string.IsNullOrEmpty(bountyId)) return false;
            // A missing key means no bounty is active, so the method returns false instead of
            // comparing against null.
            if (player.m_customData.TryGetValue(KeyActiveBounty, out string savedId))
            {
                return string.Equals(savedId, bountyId, System.StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        public static string GetActiveBountyId(Player player)
        {
            if (player == null) return null;
            if (player.m_customData.TryGetValue(KeyActiveBounty, out string savedId))
            {
                return savedId;
            }
            return null;
        }

        /// <summary>
        /// Unknown ids fail without a message, while a rank that is too low shows a centered
        /// notice. A successful call overwrites any bounty that was already active, with no
        /// confirmation.
        /// </summary>
        public static bool AceptarBounty(Player player, string bountyId)
        {
            if (player == null) return false;

            BountyHumanoDef def = GetBountyById(bountyId);
            if (def == null)
            {
                return false;
            }

            if (!PuedeCazar(player, def))
            {
                player.Message(MessageHud.MessageType.Center, Tr.Get("gremio_rank_too_low"));
                return false;
            }

            player.m_customData[KeyActiveBounty] = def.Id;

            string name = Tr.Get(def.NombreKey);
            string biome = Tr.Get(def.BiomaNombreKey);
            // Format arguments are {0} the localized name, {1} the localized biome and {2} the
            // gold reward.
            string report = string.Format(Tr.Get("gremio_bounty_accepted"), name, biome, def.RecompensaOro);

            player.Message(MessageHud.MessageType.Center, report);
            ((Terminal)Chat.instance)?.AddString("[Gremio] <color=#FF4444>" + report + "</color>");
            return true;
        }

        /// <summary>
        /// Kill hook. Rewards are paid only when the prefab name equals the active bounty's
        /// PrefabName, ignoring case. Killing an outlaw that was never accepted pays nothing.
        /// </summary>
        public static void OnPrefabVencido(Player player, string prefab)
        {
            if (player == null || string.IsNullOrEmpty(prefab)) return;
            string activeId = GetActiveBountyId(player);
            BountyHumanoDef b = GetBountyById(activeId);
            if (b != null && string.Equals(b.PrefabName, prefab, System.StringComparison.OrdinalIgnoreCase))
            {
                OnForajidoDerrotado(player, b.Id);
            }
        }

        /// <summary>
        /// Does not check that bountyId is the active bounty. It removes the active key in every
        /// case once the id resolves.
        /// </summary>
        public static void OnForajidoDerrotado(Player player, string bountyId)
        {
            if (player == null) return;

            BountyHumanoDef def = GetBountyById(bountyId);
            if (def == null) return;

            player.m_customData.Remove(KeyActiveBounty);
            // Written after the active key is removed, so the board no longer tags this outlaw as
            // active.
            player.m_customData[KeyBountyDefeated + def.Id] = "1";

            // Otorgar oro
            GameObject coinsPrefab = PrefabManager.Instance.GetPrefab("Coins");
            // Gold is added only when the Coins prefab resolves and the reward is positive.
            if (coinsPrefab != null && def.RecompensaOro > 0)
            {
                player.GetInventory().AddItem(coinsPrefab, def.RecompensaOro);
            }

            // Otorgar reputación
            int currentPoints = Quests.GuildQuestManager.GetPlayerPoints(player);
            // Example: a player with 100 points who defeats the first entry (90 points) ends with
            // 190, stored as text, and the same 190 is later passed to the ranking.
            int updatedPoints = currentPoints + def.RecompensaPuntos;
            player.m_customData["mt_guild_points"] = updatedPoints.ToString();

            // Sumar kills totales
            int kills = Quests.GuildQuestManager.GetPlayerTotalKills(player);
            // Each defeat adds exactly one kill to the guild total.
            int totalKills = kills + 1;
            player.m_customData["mt_guild_kills"] = totalKills.ToString();

            string bountyName = Tr.Get(def.NombreKey);
            string strMessage = string.Format(Tr.Get("gremio_bounty_defeated"), bountyName, def.RecompensaOro, def.RecompensaPuntos);
            player.Message(MessageHud.MessageType.Center, "☠ " + strMessage + " ☠");

            string serverMsg = string.Format("<color=#FFD700>★★ [Cazarrecompensas] ¡El forajido {0} ha caído ante {1}! Recompensa: {2} de Oro ★★</color>",
                                             bountyName, player.GetPlayerName(), def.RecompensaOro);
            ((Terminal)Chat.instance)?.AddString(serverMsg);

            // The chronicle entry is keyed as "bounty_" plus the id, with the localized name as
            // its only argument.
            Core.Diario.Cronica.AnotarUnaVez(player, "bounty_" + def.Id, "cronica_bounty_defeated", new[] { bountyName });

            // Registrar en el ranking del Gremio
            GuildRankingManager.RegisterPlayerScore(player, updatedPoints, totalKills);
        }

        /// <summary>
        /// Neither rank nor active state is checked here. Any catalog id whose prefab resolves is
        /// instantiated.
        /// </summary>
        public static bool SpawnForajido(Player player, string bountyId)
        {
            if (player == null) return false;

            BountyHumanoDef def = GetBountyById(bountyId);
            if (def == null) return false;

            GameObject prefab = PrefabManager.Instance.GetPrefab(def.PrefabName);
            if (prefab == null)
            {
                player.Message(MessageHud.MessageType.Center, "Error: Prefab del forajido no encontrado.");
                return false;
            }

            // The spawn point is 18 m along the player's facing and 0.5 m up. For a player at the
            // origin facing +Z it is (0, 0.5, 18), and the rotation looks back at the player.
            Vector3 spawnPos = player.transform.position + player.transform.forward * 18f + Vector3.up * 0.5f;
            GameObject spawned = Object.Instantiate(prefab, spawnPos, Quaternion.LookRotation(player.transform.position - spawnPos));

            if (spawned != null)
            {
                string name = Tr.Get(def.NombreKey);
                string report = string.Format(Tr.Get("gremio_bounty_spawned"), name);
                player.Message(MessageHud.MessageType.Center, report);
                ((Terminal)Chat.instance)?.AddString("[Gremio] <color=#FF4444>" + report + "</color>");
                return true;
            }

            return false;
        }

        /// <summary>
        /// A null player has no active id, so the board then shows no [ACTIVO] tag.
        /// </summary>
        public static string GetBountiesListString(Player player)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("════════════════════════════════════════════════════");
            sb.AppendLine("   ☠ " + Tr.Get("gremio_bounties_board_title") + " ☠");
            sb.AppendLine("   [" + Tr.Get("gremio_bounties_board_subtitle") + "]");
            sb.AppendLine("════════════════════════════════════════════════════");

            string activeId = GetActiveBountyId(player);

            for (int i = 0; i < Catalogo.Count; i++)
            {
                BountyHumanoDef b = Catalogo[i];
                string bName = Tr.Get(b.NombreKey);
                string bTitle = Tr.Get(b.TituloKey);
                string bBiome = Tr.Get(b.BiomaNombreKey);

                string flagActiva = string.Equals(activeId, b.Id, System.StringComparison.OrdinalIgnoreCase) ? "<color=#FF4444>[ACTIVO]</color> " : "";
                // {b.Id,-8} left-pads the id to 8 characters so the columns line up, and the rank
                // prints as its enum name.
                sb.AppendLine($"{flagActiva}• <color=#00FFCC>{b.Id,-8}</color> [{b.RangoRequerido}] <b>{bName}</b> — {bTitle}");
                sb.AppendLine($"    Bioma: {bBiome} | <color=#FFD700>Recompensa: {b.RecompensaOro} Oro / {b.RecompensaPuntos} pts</color>");
            }

            sb.AppendLine("════════════════════════════════════════════════════");
            sb.AppendLine("Para aceptar: <color=#00FFCC>gremio_bounty [id]</color> | Rastrear: <color=#00FFCC>gremio_hunt [id]</color>");
            sb.AppendLine("════════════════════════════════════════════════════");

            return sb.ToString();
        }

        /// <summary>
        /// Any entry whose base Draugr prefab cannot be resolved yet is skipped without a log, so
        /// this must run once vanilla prefabs are available.
        /// </summary>
        public static void RegisterPrefabs()
        {
            for (int i = 0; i < Catalogo.Count; i++)
            {
                RegisterSingleBounty(Catalogo[i]);
            }
        }

        /// <summary>Equipo del forajido: su arma y el resto del equipo legendario del tier indicado.</summary>
        private static GameObject[] Equipo(string arma, int tier)
        {
            // Builds a list with the given weapon first, falling back to SwordIron, then the
            // profession equipment for the tier.
            var lista = new System.Collections.Generic.List<GameObject>();
            GameObject wep = PrefabManager.Instance.GetPrefab(arma) ?? PrefabManager.Instance.GetPrefab("SwordIron");
            if (wep != null) lista.Add(wep);
            string[] resto = Core.Npc.MochilaRules.Equipo(Core.Npc.Oficio.Forajido, tier);
            // The weapon from arma takes the front of the list. An equipment array of two or fewer
            // entries leaves only the weapon.
            for (int i = 2; i < resto.Length; i++)   // omite las dos primeras entradas del equipo
            {
                GameObject p = PrefabManager.Instance.GetPrefab(resto[i]);
                if (p != null) lista.Add(p);
            }
            return lista.ToArray();
        }
        private static void RegisterSingleBounty(BountyHumanoDef def)
        {
            // 1. Determinar prefab base de Valheim a heredar (Draugr Estándar vs Draugr Elite)
            string baseParentPrefab = "Draugr";
            // Enum values at or above A use the elite base. In this catalog those are the A and S
            // entries.
            if (def.RangoRequerido >= Quests.RangoAventurero.A)
            {
                baseParentPrefab = "Draugr_Elite";
            }

            if (PrefabManager.Instance.GetPrefab(baseParentPrefab) == null)
            {
                return;
            }

            // Boss faction and a shared group name for every outlaw.
            CreatureConfig config = new CreatureConfig
            {
                Name = Tr.Token(def.NombreKey),
                Faction = Character.Faction.Boss,
                Group = "ForajidosGremio"
            };

            CustomCreature customCreature = new CustomCreature(def.PrefabName, baseParentPrefab, config);

            GameObject prefab = customCreature.Prefab;
            if (prefab == null) return;

            // Nombre, salud, velocidad y arma del forajido.
            Humanoid hum = prefab.GetComponent<Humanoid>();
            if (hum != null)
            {
                hum.m_name = Tr.Token(def.NombreKey);
                hum.m_health = def.SaludBase;
                hum.m_boss = true;
                // Forajido cazarrecompensas: velocidad alta.
                hum.m_speed = 5.2f;
                hum.m_runSpeed = 9.5f;
                GameObject wep = PrefabManager.Instance.GetPrefab(def.ArmaPrefab) ?? PrefabManager.Instance.GetPrefab("SwordIron");
                if (wep != null)
                {
                    // This single-weapon list is replaced after Humanizar by the full Equipo list.
                    // m_randomWeapon keeps only the weapon.
                    hum.m_defaultItems = new GameObject[] { wep };
                    hum.m_randomWeapon = new GameObject[] { wep };
                }
            }

            // Componente propio del forajido con los datos de su recompensa.
            ForajidoHumano fh = prefab.GetComponent<ForajidoHumano>();
            if (fh == null) fh = prefab.AddComponent<ForajidoHumano>();
            fh.BountyId = def.Id;
            fh.NombreKey = def.NombreKey;
            fh.TituloKey = def.TituloKey;
            fh.RecompensaOro = def.RecompensaOro;

            // Maps rank to equipment tier: S gives 6, A gives 5, B gives 4, C gives 3, and
            // anything below C gives 2. Example: the C-rank entry gets tier 3.
            int tier = (int)def.RangoRequerido >= (int)Quests.RangoAventurero.S ? 6
                     : (int)def.RangoRequerido >= (int)Quests.RangoAventurero.A ? 5
                     : (int)def.RangoRequerido >= (int)Quests.RangoAventurero.B ? 4
                     : (int)def.RangoRequerido >= (int)Quests.RangoAventurero.C ? 3 : 2;
            // Integer division: a 140 reward passes 35 and an 850 reward passes 212.
            Core.Npc.Humanizar.Aplicar(prefab, Core.Npc.Oficio.Forajido, false, false, def.RecompensaOro / 4);
            // Assigned after Humanizar, so this equipment is the final m_defaultItems value
            // written here.
            if (hum != null) hum.m_defaultItems = Equipo(def.ArmaPrefab, tier);

            // Combate de NPC con rango fijo según el rango requerido del forajido.
            Core.Npc.CombateNpc cb = prefab.GetComponent<Core.Npc.CombateNpc>() ?? prefab.AddComponent<Core.Npc.CombateNpc>();
            // The fixed combat rank is the raw enum value of the required rank, with role 0.
            cb.RangoFijo = (int)def.RangoRequerido;
            cb.RolFijo = 0;

            // Registered only after every component and stat on the prefab is set.
            CreatureManager.Instance.AddCreature(customCreature);
            Debug.Log($"[PRIRONOR.Gremio] Forajido Cazarrecompensas '{def.PrefabName}' registrado.");
        }
    }
}
