/*
 * Keeps the server's in-memory table of GM-spawned NPC instances, keyed by ids counted up from
 * 2,000,001, and mirrors it to an optional repository. Spawn builds a record from a request and a
 * template and queues an insert. TryApplyDamage drains shield, then structure, and calls the bound
 * damage and destruction handlers. FinalizeDestroyedEntity then either schedules a respawn or
 * removes the record. Tick, driven by the caller's clock, despawns expired records, revives those
 * whose respawn time has passed, and on every 60th call batch-writes the records marked dirty. One
 * lock guards the dictionary, the dirty set and the id counter; database writes are started
 * without being awaited, and failures are only logged.
 */
using System.Text.Json;
using VelteDor.Server.Net;
using VelteDor.Shared.Combat;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services;

/// <summary>
/// One NPC instance; the registry changes these fields under its own lock, and the query methods
/// return lists holding these same objects.
/// </summary>
public sealed class GmSpawnedEntityRecord
{
    public int EntityId { get; init; }

    public string TemplateId { get; init; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public int SectorId { get; init; }

    public int SpawnedByPlayerId { get; init; }

    public DateTime SpawnedAtUtc { get; init; }

    /// <summary>
    /// Null means no lifecycle timer; otherwise Tick removes the record once an active instance
    /// reaches this time.
    /// </summary>
    public DateTime? DespawnAtUtc { get; set; }

    /// <summary>
    /// Zero makes FinalizeDestroyedEntity delete the record instead of scheduling a respawn.
    /// </summary>
    public float RespawnDelaySeconds { get; init; }

    /// <summary>
    /// Respawn point: Tick moves Position back here when the instance revives.
    /// </summary>
    public WorldPos OriginPosition { get; init; }

    public WorldPos Position { get; set; }

    public Vec3f Velocity { get; set; }

    public Quatf Rotation { get; set; }

    public float StructureMax { get; set; }

    public float StructureCurrent { get; set; }

    public float ShieldMax { get; set; }

    public float ShieldCurrent { get; set; }

    public string DropTableId { get; init; } = string.Empty;

    public string ShipDna { get; init; } = string.Empty;

    /// <summary>
    /// False while destroyed and waiting for RespawnAtUtc; inactive records stay stored but are
    /// hidden from TryGet and from every Get and Count query.
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Set by FinalizeDestroyedEntity and cleared by Tick when the instance revives.
    /// </summary>
    public DateTime? RespawnAtUtc { get; set; }

    public bool IsDestructionProcessed { get; set; }

    /// <summary>Last time the instance advanced along its patrol.</summary>
    public DateTime LastMovementUtc { get; set; }

    public NpcBehaviorType Behavior { get; set; }

    public NpcCombatStyle CombatStyle { get; set; }

    /// <summary>
    /// Loadout (ammo type def IDs), seeded from the entity template.
    /// </summary>
    public List<int> AmmoInventory { get; init; } = [];

    public byte WeaponFireSeq { get; set; }

    public int LastFireTargetEntityId { get; set; }

    public int LastFireAmmoDefId { get; set; }

    public uint LastFireHitMask { get; set; }

    public List<PendingFireEvent> PendingFireEvents { get; } = [];

    /// <summary>Structure/shield/cloak/effect replay owed to the players present in this
    /// instance's sector on its next broadcast tick.</summary>
    public bool ForceImmediateSnapshot { get; set; }

    public readonly object DestructionLock = new();
}

public sealed class GmSpawnedEntityRegistry
{
    /// <summary>
    /// First id handed out; LoadFromDatabaseAsync never lets the counter fall below it.
    /// </summary>
    private const int EntityIdStart = 2_000_001;
    /// <summary>
    /// Number of Tick calls between batch writes of dirty records, so writes fall on ticks 60, 120,
    /// 180 and so on.
    /// </summary>
    private const int PersistIntervalTicks = 60;

    private readonly WorldSpawnedEntityRepository? _repository;
    private readonly object _lock = new();
    private readonly Dictionary<int, GmSpawnedEntityRecord> _entities = [];
    /// <summary>
    /// Ids changed since the last batch write; every removal path drops its id here, so a deleted
    /// row is not rewritten by a later batch.
    /// </summary>
    private readonly HashSet<int> _dirtyIds = [];
    private int _nextEntityId = EntityIdStart;
    private int _tickCount;
    /// <summary>
    /// Destruction callback that receives the record, the killer's player id and the sector id;
    /// null means none is bound.
    /// </summary>
    private Action<GmSpawnedEntityRecord, int, int>? _onEntityDestroyed;
    /// <summary>
    /// Damage callback that receives the entity id and the attacking player id after every accepted
    /// hit.
    /// </summary>
    private Action<int, int>? _onEntityDamaged;

    /// <summary>
    /// Without a repository every persistence step is skipped, and the registry lives in memory
    /// only.
    /// </summary>
    public GmSpawnedEntityRegistry(WorldSpawnedEntityRepository? repository = null)
    {
        _repository = repository;
    }

    public void BindDestructionHandler(Action<GmSpawnedEntityRecord, int, int> onEntityDestroyed)
    {
        _onEntityDestroyed = onEntityDestroyed;
    }

    public void BindDamageHandler(Action<int, int> onEntityDamaged)
    {
        _onEntityDamaged = onEntityDamaged;
    }

    /// <summary>
    /// Wipes memory and resets the id counter under the lock, then deletes every stored row, so
    /// numbering restarts at 2,000,001.
    /// </summary>
    public async Task ClearAllAsync()
    {
        lock (_lock)
        {
            _entities.Clear();
            _dirtyIds.Clear();
            _nextEntityId = EntityIdStart;
        }

        if (_repository != null)
            await _repository.DeleteAllAsync();
    }

    /// <summary>
    /// Replaces all in-memory state with the stored rows, inactive ones included, so instances
    /// waiting to respawn keep their timers.
    /// </summary>
    public async Task LoadFromDatabaseAsync()
    {
        if (_repository == null) return;

        var rows = await _repository.LoadAllAsync();
        var maxDbId = await _repository.GetMaxEntityIdAsync();

        lock (_lock)
        {
            _entities.Clear();
            _dirtyIds.Clear();
            foreach (var row in rows)
                _entities[row.EntityId] = row;
            // New ids continue after the highest stored id, so none is reused; a max of 2,000,010
            // gives 2,000,011, while any smaller max keeps the start value.
            _nextEntityId = Math.Max(EntityIdStart, maxDbId + 1);
        }

        var active = rows.Count(r => r.IsActive);
        Console.WriteLine($"[GmSpawnedEntity] Loaded {rows.Count} instance(s) from database ({active} active). Next EntityId={_nextEntityId}");
    }

    /// <summary>
    /// Returns null when the request's template id is blank; otherwise it returns the new record,
    /// already registered and queued for insert.
    /// </summary>
    public GmSpawnedEntityRecord? Spawn(
        GmEntitySpawnRequest request,
        EntityTemplateDto template,
        int spawnedByPlayerId,
        int sectorId)
    {
        if (string.IsNullOrWhiteSpace(request.TemplateId)) return null;

        // A missing or non-positive structure value becomes 1000, so a fresh instance never starts
        // at zero structure.
        var (structureMax, shieldMax) = ParseVitals(template.OverriddenStatsJson);
        if (structureMax <= 0) structureMax = 1000f;

        var dna = string.IsNullOrWhiteSpace(template.DnaTemplateJson) ? string.Empty : template.DnaTemplateJson.Trim();
        var now = DateTime.UtcNow;

        // Negative minutes clamp to 0, which means no despawn timer or no respawn; for example,
        // 2.5 respawn minutes become 150 seconds.
        var lifeMinutes = Math.Max(0f, request.LifeCycleMinutes);
        var respawnMinutes = Math.Max(0f, request.RespawnDelayMinutes);

        GmSpawnedEntityRecord record;
        lock (_lock)
        {
            // Allocating the id and inserting the record under one lock gives concurrent spawns
            // distinct ids.
            var id = _nextEntityId++;
            // Starts at rest at the requested position with full structure and shield, with only W
            // of the rotation set to 1; the ammo list is a new list copied from the template.
            record = new GmSpawnedEntityRecord
            {
                EntityId = id,
                TemplateId = template.EntityId,
                DisplayName = ResolveDisplayName(template),
                SectorId = sectorId,
                SpawnedByPlayerId = spawnedByPlayerId,
                SpawnedAtUtc = now,
                DespawnAtUtc = lifeMinutes > 0 ? now.AddMinutes(lifeMinutes) : null,
                RespawnDelaySeconds = respawnMinutes * 60f,
                OriginPosition = request.Position,
                Position = request.Position,
                Velocity = new Vec3f(),
                Rotation = new Quatf { W = 1f },
                StructureMax = structureMax,
                StructureCurrent = structureMax,
                ShieldMax = shieldMax,
                ShieldCurrent = shieldMax,
                DropTableId = template.DropTableId ?? string.Empty,
                ShipDna = dna,
                IsActive = true,
                Behavior = ParseBehavior(template.Behavior),
                CombatStyle = ParseCombatStyle(template.CombatStyle),
                AmmoInventory = template.AmmoInventory != null
                    ? [.. template.AmmoInventory]
                    : [],
            };
            _entities[id] = record;
        }

        Console.WriteLine($"[GmSpawnedEntity] Spawned template={record.TemplateId} id={record.EntityId} by player {spawnedByPlayerId} sector={sectorId}");
        // The insert is started after the lock is released and is not awaited.
        QueueInsert(record);
        return record;
    }

    /// <summary>
    /// Expiry and respawn checks use the passed time, while FinalizeDestroyedEntity sets
    /// RespawnAtUtc from DateTime.UtcNow.
    /// </summary>
    public void Tick(DateTime utcNow)
    {
        List<int>? expiredIds = null;
        List<GmSpawnedEntityRecord>? respawned = null;

        lock (_lock)
        {
            _tickCount++;
            foreach (var kvp in _entities)
            {
                var record = kvp.Value;

                // Only active records expire; expired ids are collected and removed after the
                // scan, because the dictionary can't be changed while it is being enumerated.
                if (record.IsActive && record.DespawnAtUtc.HasValue && utcNow >= record.DespawnAtUtc.Value)
                {
                    expiredIds ??= [];
                    expiredIds.Add(kvp.Key);
                    continue;
                }

                // Revives a destroyed instance at its origin with full vitals once its respawn
                // time has passed.
                if (!record.IsActive && record.RespawnAtUtc.HasValue && utcNow >= record.RespawnAtUtc.Value)
                {
                    record.IsActive = true;
                    record.Position = record.OriginPosition;
                    record.Velocity = new Vec3f();
                    record.StructureCurrent = record.StructureMax;
                    record.ShieldCurrent = record.ShieldMax;
                    record.RespawnAtUtc = null;
                    record.IsDestructionProcessed = false;

                    respawned ??= [];
                    respawned.Add(record);

                    Console.WriteLine($"[GmSpawnedEntity] Respawned id={record.EntityId} template={record.TemplateId} at origin");
                }
            }

            if (expiredIds != null)
            {
                foreach (var id in expiredIds)
                {
                    if (!_entities.TryGetValue(id, out var record)) continue;
                    Console.WriteLine($"[GmSpawnedEntity] Despawned id={id} template={record.TemplateId} (lifecycle timer)");
                    _entities.Remove(id);
                    _dirtyIds.Remove(id);
                    QueueDelete(id);
                }
            }

            if (respawned != null)
            {
                foreach (var record in respawned)
                {
                    // A revived record is written at once and also marked dirty, so the next batch
                    // write stores it again.
                    _dirtyIds.Add(record.EntityId);
                    QueueUpdate(record);
                }
            }

            // Batch writes run only on every 60th tick, and only when something is dirty.
            if (_tickCount % PersistIntervalTicks == 0 && _dirtyIds.Count > 0)
                FlushDirtyLocked();
        }
    }

    public List<GmSpawnedEntityRecord> GetActiveInSector(int sectorId)
    {
        lock (_lock)
        {
            var entities = new List<GmSpawnedEntityRecord>();
            foreach (var record in _entities.Values)
            {
                if (record.IsActive && record.SectorId == sectorId)
                    entities.Add(record);
            }
            return entities;
        }
    }

    public List<GmSpawnedEntityRecord> GetAllActive()
    {
        lock (_lock)
        {
            var entities = new List<GmSpawnedEntityRecord>();
            foreach (var record in _entities.Values)
            {
                if (record.IsActive)
                    entities.Add(record);
            }
            return entities;
        }
    }

    /// <summary>Active instances of a prefab in a sector, optionally skipping the placer's own instances.</summary>
    public int CountActiveByTemplate(string templateId, int sectorId, int? excludeSpawnedByPlayerId = null)
    {
        if (string.IsNullOrWhiteSpace(templateId)) return 0;
        // Only the requested id is trimmed, not the stored ones; the match ignores case, so ' ab '
        // matches a stored 'AB'.
        var key = templateId.Trim();

        lock (_lock)
        {
            var count = 0;
            foreach (var record in _entities.Values)
            {
                if (!record.IsActive || record.SectorId != sectorId) continue;
                if (excludeSpawnedByPlayerId.HasValue && record.SpawnedByPlayerId == excludeSpawnedByPlayerId.Value)
                    continue;
                if (string.Equals(record.TemplateId, key, StringComparison.OrdinalIgnoreCase))
                    count++;
            }
            return count;
        }
    }

    /// <summary>
    /// A blank template id gives an empty list; matching follows CountActiveByTemplate but includes
    /// every placer.
    /// </summary>
    public List<WorldPos> GetActivePositions(string templateId, int sectorId)
    {
        var positions = new List<WorldPos>();
        if (string.IsNullOrWhiteSpace(templateId)) return positions;
        var key = templateId.Trim();

        lock (_lock)
        {
            foreach (var record in _entities.Values)
            {
                if (record.IsActive && record.SectorId == sectorId &&
                    string.Equals(record.TemplateId, key, StringComparison.OrdinalIgnoreCase))
                    positions.Add(record.Position);
            }
        }
        return positions;
    }

    /// <summary>
    /// Uses the same filter as GetAllActive: every active record, whatever its sector or behavior.
    /// </summary>
    public List<GmSpawnedEntityRecord> GetActivePatrolEntities()
    {
        lock (_lock)
        {
            var entities = new List<GmSpawnedEntityRecord>();
            foreach (var record in _entities.Values)
            {
                if (record.IsActive)
                    entities.Add(record);
            }
            return entities;
        }
    }

    /// <summary>
    /// Unknown ids are ignored, so a removed entity can't re-enter the dirty set through this
    /// method.
    /// </summary>
    public void MarkDirty(int entityId)
    {
        lock (_lock)
        {
            if (_entities.ContainsKey(entityId))
                _dirtyIds.Add(entityId);
        }
    }

    /// <summary>
    /// Returns false for inactive records that are waiting to respawn, even though they stay
    /// stored.
    /// </summary>
    public bool TryGet(int entityId, out GmSpawnedEntityRecord record)
    {
        lock (_lock)
        {
            if (_entities.TryGetValue(entityId, out var found) && found.IsActive)
            {
                record = found;
                return true;
            }

            record = null!;
            return false;
        }
    }

    /// <summary>
    /// Removes active and inactive records alike; an unknown id does nothing.
    /// </summary>
    public void Despawn(int entityId, string reason)
    {
        lock (_lock)
        {
            if (!_entities.TryGetValue(entityId, out var record)) return;
            Console.WriteLine($"[GmSpawnedEntity] Despawned id={entityId} template={record.TemplateId} ({reason})");
            _entities.Remove(entityId);
            _dirtyIds.Remove(entityId);
            QueueDelete(entityId);
        }
    }

    private static string ResolveDisplayName(EntityTemplateDto template)
    {
        if (!string.IsNullOrWhiteSpace(template.Name))
            return template.Name.Trim();
        return template.EntityId;
    }

    /// <summary>
    /// Trimmed and case-insensitive; null, blank or unknown text gives Defensive.
    /// </summary>
    internal static NpcBehaviorType ParseBehavior(string? behavior) =>
        behavior?.Trim().ToLowerInvariant() switch
        {
            "aggressive" => NpcBehaviorType.Aggressive,
            "passive" => NpcBehaviorType.Passive,
            _ => NpcBehaviorType.Defensive,
        };

    /// <summary>
    /// Every input, null included, maps to FullLaser.
    /// </summary>
    internal static NpcCombatStyle ParseCombatStyle(string? combatStyle) =>
        combatStyle?.Trim().ToLowerInvariant() switch
        {
            _ => NpcCombatStyle.FullLaser,
        };

    private static string ResolveTargetDisplayName(GmSpawnedEntityRecord entity)
    {
        if (!string.IsNullOrWhiteSpace(entity.DisplayName))
            return entity.DisplayName;
        return entity.TemplateId;
    }

    /// <summary>
    /// Shield absorbs first and the rest hits structure, clamped at 0; for example, shield 50,
    /// structure 1000 and a hit of 80 leave shield 0 and structure 970. Returns false with a
    /// default report for non-positive amounts and for missing or inactive ids.
    /// </summary>
    public bool TryApplyDamage(int entityId, float amount, int killerPlayerId, out CombatHitReport report)
    {
        report = default;
        if (amount <= 0) return false;

        GmSpawnedEntityRecord? destroyed = null;
        var destroyedSectorId = 0;

        lock (_lock)
        {
            if (!_entities.TryGetValue(entityId, out var entity) || !entity.IsActive)
                return false;

            var remaining = amount;
            if (entity.ShieldCurrent > 0f)
            {
                var absorbed = Math.Min(entity.ShieldCurrent, remaining);
                entity.ShieldCurrent -= absorbed;
                remaining -= absorbed;
            }

            if (remaining > 0f)
                entity.StructureCurrent = Math.Max(0f, entity.StructureCurrent - remaining);

            _dirtyIds.Add(entityId);

            // A hit on an active record already at zero structure reports it destroyed again and
            // calls the destruction handler again, until the record is finalized.
            var isDestroyed = entity.StructureCurrent <= 0f;
            if (isDestroyed)
            {
                destroyed = entity;
                destroyedSectorId = entity.SectorId;
            }

            // DamageDealt holds the requested amount, not the amount the shield and structure
            // actually lost.
            report = new CombatHitReport
            {
                TargetEntityId = entityId,
                DamageDealt = amount,
                TargetStructureCurrent = entity.StructureCurrent,
                TargetStructureMax = entity.StructureMax,
                TargetShieldCurrent = entity.ShieldCurrent,
                TargetShieldMax = entity.ShieldMax,
                TargetDestroyed = isDestroyed,
                TargetName = ResolveTargetDisplayName(entity),
            };
        }

        // Handlers run after the lock is released; the damage handler fires on every accepted hit,
        // and the destruction handler follows it when structure reached zero.
        _onEntityDamaged?.Invoke(entityId, killerPlayerId);

        if (destroyed != null)
            _onEntityDestroyed?.Invoke(destroyed, killerPlayerId, destroyedSectorId);

        return true;
    }

    /// <summary>
    /// With a respawn delay the record goes inactive at zero vitals and its row is updated; with no
    /// delay it is removed and its row deleted.
    /// </summary>
    public void FinalizeDestroyedEntity(int entityId)
    {
        lock (_lock)
        {
            if (!_entities.TryGetValue(entityId, out var entity)) return;

            if (entity.RespawnDelaySeconds > 0f)
            {
                entity.IsActive = false;
                entity.StructureCurrent = 0f;
                entity.ShieldCurrent = 0f;
                entity.RespawnAtUtc = DateTime.UtcNow.AddSeconds(entity.RespawnDelaySeconds);
                _dirtyIds.Add(entity.EntityId);
                QueueUpdate(entity);
                Console.WriteLine($"[GmSpawnedEntity] Destroyed id={entity.EntityId}, respawn in {entity.RespawnDelaySeconds}s at origin");
                return;
            }

            Console.WriteLine($"[GmSpawnedEntity] Destroyed id={entity.EntityId} template={entity.TemplateId} (removed)");
            _entities.Remove(entity.EntityId);
            _dirtyIds.Remove(entity.EntityId);
            QueueDelete(entity.EntityId);
        }
    }

    /// <summary>
    /// The caller must hold _lock; ids whose records were removed are skipped, and the set is
    /// cleared before the write so that later changes go into a later flush.
    /// </summary>
    private void FlushDirtyLocked()
    {
        if (_repository == null || _dirtyIds.Count == 0) return;

        var snapshot = new List<GmSpawnedEntityRecord>(_dirtyIds.Count);
        foreach (var id in _dirtyIds)
        {
            if (_entities.TryGetValue(id, out var record))
                snapshot.Add(record);
        }

        _dirtyIds.Clear();

        if (snapshot.Count == 0) return;
        _ = PersistManySafe(snapshot);
    }

    private void QueueInsert(GmSpawnedEntityRecord record)
    {
        if (_repository == null) return;
        _ = PersistInsertSafe(record);
    }

    private void QueueUpdate(GmSpawnedEntityRecord record)
    {
        if (_repository == null) return;
        _ = PersistUpdateSafe(record);
    }

    private void QueueDelete(int entityId)
    {
        if (_repository == null) return;
        _ = PersistDeleteSafe(entityId);
    }

    /// <summary>
    /// Each Persist*Safe wrapper catches and logs any repository exception, so a failed write is
    /// not retried and in-memory state stays as it is.
    /// </summary>
    private async Task PersistInsertSafe(GmSpawnedEntityRecord record)
    {
        try { await _repository!.InsertAsync(record); }
        catch (Exception ex) { Console.WriteLine($"[GmSpawnedEntity] Insert failed id={record.EntityId}: {ex.Message}"); }
    }

    private async Task PersistUpdateSafe(GmSpawnedEntityRecord record)
    {
        try { await _repository!.UpdateAsync(record); }
        catch (Exception ex) { Console.WriteLine($"[GmSpawnedEntity] Update failed id={record.EntityId}: {ex.Message}"); }
    }

    private async Task PersistManySafe(List<GmSpawnedEntityRecord> records)
    {
        try { await _repository!.UpdateManyAsync(records); }
        catch (Exception ex) { Console.WriteLine($"[GmSpawnedEntity] Batch update failed ({records.Count} rows): {ex.Message}"); }
    }

    private async Task PersistDeleteSafe(int entityId)
    {
        try { await _repository!.DeleteAsync(entityId); }
        catch (Exception ex) { Console.WriteLine($"[GmSpawnedEntity] Delete failed id={entityId}: {ex.Message}"); }
    }

    /// <summary>
    /// Reads structureMax and shieldMax (property names are case-sensitive) from the JSON root,
    /// defaulting to 1000 and 0. A parse or type error keeps whatever was read before it, so a
    /// valid structureMax followed by a non-numeric shieldMax yields that structure and shield 0.
    /// </summary>
    private static (float StructureMax, float ShieldMax) ParseVitals(string statsJson)
    {
        var structureMax = 1000f;
        var shieldMax = 0f;

        if (string.IsNullOrWhiteSpace(statsJson))
            return (structureMax, shieldMax);

        try
        {
            using var doc = JsonDocument.Parse(statsJson);
            var root = doc.RootElement;
            if (root.TryGetProperty("structureMax", out var s))
                structureMax = s.GetSingle();
            if (root.TryGetProperty("shieldMax", out var sh))
                shieldMax = sh.GetSingle();
        }
        catch
        {
            // Use defaults when stats JSON is missing or malformed.
        }

        return (structureMax, shieldMax);
    }
}
