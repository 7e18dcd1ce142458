/*
 * Mutable patrol data for one NPC: five waypoint slots, a five-entry visit order with its cursor,
 * speed and accumulated idle time.
 */
namespace VelteDor.Server.Services;

using VelteDor.Shared.World;

public sealed class NpcPatrolState
{
    public const float ArrivalDistance = 4.0f;

    public WorldPos[] Waypoints = new WorldPos[5];
    public int[] VisitOrder = new int[5];
    public int VisitIndex;
    public float SpeedMps = 20f;
    public float IdleAccumulatorSeconds;
}
