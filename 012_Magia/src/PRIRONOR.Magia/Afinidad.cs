/*
 * Keeps one favorite and one weak school per character as a single "fav,weak" string in the
 * player's custom data. Roll writes it once, and Get parses it back. CostMult, IsFavorite and
 * Describe all read through Get, so a missing or malformed entry gives neutral results.
 */
using System;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Magia
{
    /// <summary>
    /// Afinidad mágica por personaje: una escuela favorita (coste 0,9× mana/salud/resistencia) y
    /// otra débil (1,1×), tiradas al azar una sola vez.
    /// </summary>
    public static class Afinidad
    {
        private const string Key = "MT.Magia.Afinidad";

        public static bool Get(Player p, out Escuela fav, out Escuela weak)
        {
            fav = weak = (Escuela)0;
            // With no player or no rolled entry, both outputs stay at the zero enum value, and
            // callers must check the false return.
            if (p == null || !p.m_customData.TryGetValue(Key, out string v)) return false;
            string[] x = v.Split(',');
            return x.Length == 2 && Enum.TryParse(x[0], out fav) && Enum.TryParse(x[1], out weak);
        }

        public static void Roll(Player p)
        {
            if (p == null || p.m_customData.ContainsKey(Key)) return;
            Escuela[] all = Escuelas.All;
            Escuela f = all[UnityEngine.Random.Range(0, all.Length)], w;
            // Rerolls until the weak school differs from the favorite, so Escuelas.All must hold
            // at least two entries for this loop to finish.
            do { w = all[UnityEngine.Random.Range(0, all.Length)]; } while (w == f);
            p.m_customData[Key] = f + "," + w;
            p.Message(MessageHud.MessageType.Center,
                      Tr.Get("magia_magic_affinity_favorite_weak", Escuelas.Name(f), Escuelas.Name(w)));
        }

        /// <summary>Multiplicador de coste (mana, salud, resistencia) según la escuela.</summary>
        public static float CostMult(Player p, Escuela e)
        {
            if (!Get(p, out Escuela f, out Escuela w)) return 1f;
            // A school that is neither favorite nor weak, or a player who has not rolled yet,
            // keeps the base multiplier of 1.
            return e == f ? 0.9f : e == w ? 1.1f : 1f;
        }

        public static bool IsFavorite(Player p, Escuela e) => Get(p, out Escuela f, out _) && f == e;

        public static string Describe(Player p)
            => Get(p, out Escuela f, out Escuela w)
                ? Tr.Get("magia_favorite_weak", Escuelas.Name(f), Escuelas.Name(w))
                : Tr.Get("magia_not_rolled");
    }
}
