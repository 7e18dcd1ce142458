/*
 * Stores GM-placed world structures in the WorldStructures table and maps rows to and from
 * GmStructureRecord. Each method opens and disposes its own context from the factory, so the calls
 * share no tracked state. Loading converts rows to records, then fills owner names with one extra
 * account query. Insert and update both copy fields through ApplyRecord, which keeps the two write
 * paths in step.
 */
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services;

public sealed class WorldStructureRepository
{
    /// <summary>
    /// On an empty table GetMaxEntityIdAsync returns 1,000,000, so a caller that adds one gets
    /// 1,000,001 as the first id.
    /// </summary>
    private const int EntityIdStart = 1_000_001;
    private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;

    public WorldStructureRepository(IDbContextFactory<GameAuthDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<List<GmStructureRecord>> LoadAllAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Rows are read without change tracking because they only become detached records.
        var rows = await db.WorldStructures.AsNoTracking().ToListAsync();
        var records = rows.Select(ToRecord).ToList();

        // The owner ids are de-duplicated so a single account query covers them; ten structures
        // owned by two accounts query two ids.
        var ownerIds = records
            .Where(r => r.OwnerAccountId.HasValue)
            .Select(r => r.OwnerAccountId!.Value)
            .Distinct()
            .ToList();
        if (ownerIds.Count > 0)
        {
            var names = await db.Accounts.AsNoTracking()
                .Where(a => ownerIds.Contains(a.AccountId))
                .ToDictionaryAsync(a => a.AccountId, a => a.Username);
            foreach (var r in records)
            {
                // A record whose owner has no matching account row keeps its existing OwnerName.
                if (r.OwnerAccountId.HasValue && names.TryGetValue(r.OwnerAccountId.Value, out var n))
                    r.OwnerName = n;
            }
        }

        return records;
    }

    public async Task<int> GetMaxEntityIdAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The cast to int? makes MaxAsync return null on an empty table instead of throwing.
        var max = await db.WorldStructures.MaxAsync(s => (int?)s.EntityId);
        return max ?? (EntityIdStart - 1);
    }

    public async Task InsertAsync(GmStructureRecord record)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The id comes from the record, so the caller must supply a unique EntityId, for example
        // one above GetMaxEntityIdAsync.
        db.WorldStructures.Add(ToEntity(record));
        await db.SaveChangesAsync();
    }

    public async Task UpdateAsync(GmStructureRecord record)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var entity = await db.WorldStructures.FindAsync(record.EntityId);
        // A missing row is ignored, so updating never inserts.
        if (entity is null) return;
        ApplyRecord(entity, record);
        await db.SaveChangesAsync();
    }

    public async Task UpdateManyAsync(IEnumerable<GmStructureRecord> records)
    {
        // The records sequence is enumerated here and again for the dictionary, so a lazy sequence
        // runs twice.
        var idList = records.Select(r => r.EntityId).ToList();
        if (idList.Count == 0) return;
        await using var db = await _dbFactory.CreateDbContextAsync();
        var entities = await db.WorldStructures.Where(s => idList.Contains(s.EntityId)).ToListAsync();
        // ToDictionary throws if two records share an EntityId, and records with no matching row
        // are skipped.
        var byId = records.ToDictionary(r => r.EntityId);
        foreach (var entity in entities)
        {
            if (byId.TryGetValue(entity.EntityId, out var rec))
                ApplyRecord(entity, rec);
        }

        // All matched rows are written in one SaveChanges call.
        await db.SaveChangesAsync();
    }

    public async Task DeleteAsync(int entityId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var entity = await db.WorldStructures.FindAsync(entityId);
        if (entity is null) return;
        db.WorldStructures.Remove(entity);
        await db.SaveChangesAsync();
    }

    public async Task DeleteAllAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // ExecuteDeleteAsync runs a set-based DELETE in the database, without loading rows or
        // calling SaveChanges.
        await db.WorldStructures.ExecuteDeleteAsync();
    }

    public async Task<int> DeleteByPrefabNameAsync(string prefabName)
    {
        // A blank name returns 0 without touching the database.
        if (string.IsNullOrWhiteSpace(prefabName))
            return 0;
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Rows are loaded before removal so the returned count equals the number of rows actually
        // deleted.
        var rows = await db.WorldStructures
            .Where(s => s.PrefabName == prefabName)
            .ToListAsync();
        if (rows.Count == 0)
            return 0;
        db.WorldStructures.RemoveRange(rows);
        await db.SaveChangesAsync();
        return rows.Count;
    }

    /// <summary>
    /// The position is rebuilt from the cell coordinates plus offsets, which ApplyRecord writes
    /// back from Cx..Cz and Ox..Oz, so a load/save round trip keeps it.
    /// </summary>
    private static GmStructureRecord ToRecord(WorldStructure row) => new()
    {
        EntityId = row.EntityId,
        PrefabName = row.PrefabName,
        SectorId = row.SectorId,
        OwnerAccountId = row.OwnerAccountId,
        SpawnedByPlayerId = row.SpawnedByPlayerId,
        SpawnedAtUtc = row.SpawnedAtUtc,
        DespawnAtUtc = row.DespawnAtUtc,
        RespawnOnDestroy = row.RespawnOnDestroy,
        RespawnDelaySeconds = row.RespawnDelaySeconds,
        Position = WorldPos.FromCell(row.CellX, row.CellY, row.CellZ, row.PosX, row.PosY, row.PosZ),
        Rotation = new Quatf { X = row.RotX, Y = row.RotY, Z = row.RotZ, W = row.RotW },
        StructureMax = row.StructureMax,
        StructureCurrent = row.StructureCurrent,
        ShieldMax = row.ShieldMax,
        ShieldCurrent = row.ShieldCurrent,
        ResistancePem = row.ResistancePem,
        ResistanceKinetic = row.ResistanceKinetic,
        ResistanceHeat = row.ResistanceHeat,
        IsActive = row.IsActive,
        RespawnAtUtc = row.RespawnAtUtc
    };

    private static WorldStructure ToEntity(GmStructureRecord record) =>
        ApplyRecord(new WorldStructure(), record);

    /// <summary>
    /// Returns the entity it was given, so ToEntity can pass in a fresh instance as a one-line
    /// expression.
    /// </summary>
    private static WorldStructure ApplyRecord(WorldStructure entity, GmStructureRecord record)
    {
        entity.EntityId = record.EntityId;
        entity.PrefabName = record.PrefabName;
        entity.SectorId = record.SectorId;
        entity.OwnerAccountId = record.OwnerAccountId;
        entity.SpawnedByPlayerId = record.SpawnedByPlayerId;
        entity.SpawnedAtUtc = record.SpawnedAtUtc;
        entity.DespawnAtUtc = record.DespawnAtUtc;
        entity.RespawnOnDestroy = record.RespawnOnDestroy;
        entity.RespawnDelaySeconds = record.RespawnDelaySeconds;
        entity.CellX = record.Position.Cx;
        entity.CellY = record.Position.Cy;
        entity.CellZ = record.Position.Cz;
        entity.PosX = record.Position.Ox;
        entity.PosY = record.Position.Oy;
        entity.PosZ = record.Position.Oz;
        entity.RotX = record.Rotation.X;
        entity.RotY = record.Rotation.Y;
        entity.RotZ = record.Rotation.Z;
        entity.RotW = record.Rotation.W;
        entity.StructureMax = record.StructureMax;
        entity.StructureCurrent = record.StructureCurrent;
        entity.ShieldMax = record.ShieldMax;
        entity.ShieldCurrent = record.ShieldCurrent;
        entity.ResistancePem = record.ResistancePem;
        entity.ResistanceKinetic = record.ResistanceKinetic;
        entity.ResistanceHeat = record.ResistanceHeat;
        entity.IsActive = record.IsActive;
        entity.RespawnAtUtc = record.RespawnAtUtc;
        return entity;
    }
}
