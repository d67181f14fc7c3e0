/*
 * Static party helpers that pass player and companion requests on to Companeros and to the
 * CompaneroNpc component on the companion's character. Registering asks the companion to follow
 * the player. Unregistering tells it to wait rather than removing it.
 */
using System.Collections.Generic;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Companions;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Gremio.Companions
{
    public static class PartyManager
    {
        /// <summary>
        /// This value is only used as the number in the party-full message; whether a slot is free
        /// is decided by Companeros.HayCupo.
        /// </summary>
        public const int MaxPartySize = 4;

        public static int GetCurrentPartyCount(Player player)
        {
            return Companeros.Contar(player);
        }

        public static bool CanRecruitCompanion(Player player, out string reason)
        {
            reason = null;
            // A null player fails with a null reason, so callers cannot rely on reason being set
            // when the result is false.
            if (player == null)
            {
                return false;
            }

            if (Companeros.HayCupo(player))
            {
                return true;
            }

            reason = Tr.Get("core_party_full", MaxPartySize);
            return false;
        }

        public static bool RegisterCompanion(Player player, ICompanionEntity companion)
        {
            CompaneroNpc n = Comun(companion);
            if (player == null || n == null)
            {
                return false;
            }

            if (n.Seguir(player, out string fallo))
            {
                return true;
            }

            // The failure text from Seguir is shown in the centre of the screen before returning
            // false.
            player.Message(MessageHud.MessageType.Center, fallo);
            return false;
        }

        public static void UnregisterCompanion(Player player, ICompanionEntity companion)
        {
            CompaneroNpc n = Comun(companion);
            if (player != null && n != null)
            {
                n.Esperar(player);
            }
        }

        public static List<Character> GetPartyMembers(Player player)
        {
            var lista = new List<Character>();
            Companeros.Siguiendo(player, lista);
            return lista;
        }

        private static CompaneroNpc Comun(ICompanionEntity c)
        {
            // A null companion, a missing character instance or a missing CompaneroNpc component
            // all give null, and both callers then fail or do nothing.
            GameObject go = c == null || c.CharacterInstance == null ? null : c.CharacterInstance.gameObject;
            return go != null ? go.GetComponent<CompaneroNpc>() : null;
        }
    }
}
