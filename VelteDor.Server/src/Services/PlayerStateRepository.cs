/*
 * Saves and reloads per-account player data through Entity Framework Core: ship position and
 * motion, ship visual DNA, an inventory and storage JSON blob, rocket magazines, a ship roster and
 * a single manufacture session. Each database method opens its own short-lived context from the
 * injected factory, reads or edits rows for one account, and calls SaveChangesAsync at most once,
 * so no tracked entity outlives a call. Stored DNA strings pass through
 * ShipVisualDNA.NormalizeStoredDna when they are loaded and in the two roster and DNA migration
 * helpers. GetStorageState and ToProtocol take a PlayerState already returned by LoadAsync and
 * never touch the database.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services;

public class PlayerStateRepository
{
    /// <summary>
    /// Used instead of a single context so that concurrent calls each get their own context and
    /// change tracker.
    /// </summary>
    private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;

    public PlayerStateRepository(IDbContextFactory<GameAuthDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Returns null when the account has no PlayerState row. The DNA is normalized only on the
    /// returned object: the context is disposed without saving, so the stored string stays as it
    /// was.
    /// </summary>
    public async Task<PlayerState?> LoadAsync(Guid accountId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var state = await db.PlayerStates.FirstOrDefaultAsync(ps => ps.AccountId == accountId);
        if (state != null)
            state.ShipVisualDNA = ShipVisualDNA.NormalizeStoredDna(state.ShipVisualDNA);
        return state;
    }

    /// <summary>
    /// Returns true only when at least one stored DNA string differed from its normalized form and
    /// was written back. It still processes roster rows when there is no PlayerState row.
    /// </summary>
    public async Task<bool> NormalizeAllStoredDnaAsync(Guid accountId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var changed = false;
        // FindAsync looks up by primary key, so AccountId is the key of PlayerStates and each
        // account has at most one row.
        var state = await db.PlayerStates.FindAsync(accountId);
        if (state != null)
        {
            var normalized = ShipVisualDNA.NormalizeStoredDna(state.ShipVisualDNA);
            // Ordinal comparison means any difference at all, including casing, counts as a change
            // that must be saved.
            if (!string.Equals(normalized, state.ShipVisualDNA, StringComparison.Ordinal))
            {
                state.ShipVisualDNA = normalized;
                changed = true;
            }
        }

        var rows = await db.AccountShips.Where(s => s.AccountId == accountId).ToListAsync();
        foreach (var row in rows)
        {
            var normalized = ShipVisualDNA.NormalizeStoredDna(row.ShipVisualDna);
            if (!string.Equals(normalized, row.ShipVisualDna, StringComparison.Ordinal))
            {
                row.ShipVisualDna = normalized;
                changed = true;
            }
        }

        // Skipping the save when nothing changed avoids a database round trip on every call for
        // already normalized accounts.
        if (changed)
            await db.SaveChangesAsync();
        return changed;
    }

    /// <summary>
    /// Passing null leaves an existing home service provider id untouched, or keeps the built-in
    /// default on a new row.
    /// </summary>
    public Task SaveAsync(Guid accountId, int sectorId, WorldPos position, Quatf rotation, Vec3f velocity) =>
        SaveAsync(accountId, sectorId, position, rotation, velocity, null);

    /// <summary>
    /// Creates or updates the account's row. A new row gets a fixed default home provider id and a
    /// fixed starter ship DNA string. An existing row only has its sector, cell, offset, rotation,
    /// velocity and save time replaced, while its DNA, inventory and roster data stay as they are.
    /// </summary>
    public async Task SaveAsync(Guid accountId, int sectorId, WorldPos position, Quatf rotation, Vec3f velocity, string? homeServiceProviderId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var state = await db.PlayerStates.FindAsync(accountId);

        if (state == null) {
            state = new PlayerState {
                AccountId = accountId,
                SectorId = sectorId,
                CellX = position.Cx, CellY = position.Cy, CellZ = position.Cz,
                PosX = position.Ox, PosY = position.Oy, PosZ = position.Oz,
                RotX = rotation.X, RotY = rotation.Y, RotZ = rotation.Z, RotW = rotation.W,
                VelX = velocity.X, VelY = velocity.Y, VelZ = velocity.Z,
                HomeServiceProviderId = "SP0000001",
                ShipVisualDNA = "~s:S|Shuttle One,0,0,0,0,0,0|Phoenix Wing,-1.5,-0.4,-1.23,1,-15,0|Phoenix Wing,1.5,-0.4,-1.21,1,15,-180|Basic Engine,0,0,-1,0,0,0|Basic Blaster,0,-0.5583064,1.567213,0,0,180|Basic Miner,0,0.6039768,-0.261411,0,0,0|Basic Heat Control Unit,0,0,0,0,0,0|Basic Energy Reactor,0,0,0,0,0,0",
                LastSavedAt = DateTime.UtcNow
            };
            db.PlayerStates.Add(state);
        } else {
            state.SectorId = sectorId;
            state.CellX = position.Cx; state.CellY = position.Cy; state.CellZ = position.Cz;
            state.PosX = position.Ox; state.PosY = position.Oy; state.PosZ = position.Oz;
            state.RotX = rotation.X; state.RotY = rotation.Y; state.RotZ = rotation.Z; state.RotW = rotation.W;
            state.VelX = velocity.X; state.VelY = velocity.Y; state.VelZ = velocity.Z;
            state.LastSavedAt = DateTime.UtcNow;
        }

        // Null, empty or whitespace-only ids are ignored. Any other id is trimmed before storing,
        // so " abc " is saved as "abc".
        if (!string.IsNullOrWhiteSpace(homeServiceProviderId))
            state.HomeServiceProviderId = homeServiceProviderId.Trim();

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Does nothing when the account has no PlayerState row. The JSON string is stored as given,
    /// without being parsed.
    /// </summary>
    public async Task SaveRocketMagazinesAsync(Guid accountId, string magazinesJson)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var state = await db.PlayerStates.FindAsync(accountId);
        if (state == null)
            return;

        state.RocketMagazinesJson = magazinesJson;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Merges into the existing DataJson instead of replacing it, so fields this method does not
    /// set, such as ActiveShipId inside the blob, survive. Does nothing when there is no
    /// PlayerState row.
    /// </summary>
    public async Task SaveInventoryAsync(Guid accountId, List<VelteDor.Shared.Items.ItemInstance> items, string activeStorageId, Dictionary<string, List<string>> shipStorageMap, Dictionary<string, string> storageNames, bool starterPackageClaimed)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var state = await db.PlayerStates.FindAsync(accountId);
        if (state != null)
        {
            // An unreadable blob becomes a fresh default object here, so the save replaces it
            // entirely rather than throwing.
            var data = DeserializeOrNew(state.DataJson);
            // Always replaced. A null list is serialized as null, and GetStorageState later reads
            // it back as an empty list.
            data.Inventory = items;
            // A null argument for any of these three keeps the value already stored in the blob.
            if (activeStorageId != null) data.ActiveStorageId = activeStorageId;
            if (shipStorageMap != null) data.ShipStorageMapping = shipStorageMap;
            if (storageNames != null) data.StorageNames = storageNames;
            data.StarterPackageClaimed = starterPackageClaimed;
            
            state.DataJson = JsonSerializer.Serialize(data);
            // The starter flag is kept in both the JSON blob and its own column, so both must be
            // written together.
            state.StarterPackageClaimed = starterPackageClaimed;
            state.LastSavedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Unlike the other save methods, this one creates a missing PlayerState row, with every field
    /// except the id, DNA and save time left at the entity defaults. It always returns true, and
    /// database failures surface as exceptions. The DNA is stored without normalizing.
    /// </summary>
    public async Task<bool> SaveShipVisualsAsync(Guid accountId, string visualDna)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var state = await db.PlayerStates.FindAsync(accountId);
        if (state == null)
        {
            // Create the missing player state so the visuals are persisted
            Console.WriteLine($"[PlayerState] SaveShipVisualsAsync: creating missing PlayerState for {accountId}");
            state = new PlayerState { AccountId = accountId, LastSavedAt = DateTime.UtcNow };
            db.PlayerStates.Add(state);
        }

        state.ShipVisualDNA = visualDna;
        state.LastSavedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
        return true;
    }

    public (List<VelteDor.Shared.Items.ItemInstance> inventory, string activeStorageId, Dictionary<string, List<string>> shipStorageMapping, Dictionary<string, string> storageNames, bool starterPackageClaimed) GetStorageState(PlayerState state)
    {
        // Null or empty DataJson gives all-empty collections, an empty storage id and false.
        if (string.IsNullOrEmpty(state.DataJson)) return (new List<VelteDor.Shared.Items.ItemInstance>(), string.Empty, new Dictionary<string, List<string>>(), new Dictionary<string, string>(), false);
        var data = DeserializeOrNew(state.DataJson);
        // The ?? fallbacks cover members that the JSON explicitly set to null, so callers never
        // receive a null collection or id.
        return (
            data.Inventory ?? new List<VelteDor.Shared.Items.ItemInstance>(),
            data.ActiveStorageId ?? string.Empty,
            data.ShipStorageMapping ?? new Dictionary<string, List<string>>(),
            data.StorageNames ?? new Dictionary<string, string>(),
            data.StarterPackageClaimed
        );
    }

    /// <summary>
    /// Rebuilds the world position from the integer cell indices plus the in-cell offsets stored in
    /// separate columns.
    /// </summary>
    public static (WorldPos pos, Quatf rot, Vec3f vel, int sectorId) ToProtocol(PlayerState state) =>
        (WorldPos.FromCell(state.CellX, state.CellY, state.CellZ, state.PosX, state.PosY, state.PosZ),
         new Quatf(state.RotX, state.RotY, state.RotZ, state.RotW),
         new Vec3f(state.VelX, state.VelY, state.VelZ),
         state.SectorId);

    /// <summary>
    /// Returns the roster sorted by ShipSlotId ascending, as detached records rather than tracked
    /// entities.
    /// </summary>
    public async Task<List<AccountShipRecord>> GetShipRosterAsync(Guid accountId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var rows = await db.AccountShips
            .Where(s => s.AccountId == accountId)
            .OrderBy(s => s.ShipSlotId)
            .ToListAsync();
        return rows.Select(s => new AccountShipRecord
        {
            ShipSlotId = s.ShipSlotId,
            ShipVisualDna = s.ShipVisualDna,
            ModuleEditReadyAtUtcTicks = s.ModuleEditReadyAtUtcTicks,
        }).ToList();
    }

    /// <summary>
    /// Returns null when the account has no session row. Otherwise it copies every column into the
    /// DTO.
    /// </summary>
    public async Task<ShipManufactureSessionData?> GetManufactureSessionAsync(Guid accountId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var row = await db.AccountManufactureSessions.FirstOrDefaultAsync(m => m.AccountId == accountId);
        if (row == null)
            return null;
        return new ShipManufactureSessionData
        {
            ShipName = row.ShipName,
            BlueprintStackInstanceId = row.BlueprintStackInstanceId,
            ServiceProviderId = row.ServiceProviderId,
            BuildRequestId = row.BuildRequestId,
            ReadyAtUtcTicks = row.ReadyAtUtcTicks,
            Phase = row.Phase,
            FailureMessage = row.FailureMessage,
            ShipDna = row.ShipDna,
        };
    }

    /// <summary>
    /// A null session deletes the account's row if one exists. A non-null session inserts the row
    /// or overwrites all of its columns.
    /// </summary>
    public async Task SaveManufactureSessionAsync(Guid accountId, ShipManufactureSessionData? session)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var row = await db.AccountManufactureSessions.FirstOrDefaultAsync(m => m.AccountId == accountId);
        if (session == null)
        {
            if (row != null)
                db.AccountManufactureSessions.Remove(row);
        }
        else
        {
            if (row == null)
            {
                row = new AccountManufactureSession { AccountId = accountId };
                db.AccountManufactureSessions.Add(row);
            }

            row.ShipName = session.ShipName;
            row.BlueprintStackInstanceId = session.BlueprintStackInstanceId;
            row.ServiceProviderId = session.ServiceProviderId;
            row.BuildRequestId = session.BuildRequestId;
            row.ReadyAtUtcTicks = session.ReadyAtUtcTicks;
            row.Phase = session.Phase;
            row.FailureMessage = session.FailureMessage;
            row.ShipDna = session.ShipDna;
        }

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Replaces the whole roster: every existing row for the account is removed and the given list
    /// is inserted. Both happen in one SaveChangesAsync, so a failure leaves the old roster in
    /// place. A null roster clears it.
    /// </summary>
    public async Task SaveShipRosterAsync(
        Guid accountId,
        List<AccountShipRecord> roster,
        int? activeShipId = null)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The pattern is false for null, zero and negative values, so only a positive id updates
        // ActiveShipId.
        if (activeShipId is > 0)
        {
            var state = await db.PlayerStates.FindAsync(accountId);
            if (state != null)
            {
                state.ActiveShipId = activeShipId.Value;
                state.LastSavedAt = DateTime.UtcNow;
            }
        }

        var existing = await db.AccountShips.Where(s => s.AccountId == accountId).ToListAsync();
        db.AccountShips.RemoveRange(existing);
        foreach (var ship in roster ?? new List<AccountShipRecord>())
        {
            db.AccountShips.Add(new AccountShip
            {
                AccountId = accountId,
                ShipSlotId = ship.ShipSlotId,
                ShipVisualDna = ship.ShipVisualDna,
                ModuleEditReadyAtUtcTicks = ship.ModuleEditReadyAtUtcTicks,
            });
        }

        await db.SaveChangesAsync();
    }

    public async Task EnsureShipRosterMigratedAsync(Guid accountId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Any existing roster row means migration already happened, so the method returns without
        // writing.
        if (await db.AccountShips.CountAsync(s => s.AccountId == accountId) > 0)
            return;

        var state = await db.PlayerStates.FindAsync(accountId);
        if (state == null)
            return;

        // Non-positive ids fall back to slot 1. For example, ActiveShipId 0 seeds a roster with
        // slot 1, while ActiveShipId 3 seeds slot 3.
        var shipId = state.ActiveShipId > 0 ? state.ActiveShipId : 1;
        var dna = ShipVisualDNA.NormalizeStoredDna(state.ShipVisualDNA);
        // ModuleEditReadyAtUtcTicks is left at its default on the seeded row.
        db.AccountShips.Add(new AccountShip
        {
            AccountId = accountId,
            ShipSlotId = shipId,
            ShipVisualDna = dna,
        });
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Removes rows for every other account from seven tables in one save. The returned count
    /// covers only deleted PlayerState rows, not roster, session, research, module, city or storage
    /// rows.
    /// </summary>
    public async Task<int> DeleteAllSavesExceptAsync(Guid keepAccountId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var others = await db.PlayerStates.Where(s => s.AccountId != keepAccountId).ToListAsync();
        var deleted = others.Count;
        db.PlayerStates.RemoveRange(others);

        var rosterOthers = await db.AccountShips.Where(s => s.AccountId != keepAccountId).ToListAsync();
        db.AccountShips.RemoveRange(rosterOthers);

        var manuOthers = await db.AccountManufactureSessions.Where(s => s.AccountId != keepAccountId).ToListAsync();
        db.AccountManufactureSessions.RemoveRange(manuOthers);

        var researchOthers = await db.AccountResearchJobs.Where(j => j.AccountId != keepAccountId).ToListAsync();
        db.AccountResearchJobs.RemoveRange(researchOthers);

        var modulesOthers = await db.AccountUnlockedModules.Where(m => m.AccountId != keepAccountId).ToListAsync();
        db.AccountUnlockedModules.RemoveRange(modulesOthers);

        var cities = await db.PlayerCities.Where(c => c.AccountId != keepAccountId).ToListAsync();
        db.PlayerCities.RemoveRange(cities);

        var storage = await db.StorageContainers.Where(s => s.OwnerAccountId != keepAccountId).ToListAsync();
        db.StorageContainers.RemoveRange(storage);

        await db.SaveChangesAsync();
        return deleted;
    }

    /// <summary>
    /// Null or empty input, the JSON literal null, and any deserialization exception all produce a
    /// fresh default object.
    /// </summary>
    private static PlayerJsonData DeserializeOrNew(string? json)
    {
        if (string.IsNullOrEmpty(json)) return new PlayerJsonData();
        try { return JsonSerializer.Deserialize<PlayerJsonData>(json) ?? new PlayerJsonData(); }
        catch { return new PlayerJsonData(); }
    }

    /// <summary>
    /// Shape of the DataJson blob. Property names become JSON keys, so renaming one drops that
    /// value from existing blobs on the next read.
    /// </summary>
    private class PlayerJsonData
    {
        public List<VelteDor.Shared.Items.ItemInstance> Inventory { get; set; } = new List<VelteDor.Shared.Items.ItemInstance>();
        public string ActiveStorageId { get; set; } = string.Empty;
        public Dictionary<string, List<string>> ShipStorageMapping { get; set; } = new Dictionary<string, List<string>>();
        public Dictionary<string, string> StorageNames { get; set; } = new Dictionary<string, string>();
        public int ActiveShipId { get; set; }
        public bool StarterPackageClaimed { get; set; } = false;
    }

    /// <summary>
    /// Detached copy of an AccountManufactureSession row, passed to and from the two session
    /// methods. Phase defaults to "Building".
    /// </summary>
    public class ShipManufactureSessionData
    {
        public string ShipName { get; set; } = string.Empty;
        public string BlueprintStackInstanceId { get; set; } = string.Empty;
        public string ServiceProviderId { get; set; } = string.Empty;
        public string BuildRequestId { get; set; } = string.Empty;
        public long ReadyAtUtcTicks { get; set; }
        public string Phase { get; set; } = "Building";
        public string? FailureMessage { get; set; }
        public string? ShipDna { get; set; }
    }
}
