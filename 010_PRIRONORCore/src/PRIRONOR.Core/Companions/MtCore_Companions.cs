/*
 * Defines the participant roles and three companion interfaces: an entity that exposes its
 * character, leader, allegiance and position, a following routine driven by the leader and elapsed
 * time, and a healing contract.
 */
using UnityEngine;

namespace PRIRONOR.Core.Companions
{
    public enum CompanionParticipant
    {
        Other,
        Player,
        PlayerAlly,
        AlliedCompanion,
        HostileCompanion
    }

    public interface ICompanionEntity
    {
        string CompanionId { get; }
        string CompanionName { get; }
        Character CharacterInstance { get; }
        bool IsAllied { get; }
        Player Leader { get; }
        Vector3 Position { get; }
    }

    public interface ICompanionLocomotion
    {
        void UpdateFollowing(Player leader, float deltaTime);
    }

    public interface IHealerCompanion
    {
        bool CanHeal();
        void HealTarget(Character target, float amount);
    }
}
