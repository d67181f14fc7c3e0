/*
 * Holds the local player's combat timers and counters in static fields, plus per-enemy and
 * per-weapon dictionaries that are reached only through its methods. All times are Time.time
 * seconds, checked against a stored stamp or ready time. Reset returns everything to its start
 * state, and Cleanup prunes the per-enemy dictionaries.
 */
using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Core.Touki;
using UnityEngine;
using static PRIRONOR.Core.Touki.ToukiState;

namespace PRIRONOR.Espada
{
    /// <summary>
    /// Estado de combate del jugador local, guardado en campos estáticos.
    /// </summary>
    public static class CombatState
    {
        /// <summary>
        /// -999 lies far in the past, so before any event every "time since" check sees a very
        /// large gap.
        /// </summary>
        public static float LastParryTime = -999f;
        public static float LastDodgeStart = -999f;
        public static float LastHitTime = -999f;
        public static float LastDamagedTime = -999f;
        public static float LastWeaponSwitch = -999f;
        public static Skills.SkillType LastKillWeapon = Skills.SkillType.None;

        public static bool LastParryPerfect;              // el último parry fue perfecto
        public static int ComboStacks;                    // golpes seguidos sin recibir
        public static float GuardReadyAt;                 // guardia inquebrantable
        private static readonly Dictionary<Character, float> FirstHit = new();
        private static readonly Dictionary<Character, float> LagoReadyAt = new();   // por enemigo
        public static float StillSince;                   // lago: inmovilidad continua
        public static float PrivacionReadyAt;             // privación cooldown

        public static void Reset()
        {
            LastParryTime = LastDodgeStart = LastHitTime = LastDamagedTime = LastWeaponSwitch = -999f;
            LastParryPerfect = false;
            ComboStacks = 0;
            GuardReadyAt = PrivacionReadyAt = 0;
            LastKillWeapon = Skills.SkillType.None;
            StillSince = Time.time;
            // WeaponHits is cleared too, so weapons used before the reset never count as recent.
            FirstHit.Clear(); LagoReadyAt.Clear(); WeaponHits.Clear();
        }

        public static void NoteFirstHit(Character target)
        {
            // Later hits never move the stamp, so the 5-second window in KilledQuickly runs from
            // first contact.
            if (!FirstHit.ContainsKey(target)) { FirstHit[target] = Time.time; }
        }

        public static bool KilledQuickly(Character target) =>
            FirstHit.TryGetValue(target, out float t) && Time.time - t < 5f;

        /// <summary>Lago por enemigo: cooldown 15s independiente para cada uno.</summary>
        public static bool LagoReady(Character target)
        {
            return !LagoReadyAt.TryGetValue(target, out float t) || Time.time >= t;
        }

        public static void UseLago(Character target) => LagoReadyAt[target] = Time.time + 15f;

        /// <summary>Hits recientes (&lt;10s) con armas DISTINTAS de la actual.</summary>
        private static readonly Dictionary<Skills.SkillType, float> WeaponHits = new();

        public static int DistinctWeapons(Skills.SkillType current)
        {
            // The current weapon is stamped but never counted. For example, hits with A at 3 and B
            // at 8, then a call at 10 with C, return 2.
            WeaponHits[current] = Time.time;
            return WeaponHits.Count(kv => kv.Key != current && Time.time - kv.Value < 10f);
        }

        public static void Cleanup()
        {
            // ToList copies the keys first, because removing entries while enumerating the keys
            // would throw. First hits older than 60 seconds are dropped along with null keys.
            foreach (Character c in FirstHit.Keys.Where(c => c == null || Time.time - FirstHit[c] > 60f).ToList())
            {
                FirstHit.Remove(c);
            }
            // Only null keys are removed here; expired Lago ready times stay until Reset.
            foreach (Character c in LagoReadyAt.Keys.Where(c => c == null).ToList())
            {
                LagoReadyAt.Remove(c);
            }
        }
    }
}
