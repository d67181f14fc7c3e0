/*
 * Awards guild points once for each boss that a guild member has defeated. PremiosJefesRules maps
 * seven boss keys to fixed point values and checks a key against a comma-separated list of keys
 * already paid. PremiosJefes.Revisar walks every key for the local member. For each unpaid boss
 * the player has, it adds the points, appends the key to the paid list, posts a news item, shows a
 * message, checks the mailbox rank and updates the ranking.
 */
using System.Globalization;
using PRIRONOR.Core;
using PRIRONOR.Core.Diario;
using PRIRONOR.Core.I18n;
using PRIRONOR.Core.Registro;
using PRIRONOR.Gremio.Correo;
using PRIRONOR.Gremio.Ranking;
using UnityEngine;

namespace PRIRONOR.Gremio.Quests
{
    /// Puntos del gremio por cada jefe vencido.
    public static class PremiosJefesRules
    {
        public static readonly string[] Claves =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader"
        };
        /// <summary>
        /// Matched to Claves by index, so both arrays must keep the same length and order.
        /// </summary>
        private static readonly int[] Puntos = { 50, 100, 200, 400, 600, 800, 1000 };

        public static int Premio(string clave)
        {
            for (int i = 0; i < Claves.Length; i++)
            {
                if (Claves[i] == clave) { return Puntos[i]; }
            }
            // An unknown key is worth 0 points.
            return 0;
        }

        public static int Pendiente(string clave, string cobrados)
        {
            // Wrapping both strings in commas keeps a key from matching inside a longer key. A
            // null list becomes ",," and so pays everything.
            return ("," + cobrados + ",").Contains("," + clave + ",") ? 0 : Premio(clave);
        }
    }

    /// Cobra una sola vez los puntos de cada jefe vencido por un miembro del gremio.
    internal static class PremiosJefes
    {
        private const string Clave = "mt_guild_boss_rewards";

        internal static void Revisar(Player p)
        {
            // Runs only for the local player, only for guild members, and only once the world
            // registry is ready.
            if (p == null || p != Player.m_localPlayer || !PRIRONOR.Core.Especialidades.Gremio.Miembro(p) || !RegistroMundo.Listo) { return; }
            string cobrados;
            // A missing entry leaves cobrados null, which Pendiente treats as nothing paid.
            p.m_customData.TryGetValue(Clave, out cobrados);
            foreach (string jefe in PremiosJefesRules.Claves)
            {
                int puntos = PremiosJefesRules.Pendiente(jefe, cobrados);
                if (puntos > 0 && PRIRONOR.Core.Especialidades.Gremio.TieneJefe(p, jefe))
                {
                    // The paid list and the points are stored in the same iteration, so a later
                    // call skips this boss.
                    cobrados = string.IsNullOrEmpty(cobrados) ? jefe : cobrados + "," + jefe;
                    // Points are stored as an invariant-culture string on the player.
                    p.m_customData["mt_guild_points"] = (GuildQuestManager.GetPlayerPoints(p) + puntos).ToString(CultureInfo.InvariantCulture);
                    p.m_customData[Clave] = cobrados;
                    Noticias.Pedir("jefe", p.GetPlayerName(), jefe);
                    p.Message(MessageHud.MessageType.TopLeft,
                        Tr.Get("gremio_jefe_puntos", Tr.Localize(EventosCore.NombreJefe(jefe)), puntos));
                    Buzon.RevisarRango(p);
                    GuildRankingManager.RegisterPlayerScore(p, GuildQuestManager.GetPlayerPoints(p), GuildQuestManager.GetPlayerTotalKills(p));
                }
            }
        }
    }
}
