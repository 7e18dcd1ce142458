/*
 * Turns a blueprint inventory item into a ship on the player's account, either in two timed steps
 * or in one. StartBuildAsync checks the blueprint stack and reads its DNA from the blueprint
 * registry. It counts the module items that DNA lists across the player's storages, buys any
 * shortfall when a store service is present, consumes modules and blueprint, and saves a
 * "Building" manufacture session with a ready time. CompleteBuildAsync later turns that session's
 * DNA into an account ship, sets up its cargo and clears the session. BuildFromBlueprintStackAsync
 * makes the same checks and consumption but creates the ship at once, refunding consumed items if
 * creation fails.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Shared.Crafting;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;

namespace VelteDor.Server.Services;

public class ShipBlueprintBuildService
{
    private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;
    private readonly IInventoryService _inventoryService;
    private readonly BlueprintRegistryService _blueprintRegistry;
    private readonly PlayerStateRepository _playerStateRepository;
    private readonly AccountShipService _accountShipService;
    /// <summary>
    /// Optional dependency: when it is null, StartBuildAsync skips the auto-purchase step and
    /// simply reports missing modules.
    /// </summary>
    private readonly StorePurchaseService? _storePurchaseService;

    public ShipBlueprintBuildService(
        IDbContextFactory<GameAuthDbContext> dbFactory,
        IInventoryService inventoryService,
        BlueprintRegistryService blueprintRegistry,
        PlayerStateRepository playerStateRepository,
        AccountShipService accountShipService,
        StorePurchaseService? storePurchaseService = null)
    {
        _dbFactory = dbFactory;
        _inventoryService = inventoryService;
        _blueprintRegistry = blueprintRegistry;
        _playerStateRepository = playerStateRepository;
        _accountShipService = accountShipService;
        _storePurchaseService = storePurchaseService;
    }

    /// <summary>
    /// Validates blueprint + modules, consumes them and starts the real-time build.
    /// </summary>
    public async Task<ShipBlueprintStartResult> StartBuildAsync(
        Guid accountId,
        Guid stackId,
        string serviceProviderId,
        Guid requestId,
        string? shipName)
    {
        // The request id is later stored in the session and used to consume the blueprint, so an
        // empty id would break the idempotency check below.
        if (requestId == Guid.Empty)
            return FailStart("Invalid request id.");

        var existingSession = await _playerStateRepository.GetManufactureSessionAsync(accountId);
        // A repeated call with the same request id returns the stored ready time as success
        // without consuming anything again; ShipDna is left null in that reply.
        if (existingSession is not null && existingSession.BuildRequestId == requestId.ToString())
        {
            return new ShipBlueprintStartResult
            {
                Success = true,
                WasAlreadyApplied = true,
                ReadyAtUtcTicks = existingSession.ReadyAtUtcTicks,
                ShipDna = null
            };
        }

        // The phase check is case-insensitive, so any other phase, or no session at all, lets a
        // new build start.
        if (existingSession is not null &&
            string.Equals(existingSession.Phase, "Building", StringComparison.OrdinalIgnoreCase))
            return FailStart("A ship build is already in progress.");

        await using var db = await _dbFactory.CreateDbContextAsync();

        var blueprint = await db.InventoryStacks
            .Include(s => s.Storage)
            .FirstOrDefaultAsync(s => s.StackId == stackId);

        // Ownership is judged through the stack's storage, which is why Storage is eagerly loaded
        // in the query above.
        if (blueprint is null || blueprint.Storage.OwnerAccountId != accountId)
            return FailStart("Blueprint not found in your inventory.");

        if (!BlueprintRegistryKeys.IsBlueprintDefinitionId(blueprint.DefinitionId))
            return FailStart("Item is not a blueprint.");

        if (!TryParseBlueprintId(blueprint.CustomData, out var blueprintId))
            return FailStart("Blueprint has no registered DNA. Save or acquire a filled blueprint first.");

        var dna = await _blueprintRegistry.GetDnaAsync(blueprintId);
        if (string.IsNullOrWhiteSpace(dna))
            return FailStart("Blueprint DNA not found in registry.");

        // Only the module list from the decoded DNA is used here; the first tuple element is
        // discarded.
        var (_, modules) = ShipVisualDNA.Decode(dna);
        if (modules is null || modules.Count == 0)
            return FailStart("Blueprint contains no modules.");

        // A name that fails normalisation is ignored and the blueprint's own name is kept.
        if (!string.IsNullOrWhiteSpace(shipName) && ShipNameRules.TryNormalize(shipName, out var normalizedName, out _))
            dna = ShipVisualDNA.Encode(modules, normalizedName);

        // Keys are prefab names, matched case-insensitively against the item names that
        // CountAvailableModulesAsync produces.
        var required = BuildRequiredModules(modules);
        var storageIds = await GetPlayerStorageIdsAsync(db, accountId, serviceProviderId);
        if (storageIds.Count == 0)
            return FailStart("No storage available at this location.");

        // The blueprint stack itself is left out of the count.
        var available = await CountAvailableModulesAsync(db, storageIds, stackId);

        if (_storePurchaseService is not null)
        {
            foreach (var req in required)
            {
                // Example: the blueprint needs 3 of a module and storages hold 1, so need is 2 and
                // exactly 2 are bought.
                var have = available.TryGetValue(req.Key, out var c) ? c : 0;
                var need = req.Value - have;
                if (need <= 0)
                    continue;

                // An unknown name or a failed purchase is skipped here; the check loop below then
                // reports it as missing.
                var def = ItemDatabase.GetItemByName(req.Key);
                if (def is null)
                    continue;

                var purchaseResult = await _storePurchaseService.PurchaseAsync(
                    accountId,
                    serviceProviderId,
                    def.Id,
                    need,
                    Guid.NewGuid(),
                    false);

                if (!purchaseResult.Success)
                    continue;

                // Recounts after each purchase so the next shortfall and the final check see the
                // inventory as it now stands.
                available = await CountAvailableModulesAsync(db, storageIds, stackId);
            }
        }

        foreach (var req in required)
        {
            var have = available.TryGetValue(req.Key, out var c) ? c : 0;
            if (have < req.Value)
                return FailStart($"Missing modules: need {req.Value}x {req.Key}, have {have}.");
        }

        // The pattern matches only a non-null string, so a null return means every module was
        // consumed.
        if (await ConsumeRequiredModulesAsync(db, accountId, storageIds, required) is { } consumeError)
            return FailStart(consumeError);

        // The caller's requestId is passed here, and a WasAlreadyApplied result is accepted like a
        // success.
        var consumeBp = await _inventoryService.ConsumeStackByIdAsync(
            accountId,
            stackId,
            1,
            requestId,
            "BlueprintBuild");

        if (!consumeBp.Success && !consumeBp.WasAlreadyApplied)
            return FailStart(consumeBp.Error ?? "Failed to consume blueprint.");

        var durationMs = ComputeDurationMs(modules);
        // Example: modules totalling 6000 ms put the ready time 6 seconds past now, that is
        // 60,000,000 ticks of 100 ns in UTC.
        var readyAtUtcTicks = DateTime.UtcNow.AddMilliseconds(durationMs).Ticks;
        // A null service provider id is stored as an empty string.
        var session = new PlayerStateRepository.ShipManufactureSessionData
        {
            ShipName = ShipVisualDNA.GetDisplayName(dna),
            BlueprintStackInstanceId = stackId.ToString(),
            ServiceProviderId = serviceProviderId ?? string.Empty,
            BuildRequestId = requestId.ToString(),
            ReadyAtUtcTicks = readyAtUtcTicks,
            Phase = "Building",
            ShipDna = dna
        };

        // Only reached when no build is in progress for this account; a failed one is overwritten.
        await _playerStateRepository.SaveManufactureSessionAsync(accountId, session);

        // The new DNA, including any normalised name, is returned to the caller here and also kept
        // in the session for CompleteBuildAsync.
        return new ShipBlueprintStartResult
        {
            Success = true,
            ReadyAtUtcTicks = readyAtUtcTicks,
            ShipDna = dna
        };
    }

    /// <summary>
    /// Registers the completed ship and clears the manufacture session.
    /// </summary>
    public async Task<ShipBlueprintBuildResult> CompleteBuildAsync(
        Guid accountId,
        PlayerStateRepository.ShipManufactureSessionData session)
    {
        // Only the DNA stored in the session is read to build the ship.
        var dna = session.ShipDna;
        if (string.IsNullOrWhiteSpace(dna))
            return Fail("Build data missing. Please contact support.");

        var (success, error, summary) = await _accountShipService.CreateFromBlueprintDnaAsync(accountId, dna);
        if (!success || summary is null)
            return Fail(error ?? "Could not add ship to your roster.");

        // Falls back to the name encoded in the DNA when the created ship has no display name.
        var displayName = string.IsNullOrWhiteSpace(summary.DisplayName)
            ? ShipVisualDNA.GetDisplayName(dna)
            : summary.DisplayName!;

        await _inventoryService.EnsureShipCargoAsync(accountId, summary.ShipSlotId, displayName, 40);

        // The session is cleared only after the ship exists and its cargo was ensured; an earlier
        // failure returns with the session still saved.
        await _playerStateRepository.SaveManufactureSessionAsync(accountId, null);

        return new ShipBlueprintBuildResult
        {
            Success = true,
            NewShipDna = dna,
            CreatedShipSlotId = summary.ShipSlotId
        };
    }

    /// <summary>
    /// Sums the craft duration of every module with a prefab name, counting repeats; three modules
    /// of 2000 ms each give 6000 ms.
    /// </summary>
    private static long ComputeDurationMs(List<ShipModuleData> modules)
    {
        long total = 0;
        foreach (var module in modules)
        {
            if (string.IsNullOrWhiteSpace(module.PrefabName)) continue;

            var itemDef = ItemDatabase.GetItemByName(module.PrefabName);
            total += CraftingConstants.GetCraftDurationMs(itemDef);
        }

        // When the sum is zero or less, a fixed 10000 ms (10 seconds) is used instead.
        return total > 0 ? total : 10000;
    }

    /// <summary>
    /// Consumes the required modules, storage by storage. Returns the error that stopped it, or
    /// null once every module is consumed. Each stack taken from is added to
    /// <paramref name="consumed"/> with the units taken.
    /// </summary>
    private async Task<string?> ConsumeRequiredModulesAsync(
        GameAuthDbContext db,
        Guid accountId,
        List<Guid> storageIds,
        Dictionary<string, int> required,
        List<InventoryStack>? consumed = null)
    {
        // Each required module name is handled in turn; an unknown name stops the whole run at
        // that point.
        foreach (var (moduleName, countNeeded) in required)
        {
            var itemDef = ItemDatabase.GetItemByName(moduleName);
            if (itemDef is null)
                return $"Unknown module: {moduleName}";

            var remaining = countNeeded;
            // Storages are drained in the order GetPlayerStorageIdsAsync returns, default storage
            // first, and within a storage every stack of the definition in turn.
            foreach (var storageId in storageIds)
            {
                if (remaining <= 0)
                    break;

                // The rows are read without tracking, so they are detached copies of the stacks.
                var rows = await db.InventoryStacks.AsNoTracking()
                    .Where(s => s.StorageId == storageId && s.DefinitionId == itemDef.Id && s.Units > 0)
                    .ToListAsync();

                foreach (var row in rows)
                {
                    if (remaining <= 0)
                        break;

                    // Example: needing 5 with stacks of 3 and 4 takes 3, then 2, leaving remaining
                    // at 0.
                    var take = Math.Min(remaining, row.Units);
                    var consume = await _inventoryService.ConsumeStackByIdAsync(
                        accountId,
                        row.StackId,
                        take,
                        Guid.NewGuid(),
                        "BlueprintBuild");

                    // As with the blueprint, a WasAlreadyApplied result counts as consumed.
                    if (!consume.Success && !consume.WasAlreadyApplied)
                        return $"Failed to consume {moduleName}: {consume.Error}";

                    remaining -= take;
                    // Overwriting Units on the detached copy changes only this record, so the list
                    // holds the amount taken for a later refund.
                    row.Units = take;
                    consumed?.Add(row);
                }
            }

            // Reached when all storages together held fewer units than needed at the time of
            // consumption.
            if (remaining > 0)
                return $"Failed to consume all required {moduleName}.";
        }

        return null;
    }

    /// <summary>
    /// Counts modules per prefab name, ignoring blank names; [A, A, B, blank] gives {A: 2, B: 1},
    /// and "A" and "a" share one key.
    /// </summary>
    private static Dictionary<string, int> BuildRequiredModules(List<ShipModuleData> modules)
    {
        var required = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var module in modules)
        {
            if (!string.IsNullOrWhiteSpace(module.PrefabName))
            {
                if (!required.ContainsKey(module.PrefabName))
                    required[module.PrefabName] = 0;
                required[module.PrefabName]++;
            }
        }

        return required;
    }

    /// <summary>
    /// Builds the failure reply for StartBuildAsync, carrying only Success false and the message.
    /// </summary>
    private static ShipBlueprintStartResult FailStart(string error)
    {
        return new ShipBlueprintStartResult { Success = false, Error = error };
    }

    /// <summary>
    /// Validates blueprint + modules, consumes materials, registers the ship on the account,
    /// and returns the new ship DNA and slot id.
    /// </summary>
    public async Task<ShipBlueprintBuildResult> BuildFromBlueprintStackAsync(
        Guid accountId,
        Guid stackId,
        string serviceProviderId,
        Guid requestId,
        string? shipName = null)
    {
        // Runs the same checks and module counting as StartBuildAsync, but with no session, no
        // idempotent early return and no auto-purchase.
        if (requestId == Guid.Empty)
            return Fail("Invalid request id.");

        await using var db = await _dbFactory.CreateDbContextAsync();

        var blueprint = await db.InventoryStacks
            .Include(s => s.Storage)
            .FirstOrDefaultAsync(s => s.StackId == stackId);

        if (blueprint is null || blueprint.Storage.OwnerAccountId != accountId)
            return Fail("Blueprint not found in your inventory.");

        if (!BlueprintRegistryKeys.IsBlueprintDefinitionId(blueprint.DefinitionId))
            return Fail("Item is not a blueprint.");

        if (!TryParseBlueprintId(blueprint.CustomData, out var blueprintId))
            return Fail("Blueprint has no registered DNA. Save or acquire a filled blueprint first.");

        var dna = await _blueprintRegistry.GetDnaAsync(blueprintId);
        if (string.IsNullOrWhiteSpace(dna))
            return Fail("Blueprint DNA not found in registry.");

        var (_, modules) = ShipVisualDNA.Decode(dna);
        if (modules is null || modules.Count == 0)
            return Fail("Blueprint contains no modules.");

        if (!string.IsNullOrWhiteSpace(shipName) && ShipNameRules.TryNormalize(shipName, out var normalizedName, out _))
            dna = ShipVisualDNA.Encode(modules, normalizedName);

        // Count required modules by prefab/item name.
        var required = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Gives the same counts that BuildRequiredModules would return.
        foreach (var module in modules)
        {
            if (!string.IsNullOrWhiteSpace(module.PrefabName))
            {
                if (!required.ContainsKey(module.PrefabName))
                    required[module.PrefabName] = 0;
                required[module.PrefabName]++;
            }
        }

        var storageIds = await GetPlayerStorageIdsAsync(db, accountId, serviceProviderId);
        if (storageIds.Count == 0)
            return Fail("No storage available at this location.");

        var available = await CountAvailableModulesAsync(db, storageIds, stackId);

        foreach (var req in required)
        {
            var have = available.TryGetValue(req.Key, out var c) ? c : 0;
            if (have < req.Value)
                return Fail($"Missing modules: need {req.Value}x {req.Key}, have {have}.");
        }

        // Consume modules.
        var consumedModules = new List<InventoryStack>();
        // The list collects each stack taken from, with the units taken, for the refund below.
        if (await ConsumeRequiredModulesAsync(db, accountId, storageIds, required, consumedModules) is { } consumeError)
            return Fail(consumeError);

        // Consume the blueprint itself.
        var consumeBp = await _inventoryService.ConsumeStackByIdAsync(
            accountId,
            stackId,
            1,
            requestId,
            "BlueprintBuild");

        if (!consumeBp.Success && !consumeBp.WasAlreadyApplied)
            return Fail(consumeBp.Error ?? "Failed to consume blueprint.");

        // Register ship on account.
        var (success, error, summary) = await _accountShipService.CreateFromBlueprintDnaAsync(accountId, dna);
        if (!success || summary is null)
        {
            // No ship was made: the modules and the blueprint go back to the stacks' storages.
            foreach (var module in consumedModules)
                await _inventoryService.AddItemAsync(accountId, module.StorageId, module.DefinitionId, module.Units, Guid.NewGuid(), "BlueprintBuild_Refund", module.CustomData, module.MetaTag);
            // The blueprint is given back only when this call really consumed it, so a repeated
            // request id does not refund a blueprint twice.
            if (!consumeBp.WasAlreadyApplied)
                await _inventoryService.AddItemAsync(accountId, blueprint.StorageId, blueprint.DefinitionId, 1, Guid.NewGuid(), "BlueprintBuild_Refund", blueprint.CustomData, blueprint.MetaTag);
            return Fail(error ?? "Could not add ship to your roster.");
        }

        var displayName = string.IsNullOrWhiteSpace(summary.DisplayName)
            ? ShipVisualDNA.GetDisplayName(dna)
            : summary.DisplayName!;

        // Initialize cargo container for the new ship using its DB slot ID.
        await _inventoryService.EnsureShipCargoAsync(accountId, summary.ShipSlotId, displayName, 40);

        // No manufacture session is written on this path; the ship already exists when the method
        // returns.
        return new ShipBlueprintBuildResult
        {
            Success = true,
            NewShipDna = dna,
            CreatedShipSlotId = summary.ShipSlotId
        };
    }

    /// <summary>
    /// Reads CustomData as JSON mapping string keys to string values and looks up the registry id
    /// in it.
    /// </summary>
    private static bool TryParseBlueprintId(string? customDataJson, out int blueprintId)
    {
        blueprintId = 0;
        if (string.IsNullOrWhiteSpace(customDataJson)) return false;
        try
        {
            var data = JsonSerializer.Deserialize<Dictionary<string, string>>(customDataJson);
            return data is not null && BlueprintRegistryKeys.TryGetBlueprintId(data, out blueprintId);
        }
        catch
        {
            // Any parse error, such as non-string values in the JSON, is treated as no blueprint
            // id.
            return false;
        }
    }

    /// <summary>
    /// Lists the account's storage ids, default storage first, then by id, which is the order
    /// modules are drained in.
    /// </summary>
    private static async Task<List<Guid>> GetPlayerStorageIdsAsync(
        GameAuthDbContext db,
        Guid accountId,
        string? serviceProviderId)
    {
        var query = db.StorageContainers
            .Where(s => s.OwnerAccountId == accountId);

        // With a service provider given, only storages at that location are taken.
        if (!string.IsNullOrWhiteSpace(serviceProviderId))
            query = query.Where(s => s.ServiceProviderId == serviceProviderId);

        var ids = await query
            .OrderByDescending(s => s.IsDefault)
            .ThenBy(s => s.StorageId)
            .Select(s => s.StorageId)
            .ToListAsync();

        // If the account has no storage at that location, every storage it owns is used instead;
        // an empty list means it owns none.
        if (ids.Count == 0 && !string.IsNullOrWhiteSpace(serviceProviderId))
        {
            ids = await db.StorageContainers
                .Where(s => s.OwnerAccountId == accountId)
                .OrderByDescending(s => s.IsDefault)
                .ThenBy(s => s.StorageId)
                .Select(s => s.StorageId)
                .ToListAsync();
        }

        return ids;
    }

    private static async Task<Dictionary<string, int>> CountAvailableModulesAsync(
        GameAuthDbContext db,
        List<Guid> storageIds,
        Guid excludeStackId)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Loads every stack in the given storages except the excluded one, then filters by item
        // type in memory.
        var stacks = await db.InventoryStacks.AsNoTracking()
            .Where(s => storageIds.Contains(s.StorageId) && s.StackId != excludeStackId)
            .ToListAsync();

        foreach (var stack in stacks)
        {
            var itemDef = ItemDatabase.GetItem(stack.DefinitionId);
            // Only items whose definition is of type Module are counted; unknown definitions are
            // skipped.
            if (itemDef is null || itemDef.Type != ItemType.Module)
                continue;

            if (!counts.ContainsKey(itemDef.Name))
                counts[itemDef.Name] = 0;
            // Units of all stacks sharing an item name are added together, so two stacks of 2 give
            // 4.
            counts[itemDef.Name] += stack.Units;
        }

        return counts;
    }

    /// <summary>
    /// Builds the failure reply for the build methods, carrying only Success false and the message.
    /// </summary>
    private static ShipBlueprintBuildResult Fail(string error)
    {
        return new ShipBlueprintBuildResult { Success = false, Error = error };
    }
}
