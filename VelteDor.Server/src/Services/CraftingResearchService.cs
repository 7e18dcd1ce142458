/*
 * Runs per-account module research and module crafting at crafting stations, with each operation
 * opening its own EF Core context from the factory. Research takes a sample from a module stack in
 * reachable storage and records a job with a completion time. Due jobs become unlocked-module
 * rows, either on the periodic tick or just before state is read or a new research starts.
 * Crafting requires the module to be unlocked, consumes the scaled recipe materials one at a time
 * under ids derived from the craft's request id, then adds the crafted module, refunding what was
 * taken if a step fails. Both entry points first check that the station offers crafting and that
 * the player is inside its service radius.
 */
using Microsoft.EntityFrameworkCore;
using VelteDor.Data.Entities;
using VelteDor.Data;
using VelteDor.Server.Net;
using VelteDor.Shared.Crafting;
using VelteDor.Shared.Items.Extensions;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services;

public class CraftingResearchService
{
    /// <summary>
    /// Factory rather than a single context, so each method gets a short-lived context and no
    /// tracked entities are shared between calls.
    /// </summary>
    private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;
    private readonly IInventoryService _inventoryService;

    public CraftingResearchService(
        IDbContextFactory<GameAuthDbContext> dbFactory,
        IInventoryService inventoryService)
    {
        _dbFactory = dbFactory;
        _inventoryService = inventoryService;
    }

    /// <summary>
    /// Due jobs for every account, not just this one, are completed and saved first, so a finished
    /// research shows as unlocked rather than active. Unlocked ids come back sorted ascending, and
    /// both active-research fields are 0 when the account has no job.
    /// </summary>
    public async Task<CraftingStatePacket> GetStateAsync(Guid accountId)
    {
        var now = DateTimeOffset.UtcNow;
        var nowMs = now.ToUnixTimeMilliseconds();
        await CompleteDueJobsAsync(nowMs);

        await using var db = await _dbFactory.CreateDbContextAsync();
        var unlocked = await db.AccountUnlockedModules
            .AsNoTracking()
            .Where(x => x.AccountId == accountId)
            .Select(x => x.ModuleDefinitionId)
            .OrderBy(x => x)
            .ToListAsync();

        var job = await db.AccountResearchJobs
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.AccountId == accountId);

        return new CraftingStatePacket
        {
            ServerTimeMsUtc = nowMs,
            UnlockedModuleDefinitionIds = unlocked,
            ActiveResearchModuleDefinitionId = job?.ModuleDefinitionId ?? 0,
            ActiveResearchCompletionMsUtc = job?.CompletionTimestampMs ?? 0
        };
    }

    /// <summary>
    /// Checks run in order: request ids, station, player position, existing job, stack ownership,
    /// storage access, module type, already unlocked. Only after all of them pass is the sample
    /// consumed. Any failure returns a response with ErrorMessage set and Success left at its
    /// default.
    /// </summary>
    public async Task<ResearchStartResponse> StartResearchAsync(
        Guid accountId,
        Guid stackId,
        Guid requestId,
        string? serviceProviderId,
        PlayerSession session)
    {
        var fail = new ResearchStartResponse { RequestId = requestId.ToString() };
        if (stackId == Guid.Empty || requestId == Guid.Empty)
        {
            fail.ErrorMessage = "Invalid request.";
            return fail;
        }

        var provider = await ResolveProviderAsync(serviceProviderId);
        if (provider == null || !HasCraftingService(provider))
        {
            fail.ErrorMessage = "Crafting station unavailable.";
            return fail;
        }

        if (!IsPlayerAtStation(session, provider))
        {
            fail.ErrorMessage = "You must be at the crafting station.";
            return fail;
        }

        await using var db = await _dbFactory.CreateDbContextAsync();

        // Only the first job is read, so the code keeps at most one research job per account.
        var existingJob = await db.AccountResearchJobs.FirstOrDefaultAsync(x => x.AccountId == accountId);
        if (existingJob != null)
        {
            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (existingJob.CompletionTimestampMs > nowMs)
            {
                fail.ErrorMessage = "Research already in progress.";
                // The current state goes back with this failure so the client can show the running
                // job and its completion time.
                fail.State = await GetStateAsync(accountId);
                return fail;
            }

            // The completion is only staged in this context; it is persisted by the save that also
            // stores the new job. An early return below leaves it for the next due-job pass.
            await CompleteJobAsync(db, existingJob, nowMs);
        }

        // Storage is included for the ownership check; a stack held in another account's storage
        // gets the same message as a missing one.
        var stack = await db.InventoryStacks
            .Include(s => s.Storage)
            .FirstOrDefaultAsync(s => s.StackId == stackId);
        if (stack == null || stack.Storage.OwnerAccountId != accountId)
        {
            fail.ErrorMessage = "Module not found in your inventory.";
            return fail;
        }

        if (!IsAccessibleForCrafting(stack.Storage, serviceProviderId))
        {
            fail.ErrorMessage = "Module must be in accessible station or ship cargo storage.";
            return fail;
        }

        var sharedDef = VelteDor.Shared.Items.ItemDatabase.GetItem(stack.DefinitionId);
        if (!CraftingConstants.IsResearchableModule(sharedDef))
        {
            fail.ErrorMessage = "Only ship modules can be researched.";
            return fail;
        }

        // Checked before consumption, so no sample is taken for a module that is already unlocked.
        var alreadyUnlocked = await db.AccountUnlockedModules.AnyAsync(
            x => x.AccountId == accountId && x.ModuleDefinitionId == stack.DefinitionId);
        if (alreadyUnlocked)
        {
            fail.ErrorMessage = "This module is already unlocked.";
            return fail;
        }

        var sampleUnits = CraftingConstants.GetResearchSampleUnits(sharedDef);
        // A result marked as already applied counts as success, so a replayed request with the
        // same requestId goes on to create the job.
        var consume = await _inventoryService.ConsumeStackByIdAsync(
            accountId, stackId, sampleUnits, requestId, "ModuleResearch");
        if (!consume.Success && !consume.WasAlreadyApplied)
        {
            fail.ErrorMessage = consume.Error ?? "Failed to consume module.";
            return fail;
        }

        // Duration is counted from after the consume call. For example, with now at 1,000,000 ms
        // and a duration of 60,000 ms, completion is 1,060,000.
        var nowAfterConsume = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var completionMs = nowAfterConsume + CraftingConstants.GetResearchDurationMs(sharedDef);

        var newJob = new AccountResearchJob
        {
            JobId = Guid.NewGuid(),
            AccountId = accountId,
            ModuleDefinitionId = stack.DefinitionId,
            CompletionTimestampMs = completionMs,
            RequestId = requestId,
            StartedAtUtc = DateTimeOffset.UtcNow,
        };

        db.AccountResearchJobs.Add(newJob);
        await db.SaveChangesAsync();

        // State is read after the save, so it already reports the new job as active.
        return new ResearchStartResponse
        {
            Success = true,
            RequestId = requestId.ToString(),
            State = await GetStateAsync(accountId)
        };
    }

    /// <summary>
    /// Checks the request, station, position, unlock and module type. It then normalizes the scale,
    /// consumes each scaled material, and adds one module tagged with the scale. Partial progress
    /// is refunded on failure.
    /// </summary>
    public async Task<CraftModuleResponse> CraftModuleAsync(
        Guid accountId,
        int moduleDefinitionId,
        int scaleIndex,
        Guid requestId,
        string? serviceProviderId,
        PlayerSession session)
    {
        var fail = new CraftModuleResponse { RequestId = requestId.ToString() };
        if (moduleDefinitionId <= 0 || requestId == Guid.Empty)
        {
            fail.ErrorMessage = "Invalid request.";
            return fail;
        }

        var provider = await ResolveProviderAsync(serviceProviderId);
        if (provider == null || !HasCraftingService(provider))
        {
            fail.ErrorMessage = "Crafting station unavailable.";
            return fail;
        }

        if (!IsPlayerAtStation(session, provider))
        {
            fail.ErrorMessage = "You must be at the crafting station.";
            return fail;
        }

        await using var db = await _dbFactory.CreateDbContextAsync();

        var unlocked = await db.AccountUnlockedModules.AnyAsync(
            x => x.AccountId == accountId && x.ModuleDefinitionId == moduleDefinitionId);
        if (!unlocked)
        {
            fail.ErrorMessage = "Module not unlocked for crafting.";
            return fail;
        }

        var def = VelteDor.Shared.Items.ItemDatabase.GetItem(moduleDefinitionId);
        if (!CraftingConstants.IsResearchableModule(def))
        {
            fail.ErrorMessage = "Invalid module.";
            return fail;
        }

        // The normalized value overwrites scaleIndex, so the recipe and the meta tag both use it.
        if (!ModuleCraftScaleUtility.TryNormalizeScaleIndex(scaleIndex, out scaleIndex))
        {
            fail.ErrorMessage = "Invalid craft size.";
            return fail;
        }

        var materials = CraftRecipeUtility.GetScaledMaterials(def, scaleIndex);
        if (materials.Count == 0)
        {
            fail.ErrorMessage = "No craft recipe configured for this module.";
            return fail;
        }

        // With requestId R and two materials, the consume ids come from "R:material:0" and
        // "R:material:1".
        var materialIndex = 0;
        // What this craft has taken, given back if a later material or the module add fails. The
        // refund ids are derived like the consume ids, so a retried failure refunds only once.
        var consumed = new List<(Guid StorageId, int DefinitionId, int Quantity)>();
        // The loop stops at the first failed material, so index i in consumed matches the
        // material's position. This keeps the refund ids aligned with the consume ids.
        async Task RefundConsumedAsync()
        {
            for (var i = 0; i < consumed.Count; i++)
                await _inventoryService.AddItemAsync(accountId, consumed[i].StorageId, consumed[i].DefinitionId, consumed[i].Quantity,
                    ClientRequestId.DeterministicGuid($"{requestId}:refund:{i}"), "ModuleCraft_Refund");
        }

        foreach (var material in materials)
        {
            // Each material's request id is derived from the craft's requestId and its position,
            // so a retry of the whole craft replays these consumptions as already applied.
            var storageId = await ResolveCraftStorageIdAsync(accountId, serviceProviderId);
            var consumeResult = await _inventoryService.ConsumeItemAsync(
                accountId,
                storageId,
                material.DefinitionId,
                material.Quantity,
                ClientRequestId.DeterministicGuid($"{requestId}:material:{materialIndex++}"),
                "ModuleCraft");
            if (!consumeResult.Success && !consumeResult.WasAlreadyApplied)
            {
                await RefundConsumedAsync();
                fail.ErrorMessage = consumeResult.Error ?? "Insufficient materials.";
                return fail;
            }
            consumed.Add((storageId, material.DefinitionId, material.Quantity));
        }

        // The module goes to the account's storage at this station if one exists, else to ship
        // cargo. Its add uses the craft's own requestId, distinct from every derived material and
        // refund id.
        var storageResult = await ResolveCraftStorageIdAsync(accountId, serviceProviderId);
        var addResult = await _inventoryService.AddItemAsync(
            accountId,
            storageResult,
            moduleDefinitionId,
            1,
            requestId,
            "ModuleCraft",
            null,
            ModuleCraftScaleUtility.BuildMetaTag(scaleIndex));
        if (!addResult.Success && !addResult.WasAlreadyApplied)
        {
            await RefundConsumedAsync();
            fail.ErrorMessage = addResult.Error ?? "Failed to add crafted module.";
            return fail;
        }

        return new CraftModuleResponse
        {
            Success = true,
            RequestId = requestId.ToString()
        };
    }

    /// <summary>
    /// The DateTimeOffset constructor reads the DateTime's Kind: a Utc value gets offset zero,
    /// while Local or Unspecified values are read with the local offset.
    /// </summary>
    public async Task TickAsync(DateTime utcNow)
    {
        var nowMs = new DateTimeOffset(utcNow).ToUnixTimeMilliseconds();
        await CompleteDueJobsAsync(nowMs);
    }

    /// <summary>
    /// Loads due jobs across all accounts, completes them in one context and saves once. Nothing is
    /// saved when none are due.
    /// </summary>
    private async Task CompleteDueJobsAsync(long nowMs)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var due = await db.AccountResearchJobs
            .Where(x => x.CompletionTimestampMs <= nowMs)
            .ToListAsync();
        if (due.Count == 0)
            return;

        foreach (var job in due)
            await CompleteJobAsync(db, job, nowMs);

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Does nothing for a job not yet due. Otherwise it adds the unlock row if the database has
    /// none and removes the job either way. Changes are only staged; the caller must call
    /// SaveChangesAsync.
    /// </summary>
    private static async Task CompleteJobAsync(GameAuthDbContext db, AccountResearchJob job, long nowMs)
    {
        if (job.CompletionTimestampMs > nowMs)
            return;

        var alreadyExists = await db.AccountUnlockedModules.AnyAsync(
            x => x.AccountId == job.AccountId && x.ModuleDefinitionId == job.ModuleDefinitionId);
        if (!alreadyExists)
        {
            db.AccountUnlockedModules.Add(new AccountUnlockedModule
            {
                AccountId = job.AccountId,
                ModuleDefinitionId = job.ModuleDefinitionId,
                UnlockedAtUtc = DateTimeOffset.UtcNow,
            });
        }

        db.AccountResearchJobs.Remove(job);
    }

    /// <summary>
    /// Returns null for a null or blank id without opening a context. Otherwise it looks the
    /// provider up by key.
    /// </summary>
    private async Task<ServiceProvider?> ResolveProviderAsync(string? serviceProviderId)
    {
        if (string.IsNullOrWhiteSpace(serviceProviderId))
            return null;

        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.ServiceProviders.FindAsync(serviceProviderId);
    }

    /// <summary>
    /// Prefers the account's storage at this provider, default one first, since descending order on
    /// a bool puts true first. Falls back to ship cargo, and returns Guid.Empty when neither
    /// exists.
    /// </summary>
    private async Task<Guid> ResolveCraftStorageIdAsync(Guid accountId, string? serviceProviderId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var stationStorageId = await db.StorageContainers
            .Where(s => s.OwnerAccountId == accountId && s.ServiceProviderId == serviceProviderId)
            .OrderByDescending(s => s.IsDefault)
            .Select(s => s.StorageId)
            .FirstOrDefaultAsync();
        if (stationStorageId != Guid.Empty)
            return stationStorageId;

        var shipCargoStorageId = await _inventoryService.GetShipCargoStorageIdAsync(accountId, 1);
        return shipCargoStorageId ?? Guid.Empty;
    }

    /// <summary>
    /// ServicesJson is read as a JSON array of strings; for example ["Repair","crafting"] passes,
    /// since the match ignores case. Blank, null-deserializing or malformed JSON all yield false.
    /// </summary>
    private static bool HasCraftingService(ServiceProvider provider)
    {
        if (string.IsNullOrWhiteSpace(provider.ServicesJson))
            return false;

        try
        {
            var list = System.Text.Json.JsonSerializer.Deserialize<List<string>>(provider.ServicesJson) ?? [];
            return list.Any(s => string.Equals(s, "Crafting", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the station's world position from its cell and local coordinates. A distance exactly
    /// equal to ServiceRadius still counts as at the station.
    /// </summary>
    private static bool IsPlayerAtStation(PlayerSession session, ServiceProvider provider)
    {
        var stationPos = WorldPos.FromCell(
            provider.CellX, provider.CellY, provider.CellZ,
            provider.PosX, provider.PosY, provider.PosZ);
        var distance = session.WorldPosition.DistanceTo(ref stationPos);
        return distance <= provider.ServiceRadius;
    }

    /// <summary>
    /// Storage whose provider id is "SHIP" in any case is always accepted. Other storage must match
    /// the current provider id ignoring case, so a null or empty provider id rejects all non-ship
    /// storage.
    /// </summary>
    private static bool IsAccessibleForCrafting(StorageContainer? storage, string? serviceProviderId)
    {
        if (storage == null)
            return false;
        if (string.Equals(storage.ServiceProviderId, "SHIP", StringComparison.OrdinalIgnoreCase))
            return true;
        return !string.IsNullOrEmpty(serviceProviderId)
               && string.Equals(storage.ServiceProviderId, serviceProviderId, StringComparison.OrdinalIgnoreCase);
    }
}
