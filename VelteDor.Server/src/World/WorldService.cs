using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.World;

namespace VelteDor.Server.World;

/// <summary>
/// Authoritative world state for ONE universe (cache shared by all
/// sessions in it): system → lazy rock generation → asteroid-id bridge,
/// radius queries (interest management), containment checks, eviction.
///
/// Scales to a 1e15 galaxy because everything is derived on demand:
/// <para>- Rocks are a pure function of (universe seed, system address),
/// regenerated deterministically.</para>
/// <para>- Wire ids are a pure function of the system Index
/// (<see cref="RockIdBridge.IdBaseForSystem"/>), so id ranges are
/// disjoint across systems; the small
/// Index→system reverse map below is the only per-generated-
/// system bookkeeping, and it's evicted with the system.</para>
/// </summary>
public sealed class WorldService
{
    private const int IdBaseIndexOffset = 1000000;
    private const int IdBaseStride = 200000;

    /// <summary>
    /// One instance per universe seed for the whole process; every session in that universe shares
    /// it.
    /// </summary>
    private static readonly object CacheLock = new();
    private static readonly Dictionary<ulong, WorldService> Cache = new();

    public ulong UniverseSeed { get; }

    private readonly object _lock = new();
    private readonly Dictionary<string, SystemEntry> _systemsByKey = new(StringComparer.Ordinal);
    // Reverse index for the id bridge (id → system), populated at gen time.
    private readonly Dictionary<int, SystemEntry> _systemsByIndex = new();

    private WorldService(ulong universeSeed)
    {
        UniverseSeed = universeSeed;
        // Home is generated up front and never evicted.
        var home = RockIdBridge.ResolveHomeSystem(universeSeed);
        // Calling the locked variant without taking _lock is fine here, because the instance is
        // not yet visible to any other thread. For holds CacheLock during construction.
        EnsureSystemLocked(in home);
    }

    public static WorldService For(ulong universeSeed)
    {
        // Construction happens inside the lock, so two sessions racing on a new seed still get the
        // same instance.
        lock (CacheLock)
        {
            if (!Cache.TryGetValue(universeSeed, out var svc))
            {
                svc = new(universeSeed);
                Cache[universeSeed] = svc;
            }
            return svc;
        }
    }

    // ----- system layer --------------------------------------------------

    public void EnsureSystemGenerated(in SystemAddress system)
    {
        lock (_lock) EnsureSystemLocked(in system);
    }

    private SystemEntry EnsureSystemLocked(in SystemAddress system)
    {
        string key = system.ToKey();
        if (_systemsByKey.TryGetValue(key, out var existing))
        {
            // Every lookup refreshes the eviction clock, including the lookups made by queries.
            existing.LastTouchedUtc = DateTime.UtcNow;
            return existing;
        }

        int idBase = RockIdBridge.IdBaseForSystem(in system);
        var rocks = RockIdBridge.ListRocksForSystem(UniverseSeed, in system);
        var field = new List<AsteroidData>(rocks.Count);
        var byKey = new Dictionary<string, int>(rocks.Count, StringComparer.Ordinal);
        for (int i = 0; i < rocks.Count; i++)
        {
            field.Add(RockIdBridge.ToAsteroidData(idBase + i, rocks[i]));
            byKey[rocks[i].Address.ToKey()] = i;
        }

        var entry = new SystemEntry
        {
            Rocks = rocks,
            Field = field,
            IndexByKey = byKey,
            IdBase = idBase,
            LastTouchedUtc = DateTime.UtcNow,
        };
        _systemsByKey[key] = entry;
        // The reverse map is keyed by system Index, so a second system with the same Index would
        // replace the earlier entry.
        _systemsByIndex[system.Index] = entry;
        Console.WriteLine(
            $"[World] Generated {rocks.Count} rocks for system {key} (universe seed {UniverseSeed}, " +
            $"ids {idBase}..{idBase + rocks.Count - 1}).");
        return entry;
    }

    /// <summary>
    /// Drop generated systems untouched for at least <paramref name="maxAge"/>
    /// (their reverse-map entries go with them, so gen and memory both stay
    /// bounded by what players are actually near). Returns how many were dropped.
    /// </summary>
    public int EvictStaleSystems(DateTime nowUtc, TimeSpan maxAge, in SystemAddress homeSystem)
    {
        // Keys are collected first and removed afterwards, because removing from a Dictionary
        // while enumerating it throws.
        var stale = new List<string>();
        lock (_lock)
        {
            foreach (var kv in _systemsByKey)
            {
                // The home system is always skipped, so it stays resident however long it goes
                // untouched.
                if (kv.Key == homeSystem.ToKey()) continue;
                if (nowUtc - kv.Value.LastTouchedUtc >= maxAge) stale.Add(kv.Key);
            }
            foreach (var key in stale)
            {
                if (_systemsByKey.TryGetValue(key, out var e))
                {
                    _systemsByKey.Remove(key);
                    // Recovers the Index key stored at generation by inverting the offset and
                    // stride. These constants must match how IdBaseForSystem lays out ids, or the
                    // reverse-map entry would outlive its system.
                    _systemsByIndex.Remove((e.IdBase - IdBaseIndexOffset) / IdBaseStride);
                }
            }
        }
        // Logging happens after the lock is released, so console I/O never blocks world queries.
        if (stale.Count > 0)
            Console.WriteLine($"[World] Evicted {stale.Count} unvisited system(s) from universe seed {UniverseSeed}.");
        return stale.Count;
    }

    public IReadOnlyList<RockRecord> GetSystemRocks(in SystemAddress system)
    {
        lock (_lock) return EnsureSystemLocked(in system).Rocks;
    }

    public bool TryGetRock(in RockAddress address, out RockRecord rock)
    {
        lock (_lock)
        {
            var entry = EnsureSystemLocked(in address.Formation.System);
            if (entry.IndexByKey.TryGetValue(address.ToKey(), out int i))
            {
                rock = entry.Rocks[i];
                return true;
            }
            rock = default;
            return false;
        }
    }

    public bool TryGetRockByBridgeId(int asteroidId, out RockRecord rock)
    {
        rock = default;
        // Ids below the offset belong to no system, and rejecting them keeps the division above
        // from running on a negative value.
        if (asteroidId < IdBaseIndexOffset) return false;
        // Decodes the id, e.g. 1,400,005 gives (400,005 / 200,000) = system index 2, and 400,005 −
        // 2·200,000 = rock 5.
        int systemIndex = (asteroidId - IdBaseIndexOffset) / IdBaseStride;
        int roid = asteroidId - IdBaseIndexOffset - systemIndex * IdBaseStride;
        lock (_lock)
        {
            // An evicted or never-generated system misses here rather than being regenerated,
            // because an id alone carries no full SystemAddress.
            if (!_systemsByIndex.TryGetValue(systemIndex, out var entry)) return false;
            // Each system owns a block of 200,000 ids, but only the first Rocks.Count of them map
            // to rocks, so the rest of the block misses.
            if (roid < 0 || roid >= entry.Rocks.Count) return false;
            rock = entry.Rocks[roid];
            return true;
        }
    }

    /// <summary>
    /// Rocks of the home system within a radius around
    /// <paramref name="position"/> (interest management).
    /// </summary>
    public void ListRocksNear(in WorldPos position, double radiusM, List<RockRecord> into)
    {
        // Squared distances avoid a square root. The boundary counts as near (<=), whereas
        // containment below is strict (<).
        double r2 = radiusM * radiusM;
        lock (_lock)
        {
            var home = RockIdBridge.ResolveHomeSystem(UniverseSeed);
            // Only home-system rocks are searched, whatever system the position is in.
            var rocks = EnsureSystemLocked(in home).Rocks;
            for (int i = 0; i < rocks.Count; i++)
            {
                if (position.DeltaTo(rocks[i].Position).LengthSquared <= r2)
                    into.Add(rocks[i]);
            }
        }
    }

    /// <summary>True when the position is strictly inside some rock.</summary>
    public bool IsInsideAnyRock(in WorldPos position)
    {
        lock (_lock)
        {
            var home = RockIdBridge.ResolveHomeSystem(UniverseSeed);
            var rocks = EnsureSystemLocked(in home).Rocks;
            for (int i = 0; i < rocks.Count; i++)
            {
                double r = rocks[i].RadiusM;
                // A point exactly on a rock's surface is not inside it.
                if (position.DeltaTo(rocks[i].Position).LengthSquared < r * r) return true;
            }
            return false;
        }
    }

    /// <summary>Wire material id derived from the rock's address;
    /// 0 when the id maps to no generated rock.</summary>
    public int PlaceholderMaterialId(int asteroidId)
    {
        // 0 also covers ids whose system has been evicted.
        return TryGetRockByBridgeId(asteroidId, out var rock)
            ? RockElementPlaceholder.MaterialDefinitionId(UniverseSeed, in rock.Address)
            : 0;
    }

    // ----- internals -----------------------------------------------------

    private sealed class SystemEntry
    {
        public List<RockRecord> Rocks = null!;
        public List<AsteroidData> Field = null!;
        public Dictionary<string, int> IndexByKey = null!;
        public int IdBase;
        public DateTime LastTouchedUtc;
    }
}
