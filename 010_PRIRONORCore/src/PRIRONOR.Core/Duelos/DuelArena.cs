/*
 * Runs a one-on-one duel between a player and an IDuelableNPC. StartDuel creates a GameObject
 * carrying a DuelArena, registers it in a static list and tells the NPC to begin; Update then
 * counts down three minutes and periodically checks the fighters, ending the duel on death, low
 * health, the player straying too far or the timeout. Conclude unregisters the arena, reports the
 * result to player and NPC and destroys the object. While an arena is active, a Harmony prefix on
 * Character.RPC_Damage shrinks hits that would take either fighter to 2 health or less.
 */
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Core.I18n;
using UnityEngine;

namespace PRIRONOR.Core.Duelos
{
    // Arena privada del duelo. Al finalizar se cura a los combatientes que sigan vivos.
    public class DuelArena : MonoBehaviour
    {
        /// <summary>
        /// Registry read by IsInActiveDuel and therefore by the damage patch; entries leave it in
        /// Conclude and, as a fallback, in OnDestroy.
        /// </summary>
        static readonly List<DuelArena> ActiveArenas = new List<DuelArena>();

        public const float ArenaRadius = 25f;
        private float _timeRemaining = 180f; // 3 minutes
        /// <summary>
        /// Starts at zero so the first Update checks the combatants at once; afterwards checks run
        /// every 0.25 s.
        /// </summary>
        private float _checkTimer = 0f;

        public Player Challenger { get; private set; }
        public IDuelableNPC Duelist { get; private set; }
        public Vector3 Center { get; private set; }
        public bool IsFinished { get; private set; } = false;

        public static bool IsInActiveDuel(Character c)
        {
            if (c == null) return false;
            for (int i = 0; i < ActiveArenas.Count; i++)
            {
                DuelArena arena = ActiveArenas[i];
                // Finished arenas are skipped even if still listed.
                if (arena != null && !arena.IsFinished && (arena.Challenger == c || arena.Duelist?.CharacterInstance == c)) return true;
            }

            return false;
        }

        public static DuelArena StartDuel(Player player, IDuelableNPC duelist)
        {
            if (player == null || duelist?.CharacterInstance == null) return null;

            GameObject arenaGO = new GameObject("DuelArena_" + duelist.DuelistName);
            DuelArena arena = arenaGO.AddComponent<DuelArena>();
            
            // The center is fixed at the midpoint of both fighters when the duel starts and does
            // not follow them.
            arena.Center = (player.transform.position + duelist.CharacterInstance.transform.position) * 0.5f;
            arena.Challenger = player;
            arena.Duelist = duelist;

            ActiveArenas.Add(arena);

            // Start duel state for the NPC
            duelist.StartDuel(player);

            // Notify
            player.Message(MessageHud.MessageType.Center, Tr.Get("duelo_start", duelist.DuelistName));
            Chat.instance?.SendText(Talker.Type.Normal, Tr.Get("duelo_announce", player.GetHoverName(), duelist.DuelistName));
            return arena;
        }

        private void Update()
        {
            if (IsFinished) return;

            _timeRemaining -= Time.deltaTime;
            // Running out the 180 s ends as a timeout, which reports neither victory nor defeat.
            if (_timeRemaining <= 0f)
            {
                Conclude(false, true); // Time out, NPC/player returned safely
                return;
            }

            _checkTimer -= Time.deltaTime;
            if (_checkTimer <= 0f)
            {
                _checkTimer = 0.25f;
                CheckCombatants();
            }
        }

        private void CheckCombatants()
        {
            // A missing or dead combatant ends the duel with playerWon false, whichever side it
            // is.
            if (Challenger == null || Challenger.IsDead() || Duelist?.CharacterInstance == null || Duelist.CharacterInstance.IsDead())
            {
                Conclude(false, false);
                return;
            }

            // Health at or below 8% ends the duel; the player is checked first, so if both are
            // that low in the same check the player loses.
            if (Challenger.GetHealthPercentage() <= 0.08f)
            {
                Conclude(false, false);
                return;
            }

            if (Duelist.CharacterInstance.GetHealthPercentage() <= 0.08f)
            {
                Conclude(true, false);
                return;
            }

            // Check distance bounds
            float playerDist = Vector3.Distance(Challenger.transform.position, Center);
            // Only the player's distance is tested: beyond 28 m a warning repeats each check,
            // beyond 33 m the duel ends as a timeout.
            if (playerDist > ArenaRadius + 3f)
            {
                Challenger.Message(MessageHud.MessageType.Center, Tr.Get("duelo_boundary_warning"));
                if (playerDist > ArenaRadius + 8f)
                {
                    Conclude(false, true);
                    return;
                }
            }

            // Push bystanders inside the arena away from its center
            float detect = ArenaRadius + 2f;
            // Any other character with a collider within 27 m gets a push-only HitData of force 90
            // pointing away from the center; one with several colliders is pushed once per
            // collider.
            Collider[] colliders = Physics.OverlapSphere(Center, detect);
            foreach (var col in colliders)
            {
                Character character = col?.GetComponentInParent<Character>();
                if (character == null) continue;
                if (character == Challenger) continue;
                if (character == Duelist?.CharacterInstance) continue;

                Vector3 dir = (character.transform.position - Center).normalized;
                // Flattening after normalizing leaves a shorter horizontal vector when the
                // character stands above or below the center.
                dir.y = 0f;

                HitData hit = new HitData();
                hit.m_point = character.transform.position;
                hit.m_dir = dir;
                hit.m_pushForce = 90f;
                character.Damage(hit);
            }
        }

        public void Conclude(bool playerWon, bool timeout = false)
        {
            // The guard makes Conclude run once even when several end conditions or outside
            // callers reach it.
            if (IsFinished) return;
            IsFinished = true;
            ActiveArenas.Remove(this);

            if (Challenger != null && !Challenger.IsDead())
            {
                // Only living combatants are healed, 50 for the player and 100 for the NPC, and
                // cleared of burning and poison.
                Challenger.Heal(50f, true);
                Challenger.GetSEMan()?.RemoveStatusEffect("Burning".GetStableHashCode(), true);
                Challenger.GetSEMan()?.RemoveStatusEffect("Poison".GetStableHashCode(), true);
            }

            if (Duelist?.CharacterInstance != null && !Duelist.CharacterInstance.IsDead())
            {
                Duelist.CharacterInstance.Heal(100f, true);
                Duelist.CharacterInstance.GetSEMan()?.RemoveStatusEffect("Burning".GetStableHashCode(), true);
                Duelist.CharacterInstance.GetSEMan()?.RemoveStatusEffect("Poison".GetStableHashCode(), true);
            }

            if (timeout)
            {
                Challenger?.Message(MessageHud.MessageType.Center, Tr.Get("duelo_timeout"));
            }
            else
            {
                string resultMsg = playerWon 
                    ? Tr.Get("duelo_victory", Duelist?.DuelistName)
                    : Tr.Get("duelo_defeat", Duelist?.DuelistName);
                Challenger?.Message(MessageHud.MessageType.Center, resultMsg);
            }

            // Notify duelist
            Duelist?.ConcludeDuel(playerWon);

            // Destroy is delayed 1.5 s; the arena is already unregistered and IsFinished stops
            // Update meanwhile.
            Destroy(gameObject, 1.5f);
        }

        private void OnDestroy()
        {
            ActiveArenas.Remove(this);
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class DuelDamageProtectionPatch
    {
        [HarmonyPriority(Priority.High)]
        static bool Prefix(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null) return true;

            if (DuelArena.IsInActiveDuel(__instance))
            {
                // Hits that would leave 2 health or less are scaled to 5%: with 30 health a
                // 40-damage hit becomes 2, while a 27-damage hit passes unchanged. The prefix
                // always returns true, so the original damage method still runs.
                if (hit.GetTotalDamage() >= __instance.GetHealth() - 2f)
                {
                    // Scale a lethal blow down to 5% of its damage
                    hit.m_damage.Modify(0.05f);
                }
            }

            return true;
        }
    }
}
