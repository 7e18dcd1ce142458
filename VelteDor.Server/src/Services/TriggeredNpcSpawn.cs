/*
 * Pairs a spawned entity record with its patrol state; both must be set at construction.
 */
namespace VelteDor.Server.Services;

public sealed class TriggeredNpcSpawn
{
    public required GmSpawnedEntityRecord Entity { get; init; }
    public required NpcPatrolState Patrol { get; init; }
}
