/*
 * Paid healing for a flat 25 coins. Payment comes first, then the player and every non-null,
 * living party member are healed and have Burning and Poison removed.
 */
using System.Collections.Generic;
using PRIRONOR.Comercio;
using PRIRONOR.Core;
using PRIRONOR.Core.Economia;
using PRIRONOR.Core.I18n;
using PRIRONOR.Gremio.Companions;
using UnityEngine;

namespace PRIRONOR.Gremio.Comercio
{
    /// <summary>
    /// Servicio del Gremio de curación pagada del jugador y de los miembros vivos de su grupo.
    /// </summary>
    public static class ServicioCurandero
    {
        public const int Coste = 25;

        public static bool Curar(Player player)
        {
            if (player == null) return false;

            // Comprueba el oro y descuenta solo el coste exacto con Monedas.Retirar.
            int oro = Monedas.Contar(player.GetInventory());
            // Retirar runs only when the count is enough. If it still fails, the message shows a
            // count that meets the cost.
            if (oro < Coste || !Monedas.Retirar(player.GetInventory(), Coste))
            {
                player.Message(MessageHud.MessageType.Center, string.Format(Tr.Get("gremio_not_enough_gold"), Coste, oro));
                return false;
            }

            Sanar(player);

            // Party members are handled after the player and get the same treatment.
            List<Character> party = PartyManager.GetPartyMembers(player);
            for (int i = 0; i < party.Count; i++)
            {
                if (party[i] != null && !party[i].IsDead())
                {
                    Sanar(party[i]);
                }
            }

            string report = Tr.Get("gremio_healer_service_success");
            player.Message(MessageHud.MessageType.Center, "★ " + report + " ★");
            return true;
        }

        private static void Sanar(Character c)
        {
            // Heals by the full maximum health, which covers any missing amount.
            c.Heal(c.GetMaxHealth(), true);
            c.GetSEMan()?.RemoveStatusEffect("Burning".GetStableHashCode());
            c.GetSEMan()?.RemoveStatusEffect("Poison".GetStableHashCode());
        }
    }
}
