using VelteDor.Server.Net;
using VelteDor.Shared.Protocol;

namespace VelteDor.Server.Services;

/// <summary>Passive NPCs: patrol until a player comes within 120 m, then flee from that player.</summary>
internal sealed class PassiveBehaviorStrategy : INpcBehaviorStrategy
{
    // Passive only: patrol, and flee from a nearby player.
    public NpcAiState Decide(
        NpcAiRuntimeState state,
        PlayerSession? nearestPlayer,
        float nearestDistance,
        float engageRange,
        out int? targetPlayerId)
    {
        // Cleared first so every patrol return reports no target.
        targetPlayerId = null;
        // The 120 m flee radius is fixed here; engageRange is ignored, and a distance exactly 120
        // still flees.
        if (nearestPlayer is null || nearestDistance > 120f)
            return NpcAiState.Patrol;
        targetPlayerId = nearestPlayer.PlayerId;
        return NpcAiState.Fleeing;
    }
}
