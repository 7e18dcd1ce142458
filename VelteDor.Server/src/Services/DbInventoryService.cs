/*
 * Keeps each account's storage containers, their item stacks and a log of inventory actions in the
 * database through Entity Framework Core, using a fresh context from the factory for every call.
 * Most methods that take a request id follow the same path. They reject bad input, then return
 * early if that account already logged an action with that request id. Next they load the
 * containers and check ownership, and compute volume as units times per-unit volume, rounded up.
 * Finally they change stacks, UsedVolume and Version, add an action row and save, all inside one
 * transaction. A save failure whose inner message names the account/request index becomes an
 * already-applied result, so a repeated request id has no second effect. Containers whose
 * ServiceProviderId is "SHIP" are ship cargo, and the station lookups and grants skip them.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Server.Services;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json;
using VelteDor.Shared.Items;

namespace VelteDor.Server.Services;

/// <summary>
/// Holds no state beyond the context factory, so concurrent calls share nothing in memory and meet
/// only in the database.
/// </summary>
public class DbInventoryService : IInventoryService
{
    /// <summary>
    /// Each public method creates and disposes its own context from this factory.
    /// FindFilledBlueprintPlacementAsync instead receives the caller's live context, so it sees
    /// that context's unsaved edits to tracked containers.
    /// </summary>
    private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;

    public DbInventoryService(IDbContextFactory<GameAuthDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<InventoryResult> AddItemAsync(Guid accountId, Guid storageId, int definitionId, int units, Guid requestId, string actionSource = "Client", string? customDataJson = null, string? metaTag = null)
    {
        // Zero or negative units fail before any database work, so no action row is written and
        // the request id stays free for a corrected retry.
        if (units <= 0) return InventoryResult.Fail("Units must be positive");
        // The normalized tag is used both to find a matching stack and to stamp a new one, so tags
        // that normalize alike share one stack.
        string normalizedMetaTag = InventoryMetaTag.Normalize(metaTag);

        // The storage and stack entities loaded below are tracked by this context and edited in
        // memory; nothing reaches the database until the single SaveChangesAsync inside the
        // transaction.
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Idempotency check
        if (await db.InventoryActions.FirstOrDefaultAsync(a => a.AccountId == accountId && a.RequestId == requestId) != null)
            return InventoryResult.AlreadyApplied();

        // Fetch storage and definition
        var storage = await db.StorageContainers
            .FirstOrDefaultAsync(s => s.StorageId == storageId && s.OwnerAccountId == accountId);
        // Ownership is part of the query, so a container owned by another account fails the same
        // way as a missing one.
        if (storage == null)
            return InventoryResult.Fail("Storage not found or not owned by account");

        var def = await db.ItemDefinitions.FindAsync(definitionId);
        if (def == null)
            return InventoryResult.Fail("Item definition not found");

        // Volume is rounded up per call. Three units at 0.4 in one call give ceiling(1.2) = 2,
        // while three separate one-unit adds count 1 each, 3 in total.
        int deltaVolume = (int)Math.Ceiling(units * def.VolumePerUnit);
        // Example: with Capacity 40 and UsedVolume 38, a deltaVolume of 2 passes because 40 is not
        // above 40. A deltaVolume of 3 fails and reports 2m³ free.
        if (storage.UsedVolume + deltaVolume > storage.Capacity)
            return InventoryResult.Fail($"Not enough space. Need {deltaVolume}m³, have {storage.Capacity - storage.UsedVolume}m³");

        // Start transaction
        await using var transaction = await db.Database.BeginTransactionAsync();
        try
        {
            // Find existing stack or create new
            var stack = await db.InventoryStacks
                .FirstOrDefaultAsync(s => s.StorageId == storageId && s.DefinitionId == definitionId && s.MetaTag == normalizedMetaTag);

            // A match needs the same storage, definition and normalized tag. On this branch the
            // existing stack keeps its CustomData and the incoming customDataJson is not applied.
            if (stack != null)
            {
                stack.Units += units;
            }
            else
            {
                stack = new InventoryStack
                {
                    StackId = Guid.NewGuid(),
                    StorageId = storageId,
                    DefinitionId = definitionId,
                    Units = units,
                    CustomData = customDataJson,
                    MetaTag = normalizedMetaTag
                };
                // Runs before Add, so CustomData and possibly MetaTag are final when the row is
                // inserted; it may replace the normalized tag with one built from a blueprint id.
                await ApplyBlueprintGrantDataIfNeededAsync(stack, definitionId, customDataJson);
                db.InventoryStacks.Add(stack);
            }

            // Update storage volume
            storage.UsedVolume += deltaVolume;
            // Every change to a container's contents bumps Version together with UsedVolume.
            storage.Version += 1;

            // Log action
            var action = new InventoryAction
            {
                ActionId = Guid.NewGuid(),
                AccountId = accountId,
                StorageId = storageId,
                DefinitionId = definitionId,
                DeltaUnits = units,
                DeltaVolume = deltaVolume,
                RequestId = requestId,
                ActionType = "ADD_ITEM",
                Source = actionSource,
                CreatedAt = DateTimeOffset.UtcNow
            };
            // The action row carries the request id that both the early check and the
            // duplicate-index catch depend on. It is saved in the same SaveChangesAsync as the
            // stack change, so both are stored or neither is.
            db.InventoryActions.Add(action);

            await db.SaveChangesAsync();
            await transaction.CommitAsync();

            // Returns the stack's total after the add, not the amount added. For example, an
            // existing 5 plus 3 returns 8.
            return InventoryResult.Ok(stack.Units, (int)storage.UsedVolume, (int)storage.Capacity);
        }
        catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("IX_InventoryActions_AccountId_RequestId") == true)
        {
            // Another request with the same account and request id saved first. Rolling back drops
            // this call's stack and volume changes, and the caller gets the same answer as the
            // early check.
            await transaction.RollbackAsync();
            return InventoryResult.AlreadyApplied();
        }
        catch (DbUpdateConcurrencyException)
        {
            // DbUpdateConcurrencyException derives from DbUpdateException, so it reaches this
            // clause only when the filter above did not match. Any other save error propagates
            // after the transaction is disposed.
            await transaction.RollbackAsync();
            return InventoryResult.Fail("Concurrency conflict. Please retry.");
        }
    }

    /// <summary>
    /// Removes units of one definition from one owned container. The stack lookup matches storage
    /// and definition without a meta tag, so with several tagged stacks of that definition it uses
    /// whichever the query returns first. ConsumeStackByIdAsync targets a single stack exactly.
    /// </summary>
    public async Task<InventoryResult> ConsumeItemAsync(Guid accountId, Guid storageId, int definitionId, int units, Guid requestId, string actionSource = "Client")
    {
        if (units <= 0) return InventoryResult.Fail("Units must be positive");

        await using var db = await _dbFactory.CreateDbContextAsync();

        if (await db.InventoryActions.FirstOrDefaultAsync(a => a.AccountId == accountId && a.RequestId == requestId) != null)
            return InventoryResult.AlreadyApplied();

        var storage = await db.StorageContainers
            .FirstOrDefaultAsync(s => s.StorageId == storageId && s.OwnerAccountId == accountId);
        if (storage == null)
            return InventoryResult.Fail("Storage not found or not owned");

        var stack = await db.InventoryStacks
            .FirstOrDefaultAsync(s => s.StorageId == storageId && s.DefinitionId == definitionId);
        // A missing stack and a short stack give one message, and a missing stack reports Have 0.
        if (stack == null || stack.Units < units)
            return InventoryResult.Fail($"Not enough items. Have {stack?.Units ?? 0}, need {units}");

        var def = await db.ItemDefinitions.FindAsync(definitionId);
        if (def == null)
            return InventoryResult.Fail("Item definition not found");

        int deltaVolume = (int)Math.Ceiling(units * def.VolumePerUnit);

        await using var transaction = await db.Database.BeginTransactionAsync();
        try
        {
            stack.Units -= units;
            // A stack that reaches zero is deleted rather than kept at zero units.
            if (stack.Units <= 0)
                db.InventoryStacks.Remove(stack);

            storage.UsedVolume -= deltaVolume;
            // Clamped at zero because per-call rounding can remove more than was added. One
            // three-unit add at 0.4 counts 2, and three one-unit consumes remove 1 each, which
            // would end at -1.
            if (storage.UsedVolume < 0) storage.UsedVolume = 0;
            storage.Version += 1;

            var action = new InventoryAction
            {
                ActionId = Guid.NewGuid(),
                AccountId = accountId,
                StorageId = storageId,
                DefinitionId = definitionId,
                DeltaUnits = -units,
                DeltaVolume = -deltaVolume,
                RequestId = requestId,
                ActionType = "CONSUME",
                Source = actionSource,
                CreatedAt = DateTimeOffset.UtcNow
            };
            db.InventoryActions.Add(action);

            await db.SaveChangesAsync();
            await transaction.CommitAsync();

            // The returned unit count can be 0 when the stack was just deleted.
            return InventoryResult.Ok(stack.Units, (int)storage.UsedVolume, (int)storage.Capacity);
        }
        catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("IX_InventoryActions_AccountId_RequestId") == true)
        {
            await transaction.RollbackAsync();
            return InventoryResult.AlreadyApplied();
        }
        catch (DbUpdateConcurrencyException)
        {
            await transaction.RollbackAsync();
            return InventoryResult.Fail("Concurrency conflict. Please retry.");
        }
    }

    /// <summary>
    /// Moves units of one tagged stack between two containers of the same account as one logged
    /// action, returning the destination's stack and volume figures.
    /// </summary>
    public async Task<InventoryResult> TransferAsync(Guid accountId, Guid sourceStorageId, Guid destStorageId, int definitionId, int units, Guid requestId, string? metaTag = null)
    {
        if (units <= 0) return InventoryResult.Fail("Units must be positive");
        // Equal ids are refused before any query is made.
        if (sourceStorageId == destStorageId) return InventoryResult.Fail("Source and destination cannot be the same");
        string normalizedMetaTag = InventoryMetaTag.Normalize(metaTag);

        await using var db = await _dbFactory.CreateDbContextAsync();

        if (await db.InventoryActions.FirstOrDefaultAsync(a => a.AccountId == accountId && a.RequestId == requestId) != null)
            return InventoryResult.AlreadyApplied();

        var source = await db.StorageContainers
            .FirstOrDefaultAsync(s => s.StorageId == sourceStorageId && s.OwnerAccountId == accountId);
        var dest = await db.StorageContainers
            .FirstOrDefaultAsync(s => s.StorageId == destStorageId && s.OwnerAccountId == accountId);
        // Both containers must belong to the caller; either one missing gives the same failure.
        if (source == null || dest == null)
            return InventoryResult.Fail("Storage not found or not owned");

        var sourceStack = await db.InventoryStacks
            .FirstOrDefaultAsync(s => s.StorageId == sourceStorageId && s.DefinitionId == definitionId && s.MetaTag == normalizedMetaTag);
        if (sourceStack == null || sourceStack.Units < units)
            return InventoryResult.Fail($"Not enough items in source. Have {sourceStack?.Units ?? 0}, need {units}");

        var def = await db.ItemDefinitions.FindAsync(definitionId);
        if (def == null)
            return InventoryResult.Fail("Item definition not found");

        // Only the destination's capacity is checked, because the source only loses volume.
        int deltaVolume = (int)Math.Ceiling(units * def.VolumePerUnit);
        if (dest.UsedVolume + deltaVolume > dest.Capacity)
            return InventoryResult.Fail($"Destination full. Need {deltaVolume}m³, have {dest.Capacity - dest.UsedVolume}m³");

        await using var transaction = await db.Database.BeginTransactionAsync();
        try
        {
            // If the source stack empties it is marked for deletion. The object still supplies
            // MetaTag and CustomData to a new destination stack below.
            sourceStack.Units -= units;
            if (sourceStack.Units <= 0)
                db.InventoryStacks.Remove(sourceStack);

            source.UsedVolume -= deltaVolume;
            source.Version += 1;

            // This query reads the database, and since the two storage ids differ it cannot return
            // the source stack that was edited above.
            var destStack = await db.InventoryStacks
                .FirstOrDefaultAsync(s => s.StorageId == destStorageId && s.DefinitionId == definitionId && s.MetaTag == normalizedMetaTag);
            if (destStack != null)
            {
                destStack.Units += units;
            }
            else
            {
                // The new stack copies the source's custom data directly;
                // ApplyBlueprintGrantDataIfNeededAsync is not involved in transfers.
                destStack = new InventoryStack
                {
                    StackId = Guid.NewGuid(),
                    StorageId = destStorageId,
                    DefinitionId = definitionId,
                    Units = units,
                    MetaTag = sourceStack.MetaTag,
                    CustomData = sourceStack.CustomData
                };
                db.InventoryStacks.Add(destStack);
            }

            dest.UsedVolume += deltaVolume;
            dest.Version += 1;

            // One action row is logged against the source container with negative deltas. The
            // destination id appears only in the JSON metadata, and Source is always "Client"
            // because this method takes no actionSource.
            var action = new InventoryAction
            {
                ActionId = Guid.NewGuid(),
                AccountId = accountId,
                StorageId = sourceStorageId,
                DefinitionId = definitionId,
                DeltaUnits = -units,
                DeltaVolume = -deltaVolume,
                RequestId = requestId,
                ActionType = "TRANSFER",
                Source = "Client",
                Metadata = System.Text.Json.JsonSerializer.Serialize(new { DestStorageId = destStorageId }),
                CreatedAt = DateTimeOffset.UtcNow
            };
            db.InventoryActions.Add(action);

            await db.SaveChangesAsync();
            await transaction.CommitAsync();

            return InventoryResult.Ok(destStack.Units, (int)dest.UsedVolume, (int)dest.Capacity);
        }
        catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("IX_InventoryActions_AccountId_RequestId") == true)
        {
            await transaction.RollbackAsync();
            return InventoryResult.AlreadyApplied();
        }
        catch (DbUpdateConcurrencyException)
        {
            await transaction.RollbackAsync();
            return InventoryResult.Fail("Concurrency conflict. Please retry.");
        }
    }

    /// <summary>
    /// Returns every stack in every container the account owns, ship cargo included. Ownership is
    /// checked per stack with an Any over StorageContainers. Errors are written to the console and
    /// rethrown unchanged.
    /// </summary>
    public async Task<List<InventoryStackDto>> GetInventoryAsync(Guid accountId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        try
        {
            Console.WriteLine($"[DbInventory] GetInventoryAsync for {accountId}");
            var stacks = await db.InventoryStacks
                .Where(s => db.StorageContainers.Any(c => c.StorageId == s.StorageId && c.OwnerAccountId == accountId))
                .Select(s => new InventoryStackDto
                {
                    StackId = s.StackId,
                    StorageId = s.StorageId,
                    DefinitionId = s.DefinitionId,
                    Units = s.Units,
                    CustomData = s.CustomData,
                    MetaTag = s.MetaTag
                })
                .ToListAsync();
            Console.WriteLine($"[DbInventory] Found {stacks.Count} stacks for {accountId}");
            return stacks;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DbInventory] ERROR in GetInventoryAsync: {ex}");
            throw;
        }
    }

    /// <summary>
    /// Lists every container of the account, ship cargo included, with Capacity and UsedVolume cast
    /// to int. TryGrantItemToStationStoragesAsync builds its candidate list from this.
    /// </summary>
    public async Task<List<StorageContainerDto>> GetStoragesAsync(Guid accountId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        
        Console.WriteLine($"[DbInventory] GetStoragesAsync for {accountId}");
        try
        {
            var containers = await db.StorageContainers
                .Where(c => c.OwnerAccountId == accountId)
                .Select(c => new StorageContainerDto
                {
                    StorageId = c.StorageId,
                    DisplayName = c.DisplayName,
                    Capacity = (int)c.Capacity,
                    UsedVolume = (int)c.UsedVolume,
                    IsDefault = c.IsDefault,
                    ServiceProviderId = c.ServiceProviderId,
                    ShipSlotId = c.ShipSlotId
                })
                .ToListAsync();
            Console.WriteLine($"[DbInventory] Found {containers.Count} containers for {accountId}");
            return containers;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DbInventory] ERROR in GetStoragesAsync: {ex}");
            throw;
        }
    }

    /// <summary>
    /// Blank names become "Storage" and a non-positive capacity becomes 40 instead of failing. The
    /// result carries no storage id, so a caller that needs the new container must query for it, as
    /// EnsureDefaultStorageAsync does.
    /// </summary>
    public async Task<InventoryResult> CreateStorageAsync(Guid accountId, string displayName, int capacity, Guid requestId, string actionSource = "Client", string? serviceProviderId = null)
    {
        if (string.IsNullOrWhiteSpace(displayName)) displayName = "Storage";
        if (capacity <= 0) capacity = 40;

        await using var db = await _dbFactory.CreateDbContextAsync();

        if (await db.InventoryActions.FirstOrDefaultAsync(a => a.AccountId == accountId && a.RequestId == requestId) != null)
            return InventoryResult.AlreadyApplied();

        await using var transaction = await db.Database.BeginTransactionAsync();

        try
        {
            // IsDefault is not set here. ServiceProviderId falls back to a fixed value when the
            // argument is null, while the metadata below records the argument exactly as passed.
            var storage = new StorageContainer
            {
                StorageId = Guid.NewGuid(),
                OwnerAccountId = accountId,
                DisplayName = displayName,
                Capacity = capacity,
                UsedVolume = 0,
                Version = 1,
                CreatedAt = DateTime.UtcNow,
                ServiceProviderId = serviceProviderId ?? "SP0000001"
            };
            db.StorageContainers.Add(storage);

            var action = new InventoryAction
            {
                ActionId = Guid.NewGuid(),
                AccountId = accountId,
                StorageId = storage.StorageId,
                RequestId = requestId,
                ActionType = "CREATE_STORAGE",
                Source = actionSource,
                Metadata = System.Text.Json.JsonSerializer.Serialize(new { DisplayName = displayName, Capacity = capacity, SP = serviceProviderId }), CreatedAt = DateTimeOffset.UtcNow
            };
            db.InventoryActions.Add(action);

            await db.SaveChangesAsync();
            await transaction.CommitAsync();

            // The new container is empty, so the result reports used volume 0 and the capacity
            // chosen above, and no unit count.
            return InventoryResult.Ok(null, 0, capacity);
        }
        catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("IX_InventoryActions_AccountId_RequestId") == true)
        {
            // Only the duplicate-request failure is caught here; concurrency and other save errors
            // propagate to the caller.
            await transaction.RollbackAsync();
            return InventoryResult.AlreadyApplied();
        }
    }

    public async Task<InventoryResult> RenameStorageAsync(Guid accountId, Guid storageId, string newName)
    {
        // A blank name fails, and a name longer than 32 characters is cut to its first 32 rather
        // than refused.
        if (string.IsNullOrWhiteSpace(newName))
            return InventoryResult.Fail("Name cannot be empty");

        // Keep it reasonable
        if (newName.Length > 32)
            newName = newName.Substring(0, 32);

        await using var db = await _dbFactory.CreateDbContextAsync();
        var storage = await db.StorageContainers
            .FirstOrDefaultAsync(s => s.StorageId == storageId && s.OwnerAccountId == accountId);

        if (storage == null)
            return InventoryResult.Fail("Storage not found");

        // EnsureShipCargoAsync sets the ship cargo name, and it overwrites that name on every
        // call.
        if (storage.ServiceProviderId == "SHIP")
            return InventoryResult.Fail("Ship cargo cannot be renamed");

        // Saved without a transaction, action row, Version bump or request id, so repeating the
        // call simply rewrites the same name.
        storage.DisplayName = newName;
        await db.SaveChangesAsync();

        return InventoryResult.Ok(null, (int)storage.UsedVolume, (int)storage.Capacity);
    }

    /// <summary>
    /// Makes sure the account has a station container flagged default and returns its id, with
    /// IsNew true only when a new one had to be created. Ship cargo is never chosen.
    /// </summary>
    public async Task<(Guid StorageId, bool IsNew)> EnsureDefaultStorageAsync(Guid accountId, string actionSource)
    {
        // 1. Check if any container exists for the account
        await using (var db = await _dbFactory.CreateDbContextAsync())
        {
            // A container already flagged default sorts first, otherwise the oldest by CreatedAt
            // is taken. Example: A created first and unflagged, B flagged, returns B; with neither
            // flagged, A is returned and flagged.
            var storage = await db.StorageContainers
                .Where(c => c.OwnerAccountId == accountId && c.ServiceProviderId != "SHIP")
                .OrderByDescending(c => c.IsDefault)
                .ThenBy(c => c.CreatedAt)
                .FirstOrDefaultAsync();

            if (storage != null)
            {
                // A write happens only when the flag actually changes.
                if (!storage.IsDefault)
                {
                    storage.IsDefault = true;
                    await db.SaveChangesAsync();
                }
                return (storage.StorageId, false);
            }
        }

        // 2. Create default storage if none found
        var res = await CreateStorageAsync(accountId, "Storage", 40, Guid.NewGuid(), actionSource);
        // Failure is thrown as InvalidOperationException because the tuple return has no place for
        // an error.
        if (!res.Success) throw new InvalidOperationException($"Could not create the default storage: {res.Error}");

        // 3. Mark as default and return
        await using (var db2 = await _dbFactory.CreateDbContextAsync())
        {
            // A second context is needed because the first was disposed. The first query found no
            // station container, so the oldest one now found is taken as the one just created;
            // FirstAsync throws if there is none.
            var newStorage = await db2.StorageContainers
                .Where(c => c.OwnerAccountId == accountId && c.ServiceProviderId != "SHIP")
                .OrderBy(c => c.CreatedAt)
                .FirstAsync();
            // CreateStorageAsync never sets IsDefault, so the flag is set here in a separate save,
            // outside that method's transaction.
            newStorage.IsDefault = true;
            await db2.SaveChangesAsync();
            return (newStorage.StorageId, true);
        }
    }

    /// <summary>
    /// Creates or updates the single ship cargo container for an account and slot, and returns its
    /// id. A slot of 0 or less becomes 1, a blank name gets a fixed default, and capacity is raised
    /// to at least 1, so -5 is stored as 1.
    /// </summary>
    public async Task<Guid> EnsureShipCargoAsync(Guid accountId, int shipSlotId, string displayName, int capacity)
    {
        if (shipSlotId <= 0) shipSlotId = 1;
        if (string.IsNullOrWhiteSpace(displayName)) displayName = "Shuttle One";
        capacity = Math.Max(1, capacity);

        await using var db = await _dbFactory.CreateDbContextAsync();

        var storage = await db.StorageContainers.FirstOrDefaultAsync(c =>
            c.OwnerAccountId == accountId &&
            c.ServiceProviderId == "SHIP" &&
            c.ShipSlotId == shipSlotId);

        // New ship cargo is created with IsDefault false, and the default-storage and
        // station-grant queries exclude "SHIP" containers anyway.
        if (storage is null)
        {
            storage = new StorageContainer
            {
                StorageId = Guid.NewGuid(),
                OwnerAccountId = accountId,
                DisplayName = displayName.Trim(),
                Capacity = capacity,
                UsedVolume = 0,
                Version = 1,
                CreatedAt = DateTime.UtcNow,
                ServiceProviderId = "SHIP",
                ShipSlotId = shipSlotId,
                IsDefault = false
            };
            db.StorageContainers.Add(storage);
        }
        else
        {
            // An existing container has its name, capacity and slot overwritten on every call;
            // UsedVolume and Version are left as they are.
            storage.DisplayName = displayName.Trim();
            storage.Capacity = capacity;
            storage.ShipSlotId = shipSlotId;
        }

        // No action row or request id is used, so repeated calls settle on the same container.
        await db.SaveChangesAsync();
        return storage.StorageId;
    }

    public async Task<Guid?> GetShipCargoStorageIdAsync(Guid accountId, int shipSlotId)
    {
        // A slot of 0 or less is read as 1, matching EnsureShipCargoAsync, so both resolve the
        // same container.
        if (shipSlotId <= 0) shipSlotId = 1;
        await using var db = await _dbFactory.CreateDbContextAsync();
        var id = await db.StorageContainers
            .AsNoTracking()
            .Where(c => c.OwnerAccountId == accountId &&
                        c.ServiceProviderId == "SHIP" &&
                        c.ShipSlotId == shipSlotId)
            .Select(c => c.StorageId)
            .FirstOrDefaultAsync();
        // FirstOrDefaultAsync over a projected Guid yields Guid.Empty when nothing matches, and
        // that case becomes null here.
        return id == Guid.Empty ? null : id;
    }

    /// <summary>
    /// Tries station containers one at a time until AddItemAsync accepts the whole amount, so units
    /// are never split across containers. Returns false when no container accepts them.
    /// Non-positive units count as success with nothing written.
    /// </summary>
    public async Task<bool> TryGrantItemToStationStoragesAsync(Guid accountId, string? preferredServiceProviderId, int definitionId, int units, Guid requestId, string actionSource = "ServerSystem", string? customDataJson = null, string? metaTag = null)
    {
        if (units <= 0)
            return true;

        var containers = await GetStoragesAsync(accountId);
        // Containers of the preferred provider come first, then the others by free volume
        // descending. Example: preferred P with 5 free and Q with 30 free gives P then Q; with no
        // preference Q comes first.
        var ordered = containers
            .Where(static s => s.ServiceProviderId != "SHIP")
            .OrderByDescending(s => !string.IsNullOrWhiteSpace(preferredServiceProviderId)
                && string.Equals(s.ServiceProviderId, preferredServiceProviderId, StringComparison.Ordinal))
            .ThenByDescending(s => s.Capacity - s.UsedVolume)
            .ToList();

        foreach (var c in ordered)
        {
            // Each attempt reuses the same requestId. Failed AddItemAsync calls write no action
            // row, so the id is still free for the next container, and the first success claims
            // it.
            var r = await AddItemAsync(accountId, c.StorageId, definitionId, units, requestId, actionSource, customDataJson, metaTag);
            if (r.Success)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Deletes an empty ship cargo container. A missing container counts as success, and any stack
    /// with positive units blocks the removal.
    /// </summary>
    public async Task<InventoryResult> RemoveShipCargoStorageAsync(Guid accountId, int shipSlotId)
    {
        if (shipSlotId <= 0) shipSlotId = 1;
        await using var db = await _dbFactory.CreateDbContextAsync();
        var storage = await db.StorageContainers.FirstOrDefaultAsync(c =>
            c.OwnerAccountId == accountId &&
            c.ServiceProviderId == "SHIP" &&
            c.ShipSlotId == shipSlotId);

        if (storage is null)
            return InventoryResult.Ok();

        var hasItems = await db.InventoryStacks.AnyAsync(s => s.StorageId == storage.StorageId && s.Units > 0);
        if (hasItems)
            return InventoryResult.Fail("Ship cargo is not empty.");

        // Leftover stacks with zero or fewer units are deleted together with the container in the
        // same save.
        db.InventoryStacks.RemoveRange(db.InventoryStacks.Where(s => s.StorageId == storage.StorageId));
        db.StorageContainers.Remove(storage);
        await db.SaveChangesAsync();
        return InventoryResult.Ok();
    }

    /// <summary>
    /// Like RemoveShipCargoStorageAsync but without the emptiness check: the container and all its
    /// stacks are deleted whatever they hold, with no action row.
    /// </summary>
    public async Task<InventoryResult> PurgeShipCargoStorageAsync(Guid accountId, int shipSlotId)
    {
        if (shipSlotId <= 0) shipSlotId = 1;
        await using var db = await _dbFactory.CreateDbContextAsync();
        var storage = await db.StorageContainers.FirstOrDefaultAsync(c =>
            c.OwnerAccountId == accountId &&
            c.ServiceProviderId == "SHIP" &&
            c.ShipSlotId == shipSlotId);

        if (storage is null)
            return InventoryResult.Ok();

        db.InventoryStacks.RemoveRange(db.InventoryStacks.Where(s => s.StorageId == storage.StorageId));
        db.StorageContainers.Remove(storage);
        await db.SaveChangesAsync();
        return InventoryResult.Ok();
    }

    public async Task<InventoryResult> ConsumeStackByIdAsync(Guid accountId, Guid stackId, int units, Guid requestId, string actionSource = "Client")
    {
        if (units <= 0) return InventoryResult.Fail("Units must be positive");

        await using var db = await _dbFactory.CreateDbContextAsync();

        if (await db.InventoryActions.FirstOrDefaultAsync(a => a.AccountId == accountId && a.RequestId == requestId) != null)
            return InventoryResult.AlreadyApplied();

        // Include loads the owning container so ownership and volume come from the stack's own
        // Storage. The stack is found by id before ownership is checked, so another account's
        // stack fails like a missing one.
        var stack = await db.InventoryStacks
            .Include(s => s.Storage)
            .FirstOrDefaultAsync(s => s.StackId == stackId);

        if (stack == null || stack.Storage.OwnerAccountId != accountId)
            return InventoryResult.Fail("Stack not found or not owned");

        if (stack.Units < units)
            return InventoryResult.Fail($"Not enough items. Have {stack.Units}, need {units}");

        var def = await db.ItemDefinitions.FindAsync(stack.DefinitionId);
        if (def == null)
            return InventoryResult.Fail("Item definition not found");

        int deltaVolume = (int)Math.Ceiling(units * def.VolumePerUnit);
        // The container edited below is the one loaded through Include, so no second ownership
        // query is needed.
        var storage = stack.Storage;

        await using var transaction = await db.Database.BeginTransactionAsync();
        try
        {
            stack.Units -= units;
            if (stack.Units <= 0)
                db.InventoryStacks.Remove(stack);

            storage.UsedVolume -= deltaVolume;
            if (storage.UsedVolume < 0) storage.UsedVolume = 0;
            storage.Version += 1;

            var action = new InventoryAction
            {
                ActionId = Guid.NewGuid(),
                AccountId = accountId,
                StorageId = storage.StorageId,
                DefinitionId = stack.DefinitionId,
                DeltaUnits = -units,
                DeltaVolume = -deltaVolume,
                RequestId = requestId,
                ActionType = "CONSUME_STACK",
                Source = actionSource,
                Metadata = System.Text.Json.JsonSerializer.Serialize(new { StackId = stackId }),
                CreatedAt = DateTimeOffset.UtcNow
            };
            db.InventoryActions.Add(action);

            await db.SaveChangesAsync();
            await transaction.CommitAsync();

            // The check above keeps Units at or above zero, so this reports 0 for a stack that was
            // just deleted.
            return InventoryResult.Ok(stack.Units > 0 ? stack.Units : 0, (int)storage.UsedVolume, (int)storage.Capacity);
        }
        catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("IX_InventoryActions_AccountId_RequestId") == true)
        {
            await transaction.RollbackAsync();
            return InventoryResult.AlreadyApplied();
        }
        catch (DbUpdateConcurrencyException)
        {
            await transaction.RollbackAsync();
            return InventoryResult.Fail("Concurrency conflict. Please retry.");
        }
    }

    /// <summary>
    /// Replaces a stack's CustomData outright and logs the same JSON as the action metadata. Units,
    /// volume, meta tag and container Version are left unchanged.
    /// </summary>
    public async Task<InventoryResult> SetStackCustomDataAsync(Guid accountId, Guid stackId, string customDataJson, Guid requestId, string actionSource = "Client")
    {
        if (string.IsNullOrWhiteSpace(customDataJson))
            return InventoryResult.Fail("Custom data is required.");

        await using var db = await _dbFactory.CreateDbContextAsync();

        if (await db.InventoryActions.FirstOrDefaultAsync(a => a.AccountId == accountId && a.RequestId == requestId) != null)
            return InventoryResult.AlreadyApplied();

        var stack = await db.InventoryStacks
            .Include(s => s.Storage)
            .FirstOrDefaultAsync(s => s.StackId == stackId);

        if (stack == null || stack.Storage.OwnerAccountId != accountId)
            return InventoryResult.Fail("Stack not found or not owned");

        await using var transaction = await db.Database.BeginTransactionAsync();
        try
        {
            // MetaTag is not recomputed from the new JSON, unlike in
            // ApplyBlueprintGrantDataIfNeededAsync, so matching stacks by tag works as before.
            stack.CustomData = customDataJson;

            var action = new InventoryAction
            {
                ActionId = Guid.NewGuid(),
                AccountId = accountId,
                StorageId = stack.StorageId,
                DefinitionId = stack.DefinitionId,
                DeltaUnits = 0,
                DeltaVolume = 0,
                RequestId = requestId,
                ActionType = "SET_CUSTOM_DATA",
                Source = actionSource,
                Metadata = customDataJson,
                CreatedAt = DateTimeOffset.UtcNow
            };
            db.InventoryActions.Add(action);

            await db.SaveChangesAsync();
            await transaction.CommitAsync();
            return InventoryResult.Ok(stack.Units, (int)stack.Storage.UsedVolume, (int)stack.Storage.Capacity);
        }
        catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("IX_InventoryActions_AccountId_RequestId") == true)
        {
            await transaction.RollbackAsync();
            return InventoryResult.AlreadyApplied();
        }
        catch (DbUpdateConcurrencyException)
        {
            await transaction.RollbackAsync();
            return InventoryResult.Fail("Concurrency conflict. Please retry.");
        }
    }

    /// <summary>
    /// Fills in custom data for a stack that AddItemAsync is creating. It takes the first path that
    /// applies: explicit JSON, data already on the stack, DNA looked up from a numeric tag on a
    /// blueprint definition, then generated grant data.
    /// </summary>
    private async Task ApplyBlueprintGrantDataIfNeededAsync(InventoryStack stack, int definitionId, string? customDataJson)
    {
        // Explicit JSON always wins. If it names a blueprint id, the tag is rebuilt from that id,
        // replacing the normalized tag the stack lookup used.
        if (!string.IsNullOrEmpty(customDataJson))
        {
            stack.CustomData = customDataJson;
            if (BlueprintRegistryKeys.TryGetBlueprintIdFromJson(customDataJson, out var registryIdFromJson))
                stack.MetaTag = BlueprintRegistryKeys.BuildBlueprintMetaTag(registryIdFromJson);
            return;
        }

        // Existing custom data is never overwritten by looked-up or generated data.
        if (!string.IsNullOrEmpty(stack.CustomData))
            return;

        // Built on each call from the same factory, and used only by the two lookups below.
        var blueprintRegistry = new BlueprintRegistryService(_dbFactory);
        // A blueprint definition whose tag parses as a positive integer uses that number as the
        // registry id. Example: tag "12" fetches DNA for id 12 and the tag stays "12". Blank DNA
        // falls through to generated data.
        if (BlueprintRegistryKeys.IsBlueprintDefinitionId(definitionId)
            && int.TryParse(stack.MetaTag, out var forcedRegistryId)
            && forcedRegistryId > 0)
        {
            var dna = await blueprintRegistry.GetDnaAsync(forcedRegistryId);
            if (!string.IsNullOrWhiteSpace(dna))
            {
                stack.CustomData = BlueprintRegistryKeys.BuildCustomDataJson(forcedRegistryId, dna);
                return;
            }
        }

        // Generated grant data is applied only if it is non-empty. If it names a blueprint id, the
        // tag is rebuilt from that id as on the explicit path.
        var built = await blueprintRegistry.TryCreateGrantCustomDataAsync(definitionId);
        if (!string.IsNullOrEmpty(built))
        {
            stack.CustomData = built;
            if (BlueprintRegistryKeys.TryGetBlueprintIdFromJson(built, out var registryId))
                stack.MetaTag = BlueprintRegistryKeys.BuildBlueprintMetaTag(registryId);
        }
    }

    /// <summary>
    /// Turns one unit of the account's empty blueprint item into a filled blueprint carrying the
    /// registry id and ship DNA, and reports the stack that now holds it. A repeated request
    /// returns the stack id recorded the first time.
    /// </summary>
    public async Task<SaveBlueprintInventoryResult> SaveEmptyBlueprintAsync(Guid accountId, int blueprintRegistryId, string? shipDna, Guid requestId, string actionSource = "SaveBlueprint")
    {
        if (blueprintRegistryId <= 0)
            return SaveBlueprintInventoryResult.Fail("Invalid blueprint registry id.");

        await using var db = await _dbFactory.CreateDbContextAsync();

        // The existing action is inspected here. A SAVE_BLUEPRINT action with readable metadata
        // yields AlreadyApplied with its earlier ids, while a request id already used by any other
        // action type is refused.
        var existingAction = await db.InventoryActions
            .FirstOrDefaultAsync(a => a.AccountId == accountId && a.RequestId == requestId);
        if (existingAction != null)
        {
            if (existingAction.ActionType == "SAVE_BLUEPRINT" &&
                TryReadSaveBlueprintMetadata(existingAction.Metadata, out var applied, out var appliedResult))
            {
                return SaveBlueprintInventoryResult.AlreadyApplied(applied, appliedResult);
            }

            return SaveBlueprintInventoryResult.Fail("Duplicate request id.");
        }

        // Searches every container the account owns, ship cargo included, and orders by StackId so
        // the same stack is picked each time when several qualify.
        var emptyStack = await db.InventoryStacks
            .Include(s => s.Storage)
            .Where(s => s.Storage.OwnerAccountId == accountId
                        && s.DefinitionId == BlueprintRegistryKeys.EmptyBlueprintDefinitionId
                        && s.Units >= 1)
            .OrderBy(s => s.StackId)
            .FirstOrDefaultAsync();

        if (emptyStack == null)
            return SaveBlueprintInventoryResult.Fail("No empty blueprint available in inventory.");

        var emptyStackId = emptyStack.StackId;
        var emptyDef = await db.ItemDefinitions.FindAsync(emptyStack.DefinitionId);
        var filledDef = await db.ItemDefinitions.FindAsync(BlueprintRegistryKeys.FilledBlueprintDefinitionId);
        if (emptyDef == null || filledDef == null)
            return SaveBlueprintInventoryResult.Fail("Blueprint item definitions are missing.");

        var customDataJson = BlueprintRegistryKeys.BuildCustomDataJson(blueprintRegistryId, shipDna);
        var blueprintMetaTag = BlueprintRegistryKeys.BuildBlueprintMetaTag(blueprintRegistryId);
        // Volumes are for a single unit, rounded up. Example: 0.5 and 1.2 give 1 and 2, so each
        // save adds 1 to the container that ends up holding the blueprint.
        var emptyVolume = (int)Math.Ceiling(emptyDef.VolumePerUnit);
        var filledVolume = (int)Math.Ceiling(filledDef.VolumePerUnit);
        var sourceStorage = emptyStack.Storage;
        // Captured before the stack can be deleted below, for the placement search and the action
        // row.
        var sourceStorageId = sourceStorage.StorageId;

        await using var transaction = await db.Database.BeginTransactionAsync();
        try
        {
            var resultStackId = Guid.Empty;

            var transformedInPlace = false;
            // Only a lone unit can be converted in place, because the stack's definition itself
            // changes.
            if (emptyStack.Units == 1)
            {
                // Example: used 40, capacity 40, empty volume 1 and filled volume 2 give 41, which
                // exceeds 40. The in-place path is then skipped and placement may choose another
                // container.
                var usedAfterSwap = sourceStorage.UsedVolume - emptyVolume + filledVolume;
                // Another filled stack with the same tag in this container would leave two stacks
                // with equal storage, definition and tag. In that case the unit is merged into it
                // through placement instead.
                var sameSlotUsed = await db.InventoryStacks.AnyAsync(s =>
                    s.StorageId == sourceStorage.StorageId
                    && s.DefinitionId == BlueprintRegistryKeys.FilledBlueprintDefinitionId
                    && s.MetaTag == blueprintMetaTag
                    && s.StackId != emptyStack.StackId);

                if (usedAfterSwap <= sourceStorage.Capacity && !sameSlotUsed)
                {
                    // The stack keeps its StackId, so the reported result stack is the one that
                    // held the empty blueprint.
                    emptyStack.DefinitionId = 468;
                    emptyStack.CustomData = customDataJson;
                    emptyStack.MetaTag = blueprintMetaTag;
                    sourceStorage.UsedVolume = usedAfterSwap;
                    sourceStorage.Version += 1;
                    resultStackId = emptyStack.StackId;
                    transformedInPlace = true;
                }
            }

            if (!transformedInPlace)
            {
                emptyStack.Units -= 1;
                sourceStorage.UsedVolume -= emptyVolume;
                // Clamped at zero the same way as the consume paths, before the freed space is
                // offered to placement.
                if (sourceStorage.UsedVolume < 0) sourceStorage.UsedVolume = 0;

                if (emptyStack.Units <= 0)
                    db.InventoryStacks.Remove(emptyStack);

                sourceStorage.Version += 1;

                // Runs after the source container's UsedVolume was lowered, so that container is
                // judged with the space the empty unit freed.
                var placement = await FindFilledBlueprintPlacementAsync(
                    db,
                    accountId,
                    468,
                    filledVolume,
                    blueprintMetaTag,
                    customDataJson,
                    sourceStorageId);

                // No container fits, so an overflow event is raised and the transaction rolled
                // back. The tracked edits above are never saved, because the method returns
                // without another SaveChangesAsync.
                if (placement == null)
                {
                    // These containers are already tracked by this context, so the list keeps
                    // their in-memory UsedVolume, and the freed empty unit counts toward the
                    // reported free volume.
                    var containers = await db.StorageContainers
                        .Where(c => c.OwnerAccountId == accountId)
                        .ToListAsync();
                    InventoryGrantOverflowPlaceholder.Raise(new InventoryGrantOverflowEvent
                    {
                        AccountId = accountId,
                        DefinitionId = 468,
                        Units = 1,
                        VolumeNeededM3 = filledVolume,
                        FreeVolumeM3 = InventoryGrantOverflowPlaceholder.SumFreeVolumeM3(containers),
                        Source = actionSource,
                        Reason = InventoryGrantOverflowReason.NoSpaceAnywhere,
                        RequestId = requestId,
                        CustomDataJson = customDataJson,
                        MetaTag = blueprintMetaTag
                    });
                    await transaction.RollbackAsync();
                    return SaveBlueprintInventoryResult.Fail("No storage space available for the filled blueprint.");
                }

                var (destContainer, destStack) = placement.Value;
                // Merging into an existing stack keeps that stack's CustomData; only the new-stack
                // branch writes this save's JSON and tag.
                if (destStack != null)
                {
                    destStack.Units += 1;
                    destContainer.UsedVolume += filledVolume;
                    destContainer.Version += 1;
                    resultStackId = destStack.StackId;
                }
                else
                {
                    var newFilled = new InventoryStack
                    {
                        StackId = Guid.NewGuid(),
                        StorageId = destContainer.StorageId,
                        DefinitionId = 468,
                        Units = 1,
                        CustomData = customDataJson,
                        MetaTag = blueprintMetaTag
                    };
                    db.InventoryStacks.Add(newFilled);
                    destContainer.UsedVolume += filledVolume;
                    destContainer.Version += 1;
                    resultStackId = newFilled.StackId;
                }
            }

            // These three ids are what TryReadSaveBlueprintMetadata reads back when the same
            // request arrives again.
            var metadata = JsonSerializer.Serialize(new
            {
                BlueprintRegistryId = blueprintRegistryId,
                ResultStackId = resultStackId,
                SourceStackId = emptyStackId
            });
            // Logged against the source container even when the filled unit went elsewhere.
            // DeltaVolume is filled minus empty, for example 2 − 1 = 1.
            var action = new InventoryAction
            {
                ActionId = Guid.NewGuid(),
                AccountId = accountId,
                StorageId = sourceStorageId,
                DefinitionId = 468,
                DeltaUnits = 1,
                DeltaVolume = filledVolume - emptyVolume,
                RequestId = requestId,
                ActionType = "SAVE_BLUEPRINT",
                Source = actionSource,
                Metadata = metadata,
                CreatedAt = DateTimeOffset.UtcNow
            };
            db.InventoryActions.Add(action);

            await db.SaveChangesAsync();
            await transaction.CommitAsync();
            return SaveBlueprintInventoryResult.Ok(blueprintRegistryId, resultStackId);
        }
        catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("IX_InventoryActions_AccountId_RequestId") == true)
        {
            await transaction.RollbackAsync();
            // After the rollback, the action saved by the competing request is read without
            // tracking, so the caller gets that request's stack id. Unreadable metadata is
            // reported as a duplicate failure.
            var applied = await db.InventoryActions.AsNoTracking()
                .FirstOrDefaultAsync(a => a.AccountId == accountId && a.RequestId == requestId);
            if (applied != null && TryReadSaveBlueprintMetadata(applied.Metadata, out var registryId, out var resultStackId))
                return SaveBlueprintInventoryResult.AlreadyApplied(registryId, resultStackId);
            return SaveBlueprintInventoryResult.Fail("Duplicate request id.");
        }
        catch (DbUpdateConcurrencyException)
        {
            await transaction.RollbackAsync();
            return SaveBlueprintInventoryResult.Fail("Concurrency conflict. Please retry.");
        }
    }

    /// <summary>
    /// Succeeds only when both a positive registry id and a non-empty stack id are read. A
    /// non-string ResultStackId makes GetString throw, and the catch turns that, like malformed
    /// JSON, into false.
    /// </summary>
    private static bool TryReadSaveBlueprintMetadata(string? metadata, out int registryId, out Guid resultStackId)
    {
        registryId = 0;
        resultStackId = Guid.Empty;
        if (string.IsNullOrWhiteSpace(metadata))
            return false;

        try
        {
            using var doc = JsonDocument.Parse(metadata);
            var root = doc.RootElement;
            if (root.TryGetProperty("BlueprintRegistryId", out var idEl) && idEl.TryGetInt32(out var id))
                registryId = id;
            if (root.TryGetProperty("ResultStackId", out var stackEl) && Guid.TryParse(stackEl.GetString(), out var sid))
                resultStackId = sid;
            return registryId > 0 && resultStackId != Guid.Empty;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Picks the first owned container that can take one more filled unit, returning it with a
    /// stack to merge into when one exists, or null. Order is the source container, then ship
    /// cargo, then the default, then the rest, with ties broken by DisplayName.
    /// </summary>
    private static async Task<(StorageContainer Container, InventoryStack? ExistingStack)?> FindFilledBlueprintPlacementAsync(
        GameAuthDbContext db,
        Guid accountId,
        int filledDefinitionId,
        int filledVolumePerUnit,
        string metaTag,
        string? customDataJson,
        Guid sourceStorageId)
    {
        // Containers this context already tracks come back with their in-memory values, which is
        // how the source's lowered UsedVolume is seen.
        var containers = await db.StorageContainers
            .Where(c => c.OwnerAccountId == accountId)
            .ToListAsync();

        containers = containers
            .OrderBy(c => c.StorageId == sourceStorageId ? 0
                : string.Equals(c.ServiceProviderId, "SHIP", StringComparison.Ordinal) ? 1
                : c.IsDefault ? 2 : 3)
            .ThenBy(c => c.DisplayName)
            .ToList();

        foreach (var container in containers)
        {
            // The lookup matches container, definition and exact tag, and a container holding no
            // such stack is offered a new one.
            var existing = await db.InventoryStacks.FirstOrDefaultAsync(s =>
                s.StorageId == container.StorageId
                && s.DefinitionId == filledDefinitionId
                && s.MetaTag == metaTag);

            // The source container is the tracked one whose UsedVolume already counts the removed
            // empty unit. Example: source with used 40, capacity 40 and empty volume 1 counts as
            // 39, so a filled item of volume 1 fits.
            var usedAfterRemove = container.UsedVolume;

            if (existing == null)
            {
                if (usedAfterRemove + filledVolumePerUnit > container.Capacity)
                    continue;

                return (container, null);
            }

            // A stack with an equal tag can still be refused by InventoryMetaTag.CanStack. The
            // container is then skipped rather than given a second stack.
            if (!InventoryMetaTag.CanStack(existing.MetaTag, metaTag))
                continue;

            // A merge needs the same free space as a new stack, because the unit's volume is added
            // either way.
            if (usedAfterRemove + filledVolumePerUnit > container.Capacity)
                continue;

            return (container, existing);
        }

        return null;
    }
}
