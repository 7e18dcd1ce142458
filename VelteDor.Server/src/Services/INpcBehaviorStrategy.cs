/*
 * Strategy that picks an NPC's next AI state from data on the nearest player and can also output a
 * target player id.
 */
using VelteDor.Server.Net;

namespace VelteDor.Server.Services
{
    internal interface INpcBehaviorStrategy
    {
        NpcAiState Decide(
            NpcAiRuntimeState state,
            PlayerSession nearestPlayer,
            float nearestDistance,
            float engageRange,
            out int? targetPlayerId);
    }
}
