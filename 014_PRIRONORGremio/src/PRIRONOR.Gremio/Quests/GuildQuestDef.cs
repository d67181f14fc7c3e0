/*
 * Describes one guild contract: the target prefab and its alternates, the kill count, gold and
 * point rewards, the minimum rank, and an optional request for proof items. ConPruebas is chained
 * after the constructor to fill the proof fields. MatchesMonster decides whether a killed object's
 * name counts toward the target.
 */
using UnityEngine;

namespace PRIRONOR.Gremio.Quests
{
    public class GuildQuestDef : IGuildQuest
    {
        public string QuestId { get; set; }
        public string TitleKey { get; set; }
        public string DescKey { get; set; }
        public string TargetMonsterPrefab { get; set; }
        public string[] AlternatePrefabs { get; set; }
        public int TargetCount { get; set; }
        public int RewardGold { get; set; }
        public int RewardPoints { get; set; }
        public RangoAventurero RequiredRank { get; set; }
        public string Prueba { get; private set; }
        public int PruebasPedidas { get; private set; }
        public int ProbPruebas { get; private set; }

        public GuildQuestDef(string questId, string titleKey, string descKey, string targetMonsterPrefab, int targetCount, int rewardGold, int rewardPoints, RangoAventurero requiredRank, string[] alternatePrefabs = null)
        {
            QuestId = questId;
            TitleKey = titleKey;
            DescKey = descKey;
            TargetMonsterPrefab = targetMonsterPrefab;
            TargetCount = targetCount;
            RewardGold = rewardGold;
            RewardPoints = rewardPoints;
            RequiredRank = requiredRank;
            // A null list of alternates becomes an empty array, so MatchesMonster can loop over it
            // without a null check.
            AlternatePrefabs = alternatePrefabs ?? new string[] { };
        }

        /// <summary>
        /// Raises the amount to at least 1 and clamps the chance to 0..100; for example (x, 0, 150)
        /// stores 1 and 100. Returns this for chaining. If it is never called, Prueba stays null
        /// and both numbers stay 0.
        /// </summary>
        public GuildQuestDef ConPruebas(string prefab, int cantidad, int probabilidad)
        {
            Prueba = prefab;
            PruebasPedidas = Mathf.Max(1, cantidad);
            ProbPruebas = Mathf.Clamp(probabilidad, 0, 100);
            return this;
        }

        public bool MatchesMonster(string monsterName)
        {
            if (string.IsNullOrEmpty(monsterName)) return false;
            // Strips Unity's "(Clone)" instance suffix, so "Boar(Clone)" matches "Boar". All
            // comparisons ignore case.
            string clean = monsterName.Replace("(Clone)", "").Trim();
            if (string.Equals(clean, TargetMonsterPrefab, System.StringComparison.OrdinalIgnoreCase))
                return true;
            foreach (var alt in AlternatePrefabs)
            {
                if (string.Equals(clean, alt, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
