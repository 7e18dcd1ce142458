/*
 * The four NPC AI states that INpcBehaviorStrategy.Decide returns.
 */
namespace VelteDor.Server.Services
{
    public enum NpcAiState
    {
        Patrol,
        Pursuing,
        Attacking,
        Fleeing,
    }
}
