/*
 * Tracks per-sector asteroid data and how much of each rock has been mined, so harvest requests
 * can be capped by rock capacity and depleted rocks stop yielding. Every public entry point takes
 * a single lock, resolves the sector with GetOrCreateSector and then goes through
 * TryGetActiveState. TryGetActiveState caches generated rocks found through the world service and
 * seeds depletion from the bound WorldChangeStore. A harvest marks depletion only in memory.
 * CommitDepletion must be called to write a permanent Depleted row, and TryRevertHarvest can undo
 * a harvest only before that. BindChangeStore should run before use, or persistence reads and
 * writes are skipped.
 */
using VelteDor.Server.World;
using VelteDor.Shared.Combat;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services;

public class AsteroidHarvestService
{
    /// <summary>
    /// Guards _sectors and every SectorState inside it, because the dictionaries are plain
    /// Dictionary instances shared by all callers.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by sector seed. Entries are created lazily, including by read-only lookups.
    /// </summary>
    private readonly Dictionary<int, SectorState> _sectors = new();

    /// <summary>
    /// Null until BindChangeStore runs. While null, depletion is neither persisted nor restored.
    /// </summary>
    private VelteDor.Server.World.WorldChangeStore? _changes;

    public void BindChangeStore(VelteDor.Server.World.WorldChangeStore changes)
    {
        _changes = changes;
    }

    /// <summary>
    /// Drops only in-memory state. Rows already committed to the change store come back on the next
    /// access, because a new harvest state is seeded from StoredDepletionUntil.
    /// </summary>
    public void ClearAll()
    {
        lock (_lock)
        {
            _sectors.Clear();
        }
    }

    public void UpsertAsteroid(int sectorSeed, AsteroidData data)
    {
        lock (_lock)
        {
            var sector = GetOrCreateSector(sectorSeed);
            sector.Asteroids[data.Id] = data;
        }
    }

    /// <summary>
    /// Does not create a sector for an unknown seed, and it removes the harvest state along with
    /// the rock data.
    /// </summary>
    public void RemoveAsteroid(int sectorSeed, int asteroidId)
    {
        lock (_lock)
        {
            if (!_sectors.TryGetValue(sectorSeed, out var sector))
                return;
            sector.Asteroids.Remove(asteroidId);
            sector.Harvest.Remove(asteroidId);
        }
    }

    /// <summary>
    /// Only acts on rocks already in the sector cache, since it checks Asteroids directly and does
    /// not resolve generated rocks.
    /// </summary>
    public void PrepareTutorialAsteroidHarvest(int sectorSeed, int asteroidId)
    {
        lock (_lock)
        {
            var sector = GetOrCreateSector(sectorSeed);
            if (!sector.Asteroids.ContainsKey(asteroidId))
                return;

            if (!sector.Harvest.TryGetValue(asteroidId, out var state))
            {
                state = new AsteroidHarvestState();
                sector.Harvest[asteroidId] = state;
            }

            // Pins the material to a fixed definition id and clears mining progress and depletion,
            // so the rock starts full with a known material.
            state.LockedMaterialDefinitionId = 18;
            state.VolumeMinedM3 = 0f;
            state.DepletedUntilUtc = null;
        }
    }

    public bool TryGetAsteroidWorldPosition(int sectorSeed, int asteroidId, out WorldPos position)
    {
        lock (_lock)
        {
            var sector = GetOrCreateSector(sectorSeed);
            // Fails for unknown or still-depleted rocks, and then the out value is the origin
            // rather than a real position.
            if (!TryGetActiveState(sector, sectorSeed, asteroidId, out var state, out var data))
            {
                position = WorldPos.FromMeters(0, 0, 0);
                return false;
            }

            position = data.Position;
            return true;
        }
    }

    public bool TryGetAsteroidPosition(int sectorSeed, int asteroidId, out CombatVec3 position)
    {
        // Takes the lock through TryGetAsteroidWorldPosition. The conversion to a combat vector
        // then runs outside it.
        if (!TryGetAsteroidWorldPosition(sectorSeed, asteroidId, out var pos))
        {
            position = CombatVec3.Zero;
            return false;
        }

        var meters = VelteDor.Shared.Protocol.WorldPosConvert.ToVec3f(pos);
        position = new CombatVec3(meters.X, meters.Y, meters.Z);
        return true;
    }

    public bool TryGetSectorAsteroid(int sectorSeed, int asteroidId, out AsteroidData data)
    {
        lock (_lock)
        {
            var sector = GetOrCreateSector(sectorSeed);
            return TryGetActiveState(sector, sectorSeed, asteroidId, out _, out data);
        }
    }

    /// <summary>
    /// Locked material for this rock, or 0 if the rock is not in <paramref name="sectorSeed"/>
    /// (happens when sector seed and rock id disagree) or the rock is on cooldown.
    /// </summary>
    public bool TryGetLockedMaterialDefinitionId(int sectorSeed, int asteroidId, out int materialDefinitionId)
    {
        materialDefinitionId = 0;
        lock (_lock)
        {
            var sector = GetOrCreateSector(sectorSeed);
            if (!TryGetActiveState(sector, sectorSeed, asteroidId, out var state, out _))
                return false;

            // Falls back to the generated material without storing it in the state. A later
            // TryHarvest may therefore still lock a randomly picked id for rocks whose generated
            // id is 0.
            materialDefinitionId = state.LockedMaterialDefinitionId > 0
                ? state.LockedMaterialDefinitionId
                : GeneratedRockMaterialId(sectorSeed, asteroidId);
            return materialDefinitionId > 0;
        }
    }

    public bool TryHarvest(int sectorSeed, int asteroidId, float requestedM3, out HarvestTickResult result)
    {
        result = default;
        // Zero or negative requests are rejected before any state is created or touched.
        if (requestedM3 <= 0f) return false;

        lock (_lock)
        {
            var sector = GetOrCreateSector(sectorSeed);
            if (!TryGetActiveState(sector, sectorSeed, asteroidId, out var state, out _))
                return false;

            // The material is chosen once, on the first harvest. Non-generated rocks get 0 from
            // GeneratedRockMaterialId, so they draw a random beta material from the shared Random.
            if (state.LockedMaterialDefinitionId <= 0)
            {
                var generatedId = GeneratedRockMaterialId(sectorSeed, asteroidId);
                state.LockedMaterialDefinitionId = generatedId > 0
                    ? generatedId
                    : HarvestConstants.PickBetaAsteroidMaterialId(System.Random.Shared);
            }

            if (!HarvestConstants.IsBetaAsteroidMaterialId(state.LockedMaterialDefinitionId))
                return false;

            // Example: a non-generated rock has capacity 100. With 95 already mined, a request of
            // 10 leaves remaining at 5, so mined is 5. The new remaining is 0, which sets
            // depleted.
            var capacity = CapacityM3(sectorSeed, asteroidId);
            var remaining = Math.Max(0f, capacity - state.VolumeMinedM3);
            if (remaining <= 0f)
                return false;

            var mined = Math.Min(requestedM3, remaining);
            state.VolumeMinedM3 += mined;
            var newRemaining = Math.Max(0f, capacity - state.VolumeMinedM3);
            // The 0.01 tolerance treats float leftovers from repeated subtraction as empty, so a
            // rock does not linger with a sliver of volume.
            var depleted = newRemaining <= 0.01f;
            long respawnMs = 0;
            if (depleted)
            {
                // Asteroids do not respawn.
                state.DepletedUntilUtc = DateTime.MaxValue;
            }

            result = new HarvestTickResult
            {
                HarvestedM3 = mined,
                RemainingM3 = newRemaining,
                CapacityM3 = capacity,
                Depleted = depleted,
                RespawnUtcMs = respawnMs,
                MaterialDefinitionId = state.LockedMaterialDefinitionId
            };
            // Returns true whenever some volume was mined, including the tick that depletes the
            // rock.
            return mined > 0f;
        }
    }

    /// <summary>Undo an uncommitted harvest. Does not restore asteroids after <see cref="CommitDepletion"/>.</summary>
    public bool TryRevertHarvest(int sectorSeed, int asteroidId, float harvestedM3)
    {
        if (harvestedM3 <= 0f)
            return false;

        lock (_lock)
        {
            var sector = GetOrCreateSector(sectorSeed);
            // Reads Harvest directly instead of going through TryGetActiveState, so a depleted
            // rock can still be reverted. Rocks with no state entry return false.
            if (!sector.Harvest.TryGetValue(asteroidId, out var state))
                return false;

            state.VolumeMinedM3 = Math.Max(0f, state.VolumeMinedM3 - harvestedM3);
            // Clears depletion only once mined volume is back under capacity. Example: capacity
            // 100, mined 100, revert 30 gives mined 70, and the rock becomes active again.
            if (state.DepletedUntilUtc.HasValue && state.VolumeMinedM3 < CapacityM3(sectorSeed, asteroidId))
                state.DepletedUntilUtc = null;
            return true;
        }
    }

    /// <summary>
    /// Returns the rock data and harvest state for a rock in the sector, resolving generated rocks
    /// that are not cached yet. Fails while the rock is still depleted; resets it once the depletion has expired.
    /// </summary>
    private bool TryGetActiveState(
        SectorState sector,
        int sectorSeedForState,
        int asteroidId,
        out AsteroidHarvestState state,
        out AsteroidData data)
    {
        state = null!;
        if (!sector.Asteroids.TryGetValue(asteroidId, out data))
        {
            if (!TryResolveGeneratedAsteroidData(sectorSeedForState, asteroidId, out data))
                return false;
            // A resolved generated rock is cached, so later lookups skip the world service.
            sector.Asteroids[asteroidId] = data;
        }

        if (!sector.Harvest.TryGetValue(asteroidId, out state))
        {
            state = new AsteroidHarvestState();
            sector.Harvest[asteroidId] = state;
            // Hydrate from persisted asteroid depletion so a process restart
            // doesn't restore rocks players had already worked through.
            var stored = StoredDepletionUntil(sectorSeedForState, asteroidId);
            if (stored.HasValue)
                state.DepletedUntilUtc = stored;
        }

        if (state.DepletedUntilUtc.HasValue)
        {
            // A depletion of DateTime.MaxValue, which both harvest and persisted permanent rows
            // set, never passes this check, so the rock stays unavailable.
            if (DateTime.UtcNow < state.DepletedUntilUtc.Value)
                return false;
            // Once depletion has expired, the rock is treated as fresh: volume is zeroed and the
            // material is re-chosen on the next harvest.
            ResetState(state);
        }

        return true;
    }

    private static void ResetState(AsteroidHarvestState state)
    {
        state.VolumeMinedM3 = 0f;
        state.LockedMaterialDefinitionId = 0;
        state.DepletedUntilUtc = null;
    }

    /// <summary>
    /// Must be called while holding _lock, because it mutates _sectors without its own
    /// synchronisation.
    /// </summary>
    private AsteroidHarvestService.SectorState GetOrCreateSector(int sectorSeed)
    {
        if (_sectors.TryGetValue(sectorSeed, out var s))
            return s;
        s = new SectorState();
        _sectors[sectorSeed] = s;
        return s;
    }

    private static bool TryResolveGeneratedAsteroidData(int sectorSeed, int asteroidId, out AsteroidData data)
    {
        data = default;
        // A sector seed of 0 or a non-generated id cannot be looked up in the world service, so
        // only cached rocks from UpsertAsteroid work in those cases.
        if (sectorSeed == 0 || !RockIdBridge.IsGeneratedRockId(asteroidId))
            return false;

        var universeSeed = RockIdBridge.UniverseSeedFromSectorSeed(sectorSeed);
        var service = WorldService.For(universeSeed);
        if (!service.TryGetRockByBridgeId(asteroidId, out var rock))
            return false;

        data = RockIdBridge.ToAsteroidData(asteroidId, rock);
        return true;
    }

    /// <summary>
    /// Durable "this rock is depleted" marker. Once committed, the rock stays
    /// depleted even after the player leaves the sector or the process restarts.
    /// </summary>
    public void CommitDepletion(int sectorSeed, int asteroidId)
    {
        lock (_lock)
        {
            // Writes only to the change store and leaves in-memory state as it is. Generated rocks
            // whose keys cannot be resolved get no row.
            PersistDepletion(sectorSeed, asteroidId);
        }
    }

    private void PersistDepletion(int sectorSeed, int asteroidId)
    {
        if (_changes == null)
            return;

        if (!TryResolveRockKeys(sectorSeed, asteroidId, out var cellKey, out var addressKey))
            return;

        _changes.Apply(
            cellKey: cellKey,
            addressKey: addressKey,
            kind: Shared.World.WorldChangeKind.Depleted,
            payloadJson: "{}",
            expiresUtc: null);
    }

    /// <summary>
    /// Returns the <c>DepletedUntilUtc</c> of the first active depletion row for this rock, or <c>null</c>
    /// if no persistent depletion row is in effect. Used to seed in-memory state on
    /// first access after a process restart so harvested rocks stay harvested.
    /// Permanent rows (<c>expiresUtc = NULL</c>) are reported as <see cref="DateTime.MaxValue"/>.
    /// </summary>
    private DateTime? StoredDepletionUntil(int sectorSeed, int asteroidId)
    {
        if (_changes == null)
            return null;
        if (!TryResolveRockKeys(sectorSeed, asteroidId, out var cellKey, out var addressKey))
            return null;

        var rows = _changes.GetCell(cellKey);
        // Rows of other kinds or other rocks in the same system cell are skipped. Expired rows
        // fall through, so a later matching row can still apply.
        foreach (var row in rows)
        {
            if (row.Kind != (int)Shared.World.WorldChangeKind.Depleted)
                continue;
            if (!string.Equals(row.AddressKey, addressKey, StringComparison.Ordinal))
                continue;
            if (!row.ExpiresUtc.HasValue)
                return DateTime.MaxValue;
            if (row.ExpiresUtc.Value > DateTime.UtcNow)
                return row.ExpiresUtc;
        }
        return null;
    }

    /// <summary>
    /// Resolve the <c>(cellKey, addressKey)</c> pair that names a generated rock's persistence
    /// row: the key of the rock's system and the key of the rock's address. The bridge id alone is a
    /// per-process counter and would not survive a restart.
    /// </summary>
    private static bool TryResolveRockKeys(int sectorSeed, int asteroidId, out string cellKey, out string addressKey)
    {
        cellKey = string.Empty;
        addressKey = string.Empty;
        if (sectorSeed == 0 || !RockIdBridge.IsGeneratedRockId(asteroidId))
            return false;

        var universeSeed = RockIdBridge.UniverseSeedFromSectorSeed(sectorSeed);
        var service = WorldService.For(universeSeed);
        if (!service.TryGetRockByBridgeId(asteroidId, out var rock))
            return false;

        cellKey = rock.Address.Formation.System.ToKey();
        addressKey = rock.Address.ToKey();
        return true;
    }

    /// <summary>
    /// Generated rocks use the world rock's Size as their volume in cubic metres. Any other rock,
    /// or a generated id the world service no longer knows, gets a flat 100.
    /// </summary>
    private static float CapacityM3(int sectorSeed, int asteroidId)
    {
        if (RockIdBridge.IsGeneratedRockId(asteroidId))
        {
            var universeSeed = RockIdBridge.UniverseSeedFromSectorSeed(sectorSeed);
            var service = WorldService.For(universeSeed);
            if (service.TryGetRockByBridgeId(asteroidId, out var rock))
                return rock.Size;
        }

        return 100f;
    }

    /// <summary>
    /// Returns 0 for non-generated ids. Callers use 0 to mean that no material was derived.
    /// </summary>
    private static int GeneratedRockMaterialId(int sectorSeed, int asteroidId)
    {
        if (!RockIdBridge.IsGeneratedRockId(asteroidId))
            return 0;

        var universeSeed = RockIdBridge.UniverseSeedFromSectorSeed(sectorSeed);
        return WorldService.For(universeSeed).PlaceholderMaterialId(asteroidId);
    }

    /// <summary>
    /// Both dictionaries are keyed by asteroid id. Harvest may lack an entry for a cached rock
    /// until that rock is first accessed.
    /// </summary>
    private sealed class SectorState
    {
        public Dictionary<int, AsteroidData> Asteroids { get; } = new();
        public Dictionary<int, AsteroidHarvestState> Harvest { get; } = new();
    }

    private sealed class AsteroidHarvestState
    {
        /// <summary>
        /// Counts up from 0 and is compared against CapacityM3. A LockedMaterialDefinitionId of 0
        /// means no material has been chosen yet. A null DepletedUntilUtc means the rock is active.
        /// </summary>
        public float VolumeMinedM3;
        public int LockedMaterialDefinitionId;
        public DateTime? DepletedUntilUtc;
    }
}
