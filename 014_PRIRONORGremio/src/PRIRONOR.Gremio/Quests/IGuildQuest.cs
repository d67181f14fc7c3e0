/*
 * Describes a guild quest as read-only data (monster, count, gold, points), plus adventurer ranks
 * from F to S.
 */
namespace PRIRONOR.Gremio.Quests
{
    public interface IGuildQuest
    {
        string QuestId { get; }
        string TitleKey { get; }
        string DescKey { get; }
        string TargetMonsterPrefab { get; }
        int TargetCount { get; }
        int RewardGold { get; }
        int RewardPoints { get; }
        RangoAventurero RequiredRank { get; }
    }

    public enum RangoAventurero { F, E, D, C, B, A, S }
}
