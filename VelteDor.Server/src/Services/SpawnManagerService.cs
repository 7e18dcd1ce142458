using System;
using System.Collections.Generic;
using System.Linq;

using VelteDor.Server.Net;
using VelteDor.Shared.DropDestruction;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services;

/// <summary>
/// Manages placed structures and consumable NPCs. Player positions are NEVER
/// mutated by this service — only structures and templated NPCs respond to
/// GM commands.
/// </summary>
public sealed class SpawnManagerService
{
    /// <summary>Retries when picking open space around a pirate trigger anchor.</summary>
    private const int TriggerSpawnPositionAttempts = 24;
    /// <summary>Minimum distance between triggered-spawn entries (100 u).</summary>
    private const float TriggerMinSpawnSeparationMeters = 100f;
    /// <summary>Minimum distance from trigger to spawn point (120 u).</summary>
    private const float TriggerSpawnDistanceMinMeters = 120f;
    private const float TriggerSpawnDistanceSpreadMeters = 130f;
    private const float TriggerSpawnHeightJitterMeters = 40f;
    private const float PatrolWaypointMin = 70f;
    private const float PatrolWaypointMax = 150f;
    /// <summary>Reject candidate asteroid spawn points within 50 m of the city anchor.</summary>
    private const float CityAsteroidMinDistanceMeters = 50f;
    /// <summary>Reject candidate asteroid spawn points beyond 500 m from the city anchor.</summary>
    private const float CityAsteroidMaxDistanceMeters = 500f;
    /// <summary>Reject candidate positions within 25 m of any existing dynamic asteroid.</summary>
    private const float CityAsteroidMinSeparationMeters = 25f;
    /// <summary>Retries when the random POI position overlaps an existing asteroid.</summary>
    private const int CityAsteroidPositionAttempts = 32;
    /// <summary>Modulo base for random asteroid typeId so cloudlets carry only 0..9.</summary>
    private const int AsteroidPrefabVariantCount = 10;
    /// <summary>Maximum number of dynamic asteroids per city.</summary>
    private const int CityAsteroidCap = 100;
    private const float LootBoxSpawnOffsetMeters = 20f;
    private const string LootBoxPrefabName = "LootBox";
    private const float LootBoxLifetimeSeconds = 1800f;
    private const long LootBoxLifetimeMilliseconds = 1800000L;
    private const long LootBoxOwnershipWindowMilliseconds = 60000L;

    private readonly GmSpawnedEntityRegistry _entities;
    private readonly GmStructureRegistry _structures;
    private NpcAiService? _npcAi;
    private DynamicAsteroidRegistry? _dynamicAsteroids;
    private readonly ActiveLootBoxRegistry _lootBoxes = new();
    private readonly Random _rng = new();
    public const int WorldSeedPlayerId = 0;
    private const int OrbitWaypointCount = 16;
    private const float OrbitSpeedMinMps = 5f;
    private const float OrbitSpeedMaxMps = 10f;
    private const float OrbitFallbackRadiusMin = 60f;
    private const float OrbitFallbackRadiusMax = 150f;
    private const float OrbitMinRadius = 30f;

    public SpawnManagerService(
        GmSpawnedEntityRegistry entities,
        GmStructureRegistry structures)
    {
        _entities = entities;
        _structures = structures;
    }

    public void BindNpcAi(NpcAiService npcAi) => _npcAi = npcAi;

    public void BindDynamicAsteroids(DynamicAsteroidRegistry registry)
        => _dynamicAsteroids = registry;

    public ActiveLootBoxRegistry LootBoxes => _lootBoxes;

    public GmSpawnedEntityRecord? SpawnEntity(
        GmEntitySpawnRequest request,
        EntityTemplateDto template,
        int spawnedByPlayerId,
        int sectorId)
    {
        var record = _entities.Spawn(request, template, spawnedByPlayerId, sectorId);
        if (record != null)
        {
            _npcAi?.AttachBehavior(record.EntityId, record.Behavior, record.CombatStyle);
        }

        return record;
    }

    public GmStructureRecord? SpawnStructure(
        GmStructureSpawnRequest request,
        int spawnedByPlayerId,
        int sectorId,
        Guid? ownerAccountId = null,
        string? ownerName = null)
    {
        return _structures.Spawn(request, spawnedByPlayerId, sectorId, ownerAccountId, ownerName);
    }

    public TriggeredNpcSpawn? SpawnTriggeredNpc(
        EntityTemplateDto template,
        int spawnedByPlayerId,
        int sectorId,
        WorldPos anchorPosition,
        float lifeCycleMinutes,
        float respawnDelayMinutes = 0f)
    {
        var position = PickTriggerSpawnPosition(anchorPosition, template.EntityId, sectorId);

        var request = new GmEntitySpawnRequest
        {
            TemplateId = template.EntityId,
            Position = position,
            LifeCycleMinutes = lifeCycleMinutes,
            RespawnDelayMinutes = respawnDelayMinutes
        };

        var record = _entities.Spawn(request, template, spawnedByPlayerId, sectorId);
        if (record == null)
        {
            return null;
        }

        _npcAi?.AttachBehavior(record.EntityId, record.Behavior, record.CombatStyle);
        return new TriggeredNpcSpawn
        {
            Entity = record,
            Patrol = GeneratePatrol(record.OriginPosition)
        };
    }

    /// <summary>
    /// Drops a single capped, expiring dynamic asteroid somewhere in the 50–500 m
    /// shell around <paramref name="anchorPosition"/> (the POI's stored world position).
    /// Returns null when the per-city cap of 100 is already reached.
    /// </summary>
    public DynamicAsteroidRecord? SpawnCityAsteroid(
        int cityId,
        int sectorId,
        int sectorSeed,
        WorldPos anchorPosition)
    {
        if (_dynamicAsteroids == null)
        {
            return null;
        }

        // The cap is checked before any id is allocated, so a refused spawn consumes no asteroid
        // id.
        if (_dynamicAsteroids.CountForCity(cityId) >= CityAsteroidCap)
        {
            return null;
        }

        var existing = _dynamicAsteroids.GetForCity(cityId);
        var position = PickCityAsteroidPosition(anchorPosition, existing);

        var data = new AsteroidData
        {
            Id = _dynamicAsteroids.AllocateId(),
            Position = position,
            Rotation = RandomRotation(),
            Scale = AsteroidScaleRoll.RollScale(_rng),
            TypeId = _rng.Next(0, AsteroidPrefabVariantCount)
        };

        var record = new DynamicAsteroidRecord
        {
            Data = data,
            SectorId = sectorId,
            SectorSeed = sectorSeed,
            CityId = cityId,
            ExpiresUtc = DateTime.UtcNow.Add(DynamicAsteroidRegistry.Lifespan)
        };
        _dynamicAsteroids.Register(record);
        return record;
    }

    /// <summary>
    /// Random point in the [50,500] m shell around <paramref name="anchor"/>, biased toward
    /// separation from existing dynamic asteroids so two POI drops can't stack on top of
    /// each other. Falls through to the last candidate when the shell is crowded so the
    /// spawn still happens.
    /// </summary>
    private WorldPos PickCityAsteroidPosition(WorldPos anchor, List<AsteroidData> existing)
    {
        WorldPos fallback = anchor;
        for (int attempt = 0; attempt < CityAsteroidPositionAttempts; attempt++)
        {
            double u = _rng.NextDouble();
            // Cube-root sampling makes points uniform by volume across the shell, not bunched near
            // the anchor. With u = 0 the range is 50 m and with u = 1 it is 500 m. A plain linear
            // range would crowd the inner shell, because outer shells hold far more volume.
            float range = (float)Math.Cbrt(
                Math.Pow(CityAsteroidMinDistanceMeters, 3) +
                u * (Math.Pow(CityAsteroidMaxDistanceMeters, 3) - Math.Pow(CityAsteroidMinDistanceMeters, 3)));
            double theta = _rng.NextDouble() * Math.PI * 2.0;
            // Taking phi as acos(2r - 1) spreads directions evenly over the sphere. A uniform phi
            // would cluster candidates near the poles.
            double phi = Math.Acos(2.0 * _rng.NextDouble() - 1.0);

            var delta = new Vec3d(
                range * Math.Sin(phi) * Math.Cos(theta),
                range * Math.Sin(phi) * Math.Sin(theta),
                range * Math.Cos(phi));
            // The last candidate is kept as the fallback, so a crowded shell still yields a point
            // 50–500 m out. This point may lie closer than 25 m to an existing asteroid.
            fallback = anchor.Offset(ref delta);

            if (IsClearOfAsteroids(fallback, existing, CityAsteroidMinSeparationMeters))
            {
                return fallback;
            }
        }

        // All 32 attempts collided with existing asteroids, so the last tried candidate is
        // returned instead of the anchor.
        return fallback;
    }

    private Quatf RandomRotation()
    {
        // Shoemake's uniform random quaternion.
        double u1 = _rng.NextDouble();
        double u2 = _rng.NextDouble();
        double u3 = _rng.NextDouble();
        double s1 = Math.Sqrt(1.0 - u1);
        double s2 = Math.Sqrt(u1);
        return new Quatf(
            (float)(s1 * Math.Sin(2.0 * Math.PI * u2)),
            (float)(s1 * Math.Cos(2.0 * Math.PI * u2)),
            (float)(s2 * Math.Sin(2.0 * Math.PI * u3)),
            (float)(s2 * Math.Cos(2.0 * Math.PI * u3)));
    }

    private static bool IsClearOfAsteroids(WorldPos candidate, List<AsteroidData> others, float minDistance)
    {
        foreach (var other in others)
        {
            WorldPos p = other.Position;
            if (candidate.DistanceTo(ref p) < minDistance)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Spawns a LootBox structure near a destroyed entity (per
    /// <see cref="LootBoxSpawnHelper"/>) and registers an
    /// <see cref="ActiveLootBoxRecord"/> with a 60 s ownership window and a 30 min
    /// expiration timer. <paramref name="killerPlayerId"/> at 0 or below leaves the box
    /// unowned. Returns null when there are no contents or the structure spawn itself
    /// fails (e.g. template missing).
    /// </summary>
    public ActiveLootBoxRecord? SpawnLootBox(
        WorldPos destroyedPosition,
        int sectorId,
        int killerPlayerId,
        List<LootItemStack> contents)
    {
        if (contents.Count == 0)
        {
            return null;
        }

        // The helper works on a zero origin, so the result is a pure offset. That offset is then
        // applied to the double-precision world position of the destroyed entity.
        var offset = LootBoxSpawnHelper.ComputeSpawnPosition(new Vec3f(0f, 0f, 0f), LootBoxSpawnOffsetMeters, _rng);
        var delta = new Vec3d(offset.X, offset.Y, offset.Z);
        WorldPos boxPosition = destroyedPosition.Offset(ref delta);
        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var request = new GmStructureSpawnRequest
        {
            PrefabName = LootBoxPrefabName,
            Position = boxPosition,
            StructureHp = 1f,
            ShieldHp = 0f,
            DespawnTimeSeconds = LootBoxLifetimeSeconds
        };

        // The killer id is passed as the spawner id, but structure ownership stays null. Loot
        // ownership is tracked only by the registry record below.
        var structure = _structures.Spawn(request, killerPlayerId, sectorId, null, null);
        if (structure == null)
        {
            return null;
        }

        var record = new ActiveLootBoxRecord
        {
            LootBoxId = Guid.NewGuid(),
            StructureEntityId = structure.EntityId,
            SectorId = sectorId,
            Position = boxPosition,
            SpawnTimestampMs = nowMs,
            ExpirationTimestampMs = nowMs + LootBoxLifetimeMilliseconds,
            CurrentOwnerPlayerId = killerPlayerId <= 0 ? null : killerPlayerId,
            OwnershipExpirationTimestampMs = nowMs + LootBoxOwnershipWindowMilliseconds
        };
        record.Contents.AddRange(contents);
        _lootBoxes.Register(record);

        Console.WriteLine(
            $"[SpawnManager] LootBox spawned id={structure.EntityId} items={contents.Count} owner={killerPlayerId} " +
            $"offset={LootBoxSpawnOffsetMeters}m from {destroyedPosition}");
        return record;
    }

    private WorldPos PickTriggerSpawnPosition(
        WorldPos anchor,
        string templateId,
        int sectorId)
    {
        var existing = _entities.GetActivePositions(templateId, sectorId);

        for (int attempt = 0; attempt < TriggerSpawnPositionAttempts; attempt++)
        {
            double theta = _rng.NextDouble() * Math.PI * 2.0;
            // The distance is uniform in [120, 250) m on a horizontal ring. Height varies only by
            // ±20 m.
            float dist = TriggerSpawnDistanceMinMeters + (float)_rng.NextDouble() * TriggerSpawnDistanceSpreadMeters;

            var delta = new Vec3d(
                Math.Cos(theta) * dist,
                ((float)_rng.NextDouble() - 0.5f) * TriggerSpawnHeightJitterMeters,
                Math.Sin(theta) * dist);
            var candidate = anchor.Offset(ref delta);

            // Separation is checked only against active entities of the same template in the same
            // sector.
            if (IsFarEnough(candidate, existing, TriggerMinSpawnSeparationMeters))
            {
                return candidate;
            }
        }

        // Couldn't find a clear spot — fall through to the anchor.
        return anchor;
    }

    /// <summary>
    /// Waypoints sit 70–150 m from the origin on every axis, with a random sign per axis. The route
    /// therefore never passes inside a 70 m cube around the origin.
    /// </summary>
    public NpcPatrolState GeneratePatrol(WorldPos origin)
    {
        var patrol = new NpcPatrolState();
        for (int i = 0; i < patrol.Waypoints.Length; i++)
        {
            patrol.Waypoints[i] = RandomPatrolPoint(origin);
        }

        // This assumes patrol.Waypoints and VisitOrder hold exactly five entries. A different
        // length would leave entries unvisited or throw.
        var order = new List<int> { 0, 1, 2, 3, 4 };
        Shuffle(order);
        for (int i = 0; i < order.Count; i++)
        {
            patrol.VisitOrder[i] = order[i];
        }

        patrol.VisitIndex = 0;
        return patrol;
    }

    /// <summary>
    /// Full circular orbit around a fixed point in space. A random plane through the orbit
    /// center is drawn from sixteen evenly spaced waypoints at the fitted or fallback radius.
    /// </summary>
    /// <param name="center">World point the NPC circles around (also used as spawn anchor).</param>
    /// <param name="startPosition">
    /// When set and at least <see cref="OrbitMinRadius"/> from <paramref name="center"/>,
    /// derives the orbit plane normal and radius from the spawn pose. Otherwise falls back to
    /// a random normal and a random radius in [60, 150] m.
    /// </param>
    /// <param name="radiusOverride">
    /// Optional orbit radius in meters, used instead of the random fallback radius when the
    /// orbit is not fitted from <paramref name="startPosition"/>.
    /// </param>
    public NpcPatrolState GenerateOrbitPatrol(
        WorldPos center,
        WorldPos? startPosition = null,
        float? radiusOverride = null)
    {
        double radius = 0.0;
        var normal = new Vec3d();
        bool fitRadiusAndNormalFromSpawn = false;

        if (startPosition.HasValue)
        {
            WorldPos spawn = startPosition.Value;
            var rel = center.DeltaTo(ref spawn);
            double len = Math.Sqrt(rel.X * rel.X + rel.Y * rel.Y + rel.Z * rel.Z);
            // A spawn closer than 30 m would give an unstable normal and a tiny orbit, so it falls
            // back to a random plane and radius.
            if (len >= OrbitMinRadius)
            {
                radius = len;
                // The unit vector from center to spawn is held in normal for now, and radius is
                // its length. Once u is built perpendicular to it, the two are swapped so the
                // orbit plane contains the spawn point.
                normal = new Vec3d(rel.X / len, rel.Y / len, rel.Z / len);
                fitRadiusAndNormalFromSpawn = true;
            }
        }

        if (!fitRadiusAndNormalFromSpawn)
        {
            // radiusOverride is used only when fitting fails. A fitted spawn always wins over the
            // override.
            radius = radiusOverride ?? OrbitFallbackRadiusMin + _rng.NextDouble() * (OrbitFallbackRadiusMax - OrbitFallbackRadiusMin);
            normal = RandomUnitVector();
        }

        Vec3d u;
        // Retrying avoids a helper that is nearly parallel to the normal. In that case the cross
        // product would be near zero and normalising it would blow up.
        do
        {
            Vec3d helper = RandomUnitVector();
            u = new Vec3d(
                helper.Y * normal.Z - helper.Z * normal.Y,
                helper.Z * normal.X - helper.X * normal.Z,
                helper.X * normal.Y - helper.Y * normal.X);
            double uLen = Math.Sqrt(u.X * u.X + u.Y * u.Y + u.Z * u.Z);
            if (uLen > 0.001)
            {
                u = new Vec3d(u.X / uLen, u.Y / uLen, u.Z / uLen);
                break;
            }
        } while (true);

        if (fitRadiusAndNormalFromSpawn)
        {
            // u now points at the spawn, so waypoint 0 lies on the spawn point.
            (normal, u) = (u, normal);
        }

        // Both normal and u are unit vectors and perpendicular, so v is a unit vector without
        // normalising. Together u and v span the orbit plane.
        var v = new Vec3d(
            normal.Y * u.Z - normal.Z * u.Y,
            normal.Z * u.X - normal.X * u.Z,
            normal.X * u.Y - normal.Y * u.X);

        // The sign picks the orbit direction at random, clockwise or counter-clockwise.
        double sign = _rng.Next(2) == 0 ? 1.0 : -1.0;

        var patrol = new NpcPatrolState
        {
            Waypoints = new WorldPos[OrbitWaypointCount],
            VisitOrder = new int[OrbitWaypointCount],
            SpeedMps = OrbitSpeedMinMps + (float)_rng.NextDouble() * (OrbitSpeedMaxMps - OrbitSpeedMinMps)
        };

        for (int i = 0; i < OrbitWaypointCount; i++)
        {
            // With 16 waypoints, consecutive points are 22.5° apart.
            double angle = sign * i * (2.0 * Math.PI / OrbitWaypointCount);
            double cosA = Math.Cos(angle);
            double sinA = Math.Sin(angle);
            WorldPos[] waypoints = patrol.Waypoints;
            int wpIndex = i;
            var delta = new Vec3d(
                u.X * cosA * radius + v.X * sinA * radius,
                u.Y * cosA * radius + v.Y * sinA * radius,
                u.Z * cosA * radius + v.Z * sinA * radius);
            waypoints[wpIndex] = center.Offset(ref delta);
            patrol.VisitOrder[i] = i;
        }

        // The NPC is placed at waypoint 0, so the patrol starts by heading toward waypoint 1.
        patrol.VisitIndex = 1;
        return patrol;
    }

    /// <summary>
    /// Spawns an NPC that orbits a fixed point and still bootstraps an AI entry so
    /// targeting runs.
    /// </summary>
    public TriggeredNpcSpawn? SpawnOrbitingNpc(
        EntityTemplateDto template,
        int sectorId,
        WorldPos orbitCenter,
        float? orbitRadius)
    {
        var patrol = GenerateOrbitPatrol(orbitCenter, radiusOverride: orbitRadius);

        var request = new GmEntitySpawnRequest
        {
            TemplateId = template.EntityId,
            Position = orbitCenter,
            LifeCycleMinutes = 0f,
            RespawnDelayMinutes = 0f
        };

        var record = _entities.Spawn(request, template, WorldSeedPlayerId, sectorId);
        if (record == null)
        {
            return null;
        }

        // The spawn request uses the center, and this moves the NPC onto the ring. The entity's
        // origin stays at the orbit center, which later orbit regeneration depends on.
        record.Position = patrol.Waypoints[0];
        record.Velocity = default;
        record.LastMovementUtc = DateTime.UtcNow;
        _entities.MarkDirty(record.EntityId);

        _npcAi?.AttachBehavior(record.EntityId, record.Behavior, record.CombatStyle);
        return new TriggeredNpcSpawn
        {
            Entity = record,
            Patrol = patrol
        };
    }

    private Vec3d RandomUnitVector()
    {
        double x, y, z, lenSq;
        do
        {
            x = _rng.NextDouble() * 2.0 - 1.0;
            y = _rng.NextDouble() * 2.0 - 1.0;
            z = _rng.NextDouble() * 2.0 - 1.0;
            lenSq = x * x + y * y + z * z;
        } while (lenSq < 0.0001 || lenSq > 1.0);

        double len = Math.Sqrt(lenSq);
        return new Vec3d(x / len, y / len, z / len);
    }

    private WorldPos RandomPatrolPoint(WorldPos origin)
    {
        float PickOffset() {
            float mag = PatrolWaypointMin + (float)_rng.NextDouble() * (PatrolWaypointMax - PatrolWaypointMin);
            return _rng.Next(2) == 0 ? mag : -mag;
        }
        var delta = new Vec3d(PickOffset(), PickOffset(), PickOffset());
        return origin.Offset(ref delta);
    }

    private void Shuffle(List<int> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            // This is a Fisher–Yates shuffle, where j is drawn from 0..i inclusive.
            int j = _rng.Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }

    private static bool IsFarEnough(WorldPos candidate, List<WorldPos> others, float minDistance)
    {
        foreach (var other in others)
        {
            WorldPos o = other;
            if (candidate.DistanceTo(ref o) < minDistance)
            {
                return false;
            }
        }
        return true;
    }

    private static float DistanceSq(Vec3f a, Vec3f b)
    {
        float dx = a.X - b.X;
        float dy = a.Y - b.Y;
        float dz = a.Z - b.Z;
        return dx * dx + dy * dy + dz * dz;
    }
}
