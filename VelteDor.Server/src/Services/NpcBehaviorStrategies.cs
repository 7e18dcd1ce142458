/*
 * Two strategies choose an NPC's next AI state from the nearest player and its distance. They set
 * targetPlayerId to that player, or to null when returning Patrol. Aggressive reacts to anyone
 * close enough, while defensive reacts only to a recent attacker.
 */
using System;
using VelteDor.Server.Net;

namespace VelteDor.Server.Services
{
    internal sealed class AggressiveBehaviorStrategy : INpcBehaviorStrategy
    {
        public NpcAiState Decide(NpcAiRuntimeState state, PlayerSession? nearestPlayer, float nearestDistance, float engageRange, out int? targetPlayerId)
        {
            targetPlayerId = null;

            // The fixed 150 radius is checked before engageRange. With range 50 and distance 100
            // the result is Pursuing, while distance 160 gives Patrol even if engageRange is
            // larger.
            if (nearestPlayer is null || nearestDistance > 150f)
            {
                return NpcAiState.Patrol;
            }

            targetPlayerId = nearestPlayer.PlayerId;
            return nearestDistance <= engageRange
                ? NpcAiState.Attacking
                : NpcAiState.Pursuing;
        }
    }

    internal sealed class DefensiveBehaviorStrategy : INpcBehaviorStrategy
    {
        public NpcAiState Decide(NpcAiRuntimeState state, PlayerSession? nearestPlayer, float nearestDistance, float engageRange, out int? targetPlayerId)
        {
            targetPlayerId = null;

            // This reads the wall clock instead of a passed-in time, and an attack exactly 30 s
            // old still counts.
            bool hasRecentAttacker = state.LastAttackerPlayerId.HasValue &&
                                     (DateTime.UtcNow - state.LastAttackedUtc).TotalSeconds <= 30.0;

            if (!hasRecentAttacker)
            {
                return NpcAiState.Patrol;
            }

            // The attacker must also be the nearest player. Otherwise the NPC patrols even while
            // its attacker is nearby.
            if (nearestPlayer is null || nearestPlayer.PlayerId != state.LastAttackerPlayerId!.Value)
            {
                return NpcAiState.Patrol;
            }

            targetPlayerId = nearestPlayer.PlayerId;
            return nearestDistance <= engageRange
                ? NpcAiState.Attacking
                : NpcAiState.Pursuing;
        }
    }
}
