/*
 * Keeps GM-spawned structures in a lock-guarded dictionary keyed by entity id and handles
 * spawning, timed despawn, damage, destruction and respawn in memory. When a repository is
 * supplied, inserts, deletes and single-record updates are started as discarded tasks that only
 * log failures. Damage only marks ids dirty, and the dirty set is written in one batch every 60th
 * Tick. Destruction takes two steps: TryApplyDamage calls the bound handler, and the structure
 * leaves play only when FinalizeDestroyedStructure or NotifyDestroyed runs, which either schedules
 * a respawn or removes it. New ids continue past stored ones only once LoadFromDatabaseAsync has
 * run.
 */
using VelteDor.Shared.Combat;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Server.Services;

/// <summary>
/// In-memory GM structure store with optional PostgreSQL persistence.
/// DB I/O is fire-and-forget; the tick never waits on the database.
/// </summary>
public sealed class GmStructureRegistry
{
    /// <summary>
    /// First id handed out. ClearAllAsync resets the counter to it, and a load never sets the
    /// counter below it.
    /// </summary>
    private const int EntityIdStart = 1_000_001;
    /// <summary>
    /// Dirty records are flushed only on ticks where the count is a multiple of this (60, 120, 180,
    /// …) and the dirty set is non-empty.
    /// </summary>
    private const int PersistIntervalTicks = 60;

    /// <summary>
    /// Guards the dictionary, dirty set, id counter and tick count; repository calls are started
    /// under it but never awaited there.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Holds both active records and inactive ones waiting to respawn; despawned or removed records
    /// are dropped entirely.
    /// </summary>
    private readonly Dictionary<int, GmStructureRecord> _structures = new();
    /// <summary>
    /// Null turns off all persistence; each Queue method and the flush check it first.
    /// </summary>
    private readonly WorldStructureRepository? _repository;
    /// <summary>
    /// Removing a record also removes its id here, so a later batch flush does not rewrite a
    /// deleted row.
    /// </summary>
    private readonly HashSet<int> _dirtyIds = new();

    private int _nextEntityId = EntityIdStart;
    private int _tickCount;
    /// <summary>
    /// Called with the destroyed record, the killer player id and the sector id.
    /// </summary>
    private Action<GmStructureRecord, int, int>? _onStructureDestroyed;

    public GmStructureRegistry(WorldStructureRepository? repository = null)
    {
        _repository = repository;
    }

    /// <summary>
    /// Passing null unbinds the handler; destroyed structures then stay active at zero structure
    /// until FinalizeDestroyedStructure or NotifyDestroyed is called.
    /// </summary>
    public void BindDestructionHandler(Action<GmStructureRecord, int, int>? onStructureDestroyed)
    {
        _onStructureDestroyed = onStructureDestroyed;
    }

    public int LoadedCount
    {
        get
        {
            lock (_lock)
                return _structures.Count;
        }
    }

    /// <summary>Dev clear: remove all in-memory and persisted GM structures.</summary>
    public async Task ClearAllAsync()
    {
        // Memory is cleared before the delete is awaited, so ids restart even if DeleteAllAsync
        // throws; that exception reaches the caller.
        lock (_lock)
        {
            _structures.Clear();
            _dirtyIds.Clear();
            _nextEntityId = EntityIdStart;
        }

        if (_repository is not null)
            await _repository.DeleteAllAsync();
    }

    public async Task LoadFromDatabaseAsync()
    {
        if (_repository is null)
            return;

        // LootBox rows are deleted before loading, so they never enter the loaded set.
        var purged = await _repository.DeleteByPrefabNameAsync("LootBox");
        if (purged > 0)
            Console.WriteLine($"[WorldStructure] Purged {purged} loot box(es) on startup (loot boxes are not kept across restarts).");

        var rows = await _repository.LoadAllAsync();
        var maxDbId = await _repository.GetMaxEntityIdAsync();

        lock (_lock)
        {
            // Replaces rather than merges: anything spawned in memory before the load is dropped.
            _structures.Clear();
            _dirtyIds.Clear();

            foreach (var row in rows)
                _structures[row.EntityId] = row;

            // A stored maximum of 1_000_042 gives 1_000_043; a maximum of 500 still gives
            // 1_000_001.
            _nextEntityId = Math.Max(EntityIdStart, maxDbId + 1);
        }

        var active = rows.Count(r => r.IsActive);
        Console.WriteLine($"[WorldStructure] Loaded {rows.Count} structure(s) from database ({active} active). Next EntityId={_nextEntityId}");
    }

    /// <summary>
    /// Returns null without using an id when the prefab name is blank or StructureHp is not
    /// positive. A despawn time is set only for a positive DespawnTimeSeconds; for example, 30
    /// gives SpawnedAtUtc plus 30 s.
    /// </summary>
    public GmStructureRecord? Spawn(GmStructureSpawnRequest request, int spawnedByPlayerId, int sectorId, Guid? ownerAccountId = null, string? ownerName = null)
    {
        if (string.IsNullOrWhiteSpace(request.PrefabName))
            return null;

        if (request.StructureHp <= 0f)
            return null;

        GmStructureRecord record;

        lock (_lock)
        {
            // The id is taken under the lock, so concurrent spawns get distinct ids.
            var entityId = _nextEntityId++;
            var now = DateTime.UtcNow;

            record = new GmStructureRecord
            {
                EntityId = entityId,
                PrefabName = request.PrefabName.Trim(),
                SectorId = sectorId,
                OwnerAccountId = ownerAccountId,
                OwnerName = ownerName ?? string.Empty,
                SpawnedByPlayerId = spawnedByPlayerId,
                SpawnedAtUtc = now,
                DespawnAtUtc = request.DespawnTimeSeconds > 0f
                    ? now.AddSeconds(request.DespawnTimeSeconds)
                    : null,
                RespawnOnDestroy = request.RespawnOnDestroy,
                RespawnDelaySeconds = Math.Max(0f, request.RespawnDelaySeconds),
                Position = request.Position,
                StructureMax = request.StructureHp,
                StructureCurrent = request.StructureHp,
                ShieldMax = Math.Max(0f, request.ShieldHp),
                ShieldCurrent = Math.Max(0f, request.ShieldHp),
                ResistancePem = Clamp01(request.ResistancePem),
                ResistanceKinetic = Clamp01(request.ResistanceKinetic),
                ResistanceHeat = Clamp01(request.ResistanceHeat),
                IsActive = true
            };

            _structures[entityId] = record;
        }

        Console.WriteLine($"[GmStructure] Spawned '{record.PrefabName}' id={record.EntityId} by player {spawnedByPlayerId} sector={sectorId}");
        // New records are inserted at once rather than through the dirty set.
        QueueInsert(record);

        return record;
    }

    public void Tick(DateTime utcNow)
    {
        var toRemove = new List<int>();
        var toRespawn = new List<GmStructureRecord>();

        lock (_lock)
        {
            _tickCount++;

            foreach (var kvp in _structures)
            {
                var s = kvp.Value;

                // Only active records despawn on their timer. A record waiting to respawn is
                // reactivated first and can despawn on a later tick.
                if (s.IsActive && s.DespawnAtUtc is not null && utcNow >= s.DespawnAtUtc.Value)
                {
                    toRemove.Add(kvp.Key);
                    continue;
                }

                // Changing record fields during enumeration is allowed because the dictionary
                // itself is not modified in this loop.
                if (!s.IsActive && s.RespawnAtUtc is not null && utcNow >= s.RespawnAtUtc.Value)
                {
                    s.IsActive = true;
                    s.StructureCurrent = s.StructureMax;
                    s.ShieldCurrent = s.ShieldMax;
                    s.RespawnAtUtc = null;
                    s.IsDestructionProcessed = false;
                    toRespawn.Add(s);
                    Console.WriteLine($"[GmStructure] Respawned id={s.EntityId} '{s.PrefabName}'");
                }
            }

            // Removal waits until after the loop because removing from a Dictionary while
            // enumerating it throws.
            foreach (var id in toRemove)
            {
                if (_structures.TryGetValue(id, out var removed))
                {
                    Console.WriteLine($"[GmStructure] Despawned id={id} '{removed.PrefabName}' (timer)");
                    _structures.Remove(id);
                    _dirtyIds.Remove(id);
                    QueueDelete(id);
                }
            }

            // Respawned records get an immediate update and are also marked dirty, so the next
            // batch flush may write them again.
            foreach (var s in toRespawn)
            {
                _dirtyIds.Add(s.EntityId);
                QueueUpdate(s);
            }

            // At tick 120 with three dirty ids, all three are written; at tick 121, nothing is
            // written.
            if (_tickCount % PersistIntervalTicks == 0 && _dirtyIds.Count > 0)
                FlushDirtyLocked();
        }
    }

    /// <summary>
    /// The list is new, but its entries are the same record instances that the registry mutates.
    /// </summary>
    public List<GmStructureRecord> GetActiveInSector(int sectorId)
    {
        lock (_lock)
        {
            var list = new List<GmStructureRecord>();
            foreach (var s in _structures.Values)
            {
                if (s.IsActive && s.SectorId == sectorId)
                    list.Add(s);
            }

            return list;
        }
    }

    /// <summary>
    /// A record waiting to respawn is reported as absent, the same as an unknown id.
    /// </summary>
    public bool TryGet(int entityId, out GmStructureRecord? record)
    {
        lock (_lock)
        {
            if (_structures.TryGetValue(entityId, out var found) && found.IsActive)
            {
                record = found;
                return true;
            }

            record = null;
            return false;
        }
    }

    /// <summary>
    /// Only active records can be removed; a record waiting to respawn returns false and stays.
    /// </summary>
    public bool TryRemove(int entityId)
    {
        lock (_lock)
        {
            if (!_structures.TryGetValue(entityId, out var record) || !record.IsActive)
                return false;

            Console.WriteLine($"[GmStructure] Removed id={entityId} '{record.PrefabName}' (GM despawn)");
            _structures.Remove(entityId);
            _dirtyIds.Remove(entityId);
            QueueDelete(entityId);
            return true;
        }
    }

    /// <summary>
    /// Returns false with a default report when the amount is not positive, the id is unknown or
    /// inactive, or the prefab is LootBox. Shield absorbs damage first: with 30 shield, 100
    /// structure and 50 damage, shield drops to 0 and structure to 80.
    /// </summary>
    public bool TryApplyDamage(int entityId, float amount, int killerPlayerId, out CombatHitReport report)
    {
        report = default;

        if (amount <= 0f)
            return false;

        GmStructureRecord? destroyedRecord = null;
        var destroyedSectorId = 0;

        lock (_lock)
        {
            if (!_structures.TryGetValue(entityId, out var record) || !record.IsActive)
                return false;

            if (record.PrefabName == "LootBox")
                return false;

            var remaining = amount;

            if (record.ShieldCurrent > 0f)
            {
                var absorbed = Math.Min(record.ShieldCurrent, remaining);
                record.ShieldCurrent -= absorbed;
                remaining -= absorbed;
            }

            if (remaining > 0f)
                record.StructureCurrent = Math.Max(0f, record.StructureCurrent - remaining);

            // Damage reaches the database only at the next batch flush.
            _dirtyIds.Add(entityId);

            // The record stays active here, so further hits keep reporting it destroyed and invoke
            // the handler again.
            var structureDestroyed = record.StructureCurrent <= 0f;
            if (structureDestroyed)
            {
                destroyedRecord = record;
                destroyedSectorId = record.SectorId;
            }

            // DamageDealt is the full requested amount even when structure was clamped at zero.
            report = new CombatHitReport
            {
                TargetEntityId = entityId,
                DamageDealt = amount,
                TargetStructureCurrent = record.StructureCurrent,
                TargetStructureMax = record.StructureMax,
                TargetShieldCurrent = record.ShieldCurrent,
                TargetShieldMax = record.ShieldMax,
                TargetDestroyed = structureDestroyed,
                TargetName = record.PrefabName
            };
        }

        // The handler runs after the lock is released.
        if (destroyedRecord is not null)
            _onStructureDestroyed?.Invoke(destroyedRecord, killerPlayerId, destroyedSectorId);

        return true;
    }

    /// <summary>
    /// Works even on an inactive record, so calling it on one that is waiting to respawn resets its
    /// respawn time. A delay of 0 sets RespawnAtUtc to now, so the next Tick reactivates the
    /// record.
    /// </summary>
    public void FinalizeDestroyedStructure(int entityId)
    {
        lock (_lock)
        {
            if (!_structures.TryGetValue(entityId, out var record))
                return;

            if (record.RespawnOnDestroy)
            {
                record.IsActive = false;
                record.StructureCurrent = 0f;
                record.ShieldCurrent = 0f;
                record.RespawnAtUtc = record.RespawnDelaySeconds > 0f
                    ? DateTime.UtcNow.AddSeconds(record.RespawnDelaySeconds)
                    : DateTime.UtcNow;
                _dirtyIds.Add(record.EntityId);
                QueueUpdate(record);
                Console.WriteLine($"[GmStructure] Destroyed id={record.EntityId}, respawn in {record.RespawnDelaySeconds}s");
                return;
            }

            Console.WriteLine($"[GmStructure] Destroyed id={record.EntityId} '{record.PrefabName}' (removed)");
            _structures.Remove(record.EntityId);
            _dirtyIds.Remove(record.EntityId);
            QueueDelete(record.EntityId);
        }
    }

    private void HandleDestroyed(GmStructureRecord record)
    {
        FinalizeDestroyedStructure(record.EntityId);
    }

    /// <summary>
    /// FinalizeDestroyedStructure takes the lock again inside this one; Monitor locks are
    /// reentrant, so this does not deadlock.
    /// </summary>
    public void NotifyDestroyed(int entityId)
    {
        lock (_lock)
        {
            if (_structures.TryGetValue(entityId, out var record))
                HandleDestroyed(record);
        }
    }

    /// <summary>
    /// Must be called with the lock held. Ids with no record are skipped, and the set is cleared
    /// before the write starts, so a failed batch is logged and not retried.
    /// </summary>
    private void FlushDirtyLocked()
    {
        if (_repository is null || _dirtyIds.Count == 0)
            return;

        var records = new List<GmStructureRecord>(_dirtyIds.Count);
        foreach (var id in _dirtyIds)
        {
            if (_structures.TryGetValue(id, out var record))
                records.Add(record);
        }

        _dirtyIds.Clear();

        if (records.Count == 0)
            return;

        // The list is a new copy, but its elements are live records, so the batch writes whatever
        // values they hold when the repository reads them.
        _ = PersistManySafe(records);
    }

    /// <summary>
    /// Starts the insert without awaiting it; does nothing when there is no repository.
    /// </summary>
    private void QueueInsert(GmStructureRecord record)
    {
        if (_repository is null)
            return;

        _ = PersistInsertSafe(record);
    }

    private void QueueUpdate(GmStructureRecord record)
    {
        if (_repository is null)
            return;

        _ = PersistUpdateSafe(record);
    }

    private void QueueDelete(int entityId)
    {
        if (_repository is null)
            return;

        _ = PersistDeleteSafe(entityId);
    }

    /// <summary>
    /// Repository exceptions are caught and logged here, so the discarded task does not surface
    /// them.
    /// </summary>
    private async Task PersistInsertSafe(GmStructureRecord record)
    {
        try
        {
            await _repository!.InsertAsync(record);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WorldStructure] Insert failed id={record.EntityId}: {ex.Message}");
        }
    }

    private async Task PersistUpdateSafe(GmStructureRecord record)
    {
        try
        {
            await _repository!.UpdateAsync(record);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WorldStructure] Update failed id={record.EntityId}: {ex.Message}");
        }
    }

    /// <summary>
    /// A single failure here is logged once for the whole batch.
    /// </summary>
    private async Task PersistManySafe(List<GmStructureRecord> records)
    {
        try
        {
            await _repository!.UpdateManyAsync(records);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WorldStructure] Batch update failed ({records.Count} rows): {ex.Message}");
        }
    }

    private async Task PersistDeleteSafe(int entityId)
    {
        try
        {
            await _repository!.DeleteAsync(entityId);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WorldStructure] Delete failed id={entityId}: {ex.Message}");
        }
    }

    /// <summary>
    /// -0.2 becomes 0, 1.5 becomes 1 and 0.4 stays 0.4; NaN fails both comparisons and passes
    /// through unchanged.
    /// </summary>
    private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
}
