/*
 * Contract for a duelable NPC: CanChallenge must assign its out refusal reason on every path, as
 * C# requires; StartDuel and ConcludeDuel take the challenger and the outcome.
 */
namespace PRIRONOR.Core.Duelos
{
    public interface IDuelableNPC
    {
        string DuelistName { get; }
        Character CharacterInstance { get; }
        bool IsInDuel { get; }

        bool CanChallenge(Player challenger, out string motivoRechazo);
        void StartDuel(Player challenger);
        void ConcludeDuel(bool playerWon);
    }
}
