/*
 * Tracks the local player's adventurer-guild rank. Kills, diary feats above a baseline and
 * provider points combine into an advance score, and GremioRules turns that score into a rank,
 * with each rank also needing its required boss. Harmony patches on Character.OnDeath send kill
 * and boss-defeat records over routed RPCs, or handle them directly when no RPC instance exists.
 * Boss hits by the local player are timestamped, so a boss counts for a player who hit it within
 * 600 seconds or who delivered the final blow. Tick prunes old hits and raises the stored rank,
 * and the stored rank drives the trader discount; all per-player state lives as strings in
 * Player.m_customData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Npc;
using UnityEngine;

namespace PRIRONOR.Core.Especialidades
{
    /// <summary>
    /// El gremio de aventureros. El rango sale del avance del jugador (bajas,
    /// hazanas del diario y lo propio del proveedor) y de los jefes exigidos
    /// por cada rango. El rango guardado solo sube con el avance.
    /// </summary>
    public static class Gremio
    {
        /// <summary>
        /// Qué pesa cada hazana de menú cuando no hay proveedor dándole peso.
        /// </summary>
        public const float HazanaSinProveedor = 2f;

        /// <summary>
        /// Keys into m_customData; the boss entry holds boss keys joined by commas, and the kill
        /// entry holds weighted points, not a raw count.
        /// </summary>
        private const string BaseHazanasKey = "PRIRONOR.Core.Gremio.BaseHazanas";
        private const string BossesKey = "PRIRONOR.Core.Jefes";
        private const string RankKey = "PRIRONOR.Core.Gremio";
        private const string KillsKey = "PRIRONOR.Core.Gremio.Kills";

        public static readonly string[] Ranks = { "F", "E", "D", "C", "B", "A", "S" };
        /// <summary>
        /// Default advance thresholds indexed by rank; rank F (index 0) needs nothing.
        /// </summary>
        private static readonly int[] KillsPorDefecto = { 0, 60, 240, 600, 1500, 3600, 8000 };
        /// <summary>
        /// An empty entry means that rank needs no boss; ComputedRank treats it as already met.
        /// </summary>
        private static readonly string[] JefePorRango = { "", "", "", "", "", "", "" };
        /// <summary>
        /// Scratch buffer that every ComputedRank call overwrites, so its contents only hold right
        /// after that call.
        /// </summary>
        private static readonly bool[] JefesOk = new bool[7];
        /// <summary>
        /// Maps a boss defeat key to the Time.time of the last local hit on that boss; it is
        /// cleared whenever the owning player changes.
        /// </summary>
        private static readonly Dictionary<string, float> RecentBossHits = new Dictionary<string, float>();
        /// <summary>
        /// Snapshot of the hit entries, so Tick can remove expired entries from the dictionary
        /// while it walks them.
        /// </summary>
        private static readonly List<KeyValuePair<string, float>> _jefesTick = new List<KeyValuePair<string, float>>();

        /// <summary>
        /// Parsed thresholds, reused until the config string differs from the one that produced
        /// them.
        /// </summary>
        private static int[] _killsNeeded;
        private static string _killsCfg;
        private static Player _duenoGolpes;
        /// <summary>
        /// A single cache shared across players; it is rebuilt whenever the raw boss string read
        /// for a player differs.
        /// </summary>
        private static string _bossesRaw;
        private static HashSet<string> _bosses;

        private static ProgresionGremio _proveedor;
        /// <summary>
        /// Registering again replaces the previous provider. With no provider nobody is a member,
        /// so Avance, Rango and Discount all return 0.
        /// </summary>
        public static void RegistrarProgresion(ProgresionGremio progresion) { _proveedor = progresion; }
        public static bool HayProveedor => _proveedor != null;

        public static bool Miembro(Player p)
        {
            if (p == null || _proveedor == null) return false;
            // A provider with no Afiliado test accepts every player.
            if (_proveedor.Afiliado == null) return true;
            // An exception is logged once under its key and treated as not a member.
            try { return _proveedor.Afiliado(p); }
            catch (Exception e) { AvisoUnaVez.Log("gremio.afiliado", e); return false; }
        }

        /// <summary>
        /// Apunta las hazanas que el jugador ya tenía al ingresar: el avance
        /// solo cuenta las nuevas.
        /// </summary>
        public static void MarcarIngreso(Player p)
        {
            // Stores the current feat count, which Avance later subtracts so only feats earned
            // after joining count.
            if (p != null) p.m_customData[BaseHazanasKey] = Hazanas(p).ToString();
        }

        private static int BaseHazanas(Player p)
        {
            // A missing or unparsable value counts as a baseline of 0.
            if (!p.m_customData.TryGetValue(BaseHazanasKey, out string v) || !int.TryParse(v, out int b)) return 0;
            return b;
        }

        public static ProgresionGremio Proveedor => _proveedor;

        public static event Action<Player, BajaGremio> AlVencer;
        /// <summary>Salto de rango, con el rango nuevo (0..6 = F..S).</summary>
        public static event Action<Player, int> AlAscender;

        public static int[] KillsNeeded()
        {
            string cfg = CoreConfig.GremioKillsPorRango?.Value ?? "";
            // Parses again only when the config text changes.
            if (_killsNeeded != null && _killsCfg == cfg) return _killsNeeded;
            _killsCfg = cfg;
            _killsNeeded = CalcularKills(cfg);
            return _killsNeeded;
        }

        private static int[] CalcularKills(string cfg)
        {
            // Example: "100,300" gives {0,100,300,600,1500,3600,8000}. Only the first five parts
            // are read, into ranks E to A, and unparsable parts keep the default. An empty string
            // splits into one empty part, which fails to parse, so the defaults stay.
            string[] partes = cfg.Split(',');
            int[] kills = (int[])KillsPorDefecto.Clone();
            for (int i = 1; i <= 5 && i - 1 < partes.Length; i++)
            {
                if (int.TryParse(partes[i - 1].Trim(), out int n)) kills[i] = n;
            }
            // S must sit above A: if the config sets A to 9000, S becomes 9001.
            kills[6] = Math.Max(kills[6], kills[5] + 1);
            return kills;
        }

        public static string JefeDeRango(int rank)
        {
            // Out-of-range ranks clamp, so -1 reads the F entry and 10 reads the S entry.
            return JefePorRango[Mathf.Clamp(rank, 0, JefePorRango.Length - 1)];
        }

        public static int Kills(Player p)
        {
            if (!p.m_customData.TryGetValue(KillsKey, out string v) || !int.TryParse(v, out int b)) return 0;
            return b;
        }

        public static void AddKill(Player p, Character c)
        {
            AddKill(p, c.GetLevel(), c.IsBoss());
        }

        public static void AddKill(Player p, int nivel, bool jefe)
        {
            // A boss is worth 10 points. Other kills are worth their level clamped to 1..3, so
            // level 5 gives 3 and level 0 gives 1.
            int puntos = jefe ? 10 : Mathf.Clamp(nivel, 1, 3);
            p.m_customData[KillsKey] = (Kills(p) + puntos).ToString();
        }

        public static int[] Necesario()
        {
            // When the provider supplies thresholds, they replace the configured kill thresholds
            // entirely.
            return _proveedor?.Necesario ?? KillsNeeded();
        }

        /// <summary>
        /// Lo que una baja vale de avance: 1 sin proveedor.
        /// </summary>
        public static float PesoBaja => _proveedor?.PorBaja ?? 1f;
        /// <summary>Lo que una hazana de menú vale de avance.</summary>
        public static float PesoHazana => _proveedor?.PorHazana ?? HazanaSinProveedor;

        /// <summary>
        /// Lo propio registrado por el proveedor: 0 sin proveedor o si da error.
        /// </summary>
        public static int Propios(Player p)
        {
            if (p == null || _proveedor == null || _proveedor.Propios == null) return 0;
            // Negative provider values clamp to 0.
            try { return Math.Max(0, _proveedor.Propios(p)); }
            catch (Exception e) { AvisoUnaVez.Log("gremio.propios", e); return 0; }
        }

        /// <summary>
        /// Las hazanas del propio diario.
        /// </summary>
        public static int Hazanas(Player p) => Diario.Cronica.Hazanas(p);

        public static int Avance(Player p)
        {
            // Example with weights of 1: 50 kill points, 7 feats against a baseline of 3, and 5
            // provider points give 50 + 4 + 5 = 59. If the feat count falls below the baseline,
            // the feat term is 0.
            if (!Miembro(p)) return 0;
            return GremioRules.Avance(Kills(p),
                Math.Max(0, Hazanas(p) - BaseHazanas(p)), Propios(p), PesoBaja, PesoHazana);
        }

        public static int Rango(Player p)
        {
            if (!Miembro(p)) return 0;
            // Taking the maximum keeps a rank reached by progress from showing lower before Tick
            // stores it. It also keeps a raised stored rank from being undercut by a lower
            // computed one.
            return Math.Max(StoredRank(p), ComputedRank(p));
        }

        /// <summary>
        /// El rango guardado pasa a seguir el avance, también hacia abajo.
        /// </summary>
        public static void AjustarAlAvance(Player p)
        {
            // Unlike Tick and AsegurarRangoMinimo, this can lower the stored rank.
            if (p != null) p.m_customData[RankKey] = ComputedRank(p).ToString();
        }

        /// <summary>
        /// Sube el rango guardado hasta el mínimo dado; nunca lo baja.
        /// </summary>
        public static void AsegurarRangoMinimo(Player p, int rango)
        {
            // The rank is clamped first, so out-of-range requests store F..S.
            rango = Mathf.Clamp(rango, 0, Ranks.Length - 1);
            if (p == null || rango <= StoredRank(p)) return;
            p.m_customData[RankKey] = rango.ToString();
        }

        internal static void Vencido(Player p, BajaGremio baja)
        {
            // Kills by companions, and kills by non-members, add no points but still raise
            // AlVencer.
            if (!baja.PorCompanero && Gremio.Miembro(p))
                Gremio.AddKill(p, baja.Nivel, baja.Jefe);
            AlVencer?.Invoke(p, baja);
        }

        private static void PrepararGolpes(Player p)
        {
            // The hit record belongs to one player; switching players discards the earlier
            // timestamps.
            if (_duenoGolpes == p) return;
            _duenoGolpes = p;
            RecentBossHits.Clear();
        }

        public static float Points(Player p)
        {
            // The sum of levels across all specialities.
            return Especialidades.All.Sum(e => Especialidades.Level(p, e));
        }

        private static HashSet<string> Cache(Player p)
        {
            // A null player or a missing entry reads as an empty boss list.
            string raw = p != null && p.m_customData.TryGetValue(BossesKey, out string v) ? v ?? "" : "";
            if (_bosses == null || _bossesRaw != raw)
            {
                _bossesRaw = raw;
                // The returned set is the shared cache. Bosses hands out a copy so callers cannot
                // alter it, while TieneJefe reads it directly.
                _bosses = string.IsNullOrEmpty(raw) ? new HashSet<string>() : new HashSet<string>(raw.Split(','));
            }
            return _bosses;
        }

        public static HashSet<string> Bosses(Player p)
        {
            return new HashSet<string>(Cache(p));
        }

        public static bool TieneJefe(Player p, string key)
        {
            return Cache(p).Contains(key);
        }

        public static int StoredRank(Player p)
        {
            if (!p.m_customData.TryGetValue(RankKey, out string v) || !int.TryParse(v, out int b)) return 0;
            return b;
        }

        public static int ComputedRank(Player p)
        {
            for (int i = 0; i < JefesOk.Length; i++)
            {
                string jefe = JefeDeRango(i);
                // A rank's boss counts as met when none is required, when the player's list has
                // it, or when the world has that global key set.
                JefesOk[i] = jefe == "" || TieneJefe(p, jefe)
                    || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(jefe));
            }
            return GremioRules.Rango(Avance(p), Necesario(), JefesOk);
        }

        public static void NoteBossHit(Character boss)
        {
            // Hits are always recorded against the local player's record.
            PrepararGolpes(Player.m_localPlayer);
            // Bosses without a defeat key are not tracked.
            if (!string.IsNullOrEmpty(boss.m_defeatSetGlobalKey))
                RecentBossHits[boss.m_defeatSetGlobalKey] = Time.time;
        }

        internal static void ConfirmarJefe(string clave, long rematador)
        {
            var p = Player.m_localPlayer;
            // Only keys listed in FuerzaRules.ClavesJefes can be credited.
            if (p == null || Array.IndexOf(FuerzaRules.ClavesJefes, clave) < 0) return;
            PrepararGolpes(p);
            bool golpeReciente = RecentBossHits.TryGetValue(clave, out float cuando) && Time.time - cuando <= 600f;
            // Credit requires either a local hit within 600 seconds or that the local player's ID
            // matches the player who landed the last blow.
            if (!golpeReciente && p.GetPlayerID() != rematador) return;
            // The hit is consumed, so a later confirmation for the same boss needs a fresh hit or
            // the final blow.
            RecentBossHits.Remove(clave);
            AddBoss(p, clave);
        }

        public static void AddBoss(Player p, string key)
        {
            var jefes = Bosses(p);
            // A boss already on the list brings no message and no event.
            if (!jefes.Add(key)) return;
            // Rewriting the raw string makes Cache rebuild its set on the next read.
            p.m_customData[BossesKey] = string.Join(",", jefes);
            p.Message(MessageHud.MessageType.TopLeft, Tr.Get("core_guild_records_victory_over_boss"));
            EventosCore.Jefe(p, key);
        }

        public static void Tick(Player p)
        {
            PrepararGolpes(p);
            // Hits older than 600 seconds are pruned, but only while a ZoneSystem instance exists.
            if (ZoneSystem.instance != null)
            {
                _jefesTick.Clear();
                _jefesTick.AddRange(RecentBossHits);
                foreach (var golpe in _jefesTick)
                {
                    if (Time.time - golpe.Value > 600f) RecentBossHits.Remove(golpe.Key);
                }
            }
            if (!Miembro(p)) return;
            int guardado = StoredRank(p);
            int calculado = ComputedRank(p);
            // The stored rank only rises here. A jump of several ranks announces and records only
            // the final one.
            if (calculado <= guardado) return;
            p.m_customData[RankKey] = calculado.ToString();
            p.Message(MessageHud.MessageType.Center,
                Tr.Get("core_adventurers_guild_promotes_rank", new object[] { Ranks[calculado] }));
            // The chronicle entry is keyed by rank letter, so each rank is noted once.
            Cronica.AnotarUnaVez(p, "gremio.rango." + Ranks[calculado], "cronica_guild_rank",
                new string[] { Ranks[calculado] });
            AlAscender?.Invoke(p, calculado);
        }

        public static float Discount(Player p)
        {
            if (!Miembro(p)) return 0f;
            int rango = StoredRank(p);
            // Thresholds by stored rank: S gives 15%, A gives 10%, C and B give 5%, and lower
            // ranks give nothing.
            if (rango >= 6) return 0.15f;
            if (rango >= 5) return 0.1f;
            if (rango >= 3) return 0.05f;
            return 0f;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    public static class BossHitPatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            // Only hits whose attacker is the local player are timestamped.
            if (hit != null && __instance.IsBoss() && Player.m_localPlayer != null
                && hit.GetAttacker() == Player.m_localPlayer)
                Gremio.NoteBossHit(__instance);
        }
    }

    [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
    public static class TraderDiscountPatch
    {
        static void Postfix(ref List<Trader.TradeItem> __result)
        {
            var p = Player.m_localPlayer;
            if (p == null || __result == null || !CoreConfig.DescuentosGremio.Value) return;
            float discount = Gremio.Discount(p);
            if (discount <= 0f) return;
            // Each item's public fields are copied into a new TradeItem and only the copy is
            // discounted, so the prices on the original entries stay unchanged.
            __result = __result.Select(item =>
            {
                var copia = new Trader.TradeItem();
                foreach (var campo in typeof(Trader.TradeItem).GetFields())
                    campo.SetValue(copia, campo.GetValue(item));
                // Example: price 20 at 15% gives 17. The floor of 1 keeps a price of 1 at 5%
                // (0.95) from rounding down to 0.
                copia.m_price = Mathf.Max(1, Mathf.RoundToInt(item.m_price * (1f - discount)));
                return copia;
            }).ToList();
        }
    }

    public sealed class ProgresionGremio
    {
        /// <summary>
        /// When set, these replace the configured kill thresholds, indexed F..S.
        /// </summary>
        public int[] Necesario;
        public Func<Player, int> Propios;
        public string PropiosKey;
        public string UnidadKey;
        public string PistaKey;
        /// <summary>
        /// A null value accepts every player as a member.
        /// </summary>
        public Func<Player, bool> Afiliado;
        /// <summary>
        /// Weights applied to kill points and to new feats in Avance; negative values count as 0
        /// there.
        /// </summary>
        public float PorBaja = 1f;
        public float PorHazana = 1f;
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class BajasGremio
    {
        private const string Rpc = "MT_GremioBaja";

        static void Prefix(Character __instance)
        {
            // Player deaths and tamed creatures never count.
            if (__instance == null || __instance is Player || __instance.IsTamed()) return;
            var ultimo = Campos.UltimoGolpe(__instance);
            var atacante = ultimo?.GetAttacker();
            // The last blow must come from an enemy of the victim.
            if (atacante == null || !BaseAI.IsEnemy(atacante, __instance)) return;
            long pista;
            bool porCompanero;
            if (atacante is Player jugador)
            {
                pista = jugador.GetPlayerID();
                porCompanero = false;
            }
            else
            {
                // A companion's kill is credited to its leader and flagged, which gives no points
                // but still raises AlVencer.
                var comp = Companeros.De(atacante);
                if (comp == null || comp.LiderId == 0) return;
                pista = comp.LiderId;
                porCompanero = true;
            }
            if (pista == 0) return;
            string prefab = Utils.GetPrefabName(__instance.gameObject);
            // The write order must match the read order in Recibir.
            var pkg = new ZPackage();
            pkg.Write(pista);
            pkg.Write(prefab ?? "");
            pkg.Write(__instance.GetLevel());
            pkg.Write(__instance.IsBoss());
            pkg.Write(porCompanero);
            pkg.Write(__instance.transform.position);
            // Target 0 routes the kill to every peer; with no RPC system, the package is rewound
            // and handled locally.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
            else { pkg.SetPos(0); Recibir(0L, pkg); }
        }

        private static void Recibir(long remitente, ZPackage pkg)
        {
            var p = Player.m_localPlayer;
            if (p == null || pkg == null) return;
            long id = pkg.ReadLong();
            // Every client receives the kill, but only the one whose player ID matches acts on it.
            if (p.GetPlayerID() != id) return;
            string prefab = pkg.ReadString();
            int nivel = pkg.ReadInt();
            bool jefe = pkg.ReadBool();
            bool porCompanero = pkg.ReadBool();
            Vector3 sitio = pkg.ReadVector3();
            var baja = new BajaGremio { Prefab = prefab, Nivel = nivel, Jefe = jefe,
                PorCompanero = porCompanero, Sitio = sitio };
            Gremio.Vencido(p, baja);
        }

        internal static void RegistrarRpc()
        {
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.Register<ZPackage>(Rpc, Recibir);
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    public static class BajasGremioRpcPatch
    {
        /// <summary>
        /// Registration happens on ZNet Awake, so the RPC handler exists before any kills are sent.
        /// </summary>
        static void Postfix() => BajasGremio.RegistrarRpc();
    }

    public static class GremioRules
    {
        public static int Avance(int bajas, int hazanas, int propios, float porBaja, float porHazana)
        {
            // Negative counts and weights clamp to 0, and the sum is computed in double to avoid
            // integer overflow.
            double total = (double)Math.Max(0, bajas) * Math.Max(0f, porBaja)
                + (double)Math.Max(0, hazanas) * Math.Max(0f, porHazana)
                + Math.Max(0, propios);
            // Totals past int.MaxValue saturate at that value.
            if (total >= int.MaxValue) return int.MaxValue;
            return (int)Math.Floor(total);
        }

        public static int Aporte(int cantidad, float peso)
        {
            // The result is floored, so 3 at weight 2.5 gives 7.
            return (int)Math.Floor((double)Math.Max(0, cantidad) * Math.Max(0f, peso));
        }

        public static int Rango(int avance, int[] necesario, bool[] jefeOk)
        {
            if (necesario == null) return 0;
            int rango = 0;
            for (int i = 1; i < necesario.Length; i++)
            {
                // Missing or null boss flags count as met.
                bool jefe = jefeOk == null || i >= jefeOk.Length || jefeOk[i];
                // Ranks are walked in order and the walk stops at the first unmet threshold or
                // boss, so no rank can be skipped. Example: an advance of 700 with the defaults
                // gives rank 3 (C); if rank D's boss is missing, the result is 1 (E).
                if (avance < necesario[i] || !jefe) break;
                rango = i;
            }
            return rango;
        }
    }

    /// <summary>
    /// Los jefes vencidos del mundo: quien los golpeó hace poco o quien los
    /// remató los apunta en su registro de jefes.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class JefesVencidos
    {
        private const string Rpc = "MT_GremioJefeVencido";

        static void Prefix(Character __instance)
        {
            if (__instance == null || !__instance.IsBoss()) return;
            string clave = __instance.m_defeatSetGlobalKey;
            // Only bosses whose defeat key is in the shared list are reported.
            if (Array.IndexOf(PRIRONOR.Core.Npc.FuerzaRules.ClavesJefes, clave) < 0) return;
            var ultimo = Campos.UltimoGolpe(__instance);
            var atacante = ultimo?.GetAttacker();
            var jugador = atacante as Player;
            var comp = jugador == null && atacante != null
                ? Companeros.De(atacante) : null;
            // If the last blow came from neither a player nor a companion, pista is 0, and a boss
            // can then be credited only through a recent hit.
            long pista = jugador != null ? jugador.GetPlayerID()
                : comp != null ? comp.LiderId : 0L;
            // Every client receives the key and checks its own hit record or player ID in
            // ConfirmarJefe.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, clave, pista);
            else Gremio.ConfirmarJefe(clave, pista);
        }

        internal static void Registrar()
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.Register<string, long>(Rpc,
                    (remitente, clave, jugador) => Gremio.ConfirmarJefe(clave, jugador));
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class JefesVencidosRpcPatch
    {
        static void Postfix() => JefesVencidos.Registrar();
    }
}
