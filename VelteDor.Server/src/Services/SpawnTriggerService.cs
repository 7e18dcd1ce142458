/*
 * Keeps one patrol state per NPC entity id and, on each Tick, advances those NPCs through their
 * waypoints by mutating the shared entity records in place and marking them dirty. A tick first
 * drops patrols whose entity is missing or inactive. It then visits every active patrol entity in
 * a sector that has sessions and whose position the NPC AI does not control. An entity with no
 * patrol gets one built on the spot: an orbit for world-seeded NPCs, random waypoints for others.
 * Time is banked per patrol and spent in fixed steps, which are shorter while the NPC's heading is
 * turning toward its waypoint; MoveTowardWaypoint performs each step.
 */
using System;
using System.Collections.Generic;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services;

/// <summary>
/// Per-tick patrol nudges for triggered NPCs: drift toward a random waypoint
/// around the spawn origin, then pick the next one when reached.
///
/// Patrols only advance in sectors with active sessions, and only for NPCs
/// whose position is not currently controlled by the NPC AI.
/// </summary>
public sealed class SpawnTriggerService
{
    private const float PatrolStepIntervalSeconds = 0.5f;
    /// <summary>
    /// A cosine: a velocity-to-waypoint dot product below it means the heading is off by more than
    /// roughly ten degrees, which selects the shorter turning step.
    /// </summary>
    private const float TurningDotThreshold = 0.985f;
    private const float TurningStepIntervalSeconds = 0.15f;

    private readonly GmSpawnedEntityRegistry _entities;
    private readonly Dictionary<int, NpcPatrolState> _patrolByEntityId = new();
    private readonly NpcAiService? _npcAi;
    private readonly SpawnManagerService? _spawnManager;
    private readonly VelteDor.Server.Net.SessionRegistry _sessions;

    public SpawnTriggerService(
        GmSpawnedEntityRegistry entities,
        VelteDor.Server.Net.SessionRegistry sessions,
        NpcAiService? npcAi = null,
        SpawnManagerService? spawnManager = null)
    {
        _entities = entities;
        _sessions = sessions;
        _npcAi = npcAi;
        _spawnManager = spawnManager;
    }

    /// <summary>
    /// Replaces any patrol already stored for the same id.
    /// </summary>
    public void RegisterPatrol(int entityId, NpcPatrolState patrol)
    {
        _patrolByEntityId[entityId] = patrol;
    }

    public void Tick(float deltaSeconds)
    {
        // A zero or negative delta returns before pruning, so such a tick changes nothing.
        if (deltaSeconds <= 0f)
        {
            return;
        }

        // Stale ids are collected first because removing from the dictionary while enumerating its
        // Keys throws.
        var toRemove = new List<int>();
        foreach (var entry in _patrolByEntityId.Keys)
        {
            if (!_entities.TryGet(entry, out var record) || record == null || !record.IsActive)
            {
                toRemove.Add(entry);
            }
        }

        foreach (var id in toRemove)
        {
            _patrolByEntityId.Remove(id);
        }

        var activeSectors = NpcHibernation.GetActiveSectors(_sessions);
        foreach (var entity in _entities.GetActivePatrolEntities())
        {
            // The patrol may be absent here; a null result is handled by the adoption block below.
            _patrolByEntityId.TryGetValue(entity.EntityId, out var patrol);

            // Entities in sectors without active sessions stay hibernated.
            if (!activeSectors.Contains(entity.SectorId))
            {
                continue;
            }

            // A missing AI service compares as not in control, so the patrol moves the NPC.
            bool npcOwnsPosition = _npcAi?.IsInControl(entity.EntityId) == true;
            if (npcOwnsPosition)
            {
                continue;
            }

            if (patrol == null)
            {
                if (_spawnManager == null)
                {
                    continue;
                }
                // World-seeded NPCs get an orbit around their origin, fitted through their current
                // position when that is at least 30 m away, otherwise at a random radius. All
                // others get the random waypoint patrol.
                patrol = entity.SpawnedByPlayerId == SpawnManagerService.WorldSeedPlayerId
                    ? _spawnManager.GenerateOrbitPatrol(entity.OriginPosition, startPosition: entity.Position)
                    : _spawnManager.GeneratePatrol(entity.OriginPosition);
                _patrolByEntityId[entity.EntityId] = patrol;
                _npcAi?.AttachBehavior(entity.EntityId, entity.Behavior, entity.CombatStyle);
                // Forces a snapshot so clients receive the newly adopted movement at once.
                entity.ForceImmediateSnapshot = true;
                Console.WriteLine(
                    $"[SpawnTrigger] Adopted patrol+AI for NPC {entity.EntityId} " +
                    $"({entity.DisplayName}) — active without patrol state " +
                    $"(restored, respawned, or GM-placed).");
            }

            float patrolStepInterval = PatrolStepIntervalSeconds;
            // Only NPCs moving faster than 0.5 m/s are checked for turning. For example, a dot of
            // 0.9 is below 0.985, so the step interval drops from 0.5 s to 0.15 s.
            if (Length(entity.Velocity) > 0.5f)
            {
                var waypoint = patrol.Waypoints[patrol.VisitOrder[patrol.VisitIndex]];
                var pos = entity.Position;
                var toWaypoint = Delta(pos, waypoint);
                float preLen = Length(toWaypoint);
                if (preLen > 0.01f)
                {
                    var directionPre = new Vec3f
                    {
                        X = toWaypoint.X / preLen,
                        Y = toWaypoint.Y / preLen,
                        Z = toWaypoint.Z / preLen
                    };
                    float velLen = Length(entity.Velocity);
                    var velDir = new Vec3f
                    {
                        X = entity.Velocity.X / velLen,
                        Y = entity.Velocity.Y / velLen,
                        Z = entity.Velocity.Z / velLen
                    };
                    float dot = velDir.X * directionPre.X + velDir.Y * directionPre.Y + velDir.Z * directionPre.Z;
                    dot = Math.Clamp(dot, -1f, 1f);
                    if (dot < TurningDotThreshold)
                    {
                        patrolStepInterval = TurningStepIntervalSeconds;
                    }
                }
            }

            // Time is banked across ticks and at most one step runs per tick, with any remainder
            // carried over. With 0.2 s ticks and a 0.5 s interval, the bank reads 0.2, 0.4 and
            // 0.6; the step then runs and leaves 0.1.
            patrol.IdleAccumulatorSeconds += deltaSeconds;
            if (patrol.IdleAccumulatorSeconds < patrolStepInterval)
            {
                continue;
            }
            float stepDeltaSeconds = patrolStepInterval;
            patrol.IdleAccumulatorSeconds -= patrolStepInterval;

            MoveTowardWaypoint(entity, patrol, stepDeltaSeconds);
            // Back-claim the accumulated step so NPC hibernation stays disabled
            // across all pending steps.
            entity.LastMovementUtc = DateTime.UtcNow.AddSeconds(-patrol.IdleAccumulatorSeconds);
            _entities.MarkDirty(entity.EntityId);
        }
    }

    private static Vec3f Delta(in WorldPos from, in WorldPos to)
    {
        var d = from.DeltaTo(in to);
        return new Vec3f { X = (float)d.X, Y = (float)d.Y, Z = (float)d.Z };
    }

    private void MoveTowardWaypoint(
        GmSpawnedEntityRecord entity,
        NpcPatrolState patrol,
        float deltaSeconds)
    {
        // The target is the waypoint at the current VisitIndex slot of the visit order, not at the
        // raw index.
        int index = patrol.VisitOrder[patrol.VisitIndex];
        var waypoint = patrol.Waypoints[index];
        var pos = entity.Position;
        var toWaypoint = Delta(pos, waypoint);
        float distance = Length(toWaypoint);

        // Within 4 m the waypoint counts as reached, so VisitIndex advances, wrapping to 0 after
        // the last slot. If the next waypoint is also within 0.01 m, the NPC stops with zero
        // velocity for this step.
        if (distance <= 4f)
        {
            patrol.VisitIndex = (patrol.VisitIndex + 1) % patrol.VisitOrder.Length;
            index = patrol.VisitOrder[patrol.VisitIndex];
            waypoint = patrol.Waypoints[index];
            pos = entity.Position;
            toWaypoint = Delta(pos, waypoint);
            distance = Length(toWaypoint);
            entity.ForceImmediateSnapshot = true;
            if (distance <= 0.01f)
            {
                entity.Velocity = new Vec3f();
                return;
            }
        }

        var desired = new Vec3f
        {
            X = toWaypoint.X / distance,
            Y = toWaypoint.Y / distance,
            Z = toWaypoint.Z / distance
        };

        // Heading is turned from the current velocity toward the desired direction, limited by
        // this rate over the step time, so the NPC curves instead of snapping to the new
        // direction.
        const float SteeringTurnRateForHeadingSmoothing = 70f;
        var heading = NpcSteering.SteerDirection(
            NpcSteering.HeadingFromVelocity(entity.Velocity, desired),
            desired,
            SteeringTurnRateForHeadingSmoothing,
            deltaSeconds);

        // With 8 m/s and a 0.5 s step the NPC covers 4 m; if the waypoint is that close or closer,
        // it lands exactly on it and the visit index advances. Velocity still follows the smoothed
        // heading.
        float distanceToMove = patrol.SpeedMps * deltaSeconds;
        if (distanceToMove >= distance)
        {
            entity.Position = waypoint;
            entity.Velocity = new Vec3f
            {
                X = heading.X * patrol.SpeedMps,
                Y = heading.Y * patrol.SpeedMps,
                Z = heading.Z * patrol.SpeedMps
            };
            patrol.VisitIndex = (patrol.VisitIndex + 1) % patrol.VisitOrder.Length;
            entity.ForceImmediateSnapshot = true;
        }
        else
        {
            entity.Velocity = new Vec3f
            {
                X = heading.X * patrol.SpeedMps,
                Y = heading.Y * patrol.SpeedMps,
                Z = heading.Z * patrol.SpeedMps
            };
            // The NPC moves along the smoothed heading, not straight at the waypoint, so its path
            // can arc toward the target.
            var step = new Vec3d(
                entity.Velocity.X * deltaSeconds,
                entity.Velocity.Y * deltaSeconds,
                entity.Velocity.Z * deltaSeconds);
            entity.Position = entity.Position.Offset(ref step);
        }
    }

    private static float Length(Vec3f v) => MathF.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);

    private static Vec3f Subtract(Vec3f a, Vec3f b) =>
        new() { X = a.X - b.X, Y = a.Y - b.Y, Z = a.Z - b.Z };
}
