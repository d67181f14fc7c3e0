/*
 * Connects the guild quest system to the core guild progression. Iniciar registers the rank point
 * thresholds and the stored guild points as the progression's point source, and subscribes the
 * kill and promotion handlers. Rango reads a player's rank after two one-time fixups on the local
 * player. The first lifts the rank to any legacy stored value, and the second lowers a stored rank
 * that runs ahead of computed progress. Kills reported by the core are passed on to contracts and
 * to bounties.
 */
namespace PRIRONOR.Gremio.Quests
{
    using PRIRONOR.Core.Especialidades;
    using PRIRONOR.Core.Registro;

    public static class EnlaceGremioCore
    {
        private const string KeyRangoAntiguo = "mt_guild_rank";
        private const string KeyMigrado = "mt_guild_rank_migrated";
        private const string KeyAjustado = "mt_guild_rank_ajustado";

        public const float PuntosPorBaja = 0.5f;
        public const float PuntosPorHazana = 5f;
        /// <summary>
        /// Seven thresholds, one for each rank index from 0 to 6, which is the same range Rango
        /// clamps to.
        /// </summary>
        public static readonly int[] PuntosPorRango = new int[] { 0, 300, 1200, 3000, 7500, 18000, 40000 };

        public static void Iniciar()
        {
            Gremio.RegistrarProgresion(new ProgresionGremio
            {
                Necesario = PuntosPorRango,
                Propios = GuildQuestManager.GetPlayerPoints,
                PorBaja = PuntosPorBaja,
                PorHazana = PuntosPorHazana,
                PropiosKey = "gremio_diary_points",
                UnidadKey = "gremio_diary_req_points",
                PistaKey = "gremio_diary_hint",
                Afiliado = Afiliacion.Miembro,
            });
            Gremio.AlVencer += AlVencer;
            // The rank index is used directly to look up the rank's display name for the news
            // entry.
            Gremio.AlAscender += (p, rango) => Noticias.Pedir("rango", p.GetPlayerName(), Core.Especialidades.Gremio.Ranks[rango]);
            DiarioGremio.Registrar();
        }

        public static RangoAventurero Rango(Player p)
        {
            if (p == null) return RangoAventurero.F;
            Migrar(p);
            Ajustar(p);
            return (RangoAventurero)UnityEngine.Mathf.Clamp(Gremio.Rango(p), 0, 6);
        }

        private static void Migrar(Player p)
        {
            if (p != Player.m_localPlayer || p.m_customData.ContainsKey(KeyMigrado)) return;
            if (p.m_customData.TryGetValue(KeyRangoAntiguo, out string antiguo) && int.TryParse(antiguo, out int antiguoRango))
                Gremio.AsegurarRangoMinimo(p, antiguoRango);
            // The marker is written even when no legacy value exists or it fails to parse, so the
            // migration is never retried for this player.
            p.m_customData[KeyMigrado] = "1";
        }

        private static void Ajustar(Player p)
        {
            if (p != Player.m_localPlayer || p.m_customData.ContainsKey(KeyAjustado)) return;
            // The marker is set before the comparison, so the check runs once per player whether
            // or not an adjustment follows.
            p.m_customData[KeyAjustado] = "1";
            // Only a stored rank above the computed one is lowered and the mailbox rank reset; a
            // lower stored rank is left as it is.
            if (Gremio.StoredRank(p) <= Gremio.ComputedRank(p)) return;
            Gremio.AjustarAlAvance(p);
            PRIRONOR.Gremio.Correo.Buzon.ReiniciarRango(p);
        }

        private static void AlVencer(Player p, BajaGremio baja)
        {
            GuildQuestManager.OnMonsterKilled(p, baja.Prefab, baja.Sitio);
            PRIRONOR.Gremio.Bounties.BountyHumanoManager.OnPrefabVencido(p, baja.Prefab);
        }
    }
}
