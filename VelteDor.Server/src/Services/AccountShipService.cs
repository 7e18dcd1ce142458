/*
 * Manages an account's roster of ships through PlayerStateRepository and keeps each ship's cargo
 * storage in step through IInventoryService. Each operation runs the roster migration before
 * reading the roster. It then loads the player state and roster, changes the in-memory roster
 * list, and writes the whole list back with SaveShipRosterAsync. The active ship's DNA is held
 * both in its roster entry and in a separate visuals column, so switching, death and module edits
 * write both. Recycling refunds cargo and modules to station storage before it deletes the cargo
 * storage and roster entry. Module edits consume or buy items, then set a timed edit lock on the
 * ship.
 */
using System.Security.Cryptography;
using VelteDor.Shared.Crafting;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Server.Services;

public sealed class AccountShipService
{
    /// <summary>
    /// Cargo capacity given to EnsureShipCargoAsync for every ship this class creates, switches to
    /// or reactivates after death.
    /// </summary>
    private const int DefaultShipCargoCapacity = 40;
    /// <summary>
    /// Exposes the same value publicly.
    /// </summary>
    public const int DefaultShipCargoCapacityM3 = DefaultShipCargoCapacity;
    /// <summary>
    /// Limits how many roster entries an account may hold, not the highest slot id. New ids are max
    /// + 1, so ids can exceed this value once slots have been removed.
    /// </summary>
    private const int MaxShipSlots = 20;
    private readonly PlayerStateRepository _playerStateRepository;
    private readonly IInventoryService _inventoryService;

    public AccountShipService(PlayerStateRepository playerStateRepository, IInventoryService inventoryService)
    {
        _playerStateRepository = playerStateRepository;
        _inventoryService = inventoryService;
    }

    /// <summary>
    /// Every other method awaits this before calling GetShipRosterAsync, so the roster reads below
    /// depend on it having run for the account.
    /// </summary>
    public async Task EnsureRosterMigratedAsync(Guid accountId)
        => await _playerStateRepository.EnsureShipRosterMigratedAsync(accountId);

    /// <summary>
    /// Keeps session DNA aligned with the roster for the active ship slot.
    /// Roster is authoritative; the legacy column is only used when the roster entry has no DNA.
    /// </summary>
    public async Task<string> ResolveSessionDnaForActiveShipAsync(Guid accountId, int activeShipSlotId, string legacyColumnDna)
    {
        // Picks the DNA the session should use for the active slot. The roster entry wins, and the
        // legacy column is used only when the entry is missing or its DNA is blank.
        await EnsureRosterMigratedAsync(accountId);
        var roster = await _playerStateRepository.GetShipRosterAsync(accountId);
        var active = roster.FirstOrDefault(r => r.ShipSlotId == activeShipSlotId);
        if (active is null || string.IsNullOrWhiteSpace(active.ShipVisualDna))
        {
            // No usable roster DNA, so the normalized legacy value is returned and nothing is
            // written.
            return ShipVisualDNA.ResolveStartingDna(legacyColumnDna);
        }

        // Both sides are normalized before comparing, so two values that differ only in ways
        // ResolveStartingDna removes do not trigger a write.
        var rosterDna = ShipVisualDNA.ResolveStartingDna(active.ShipVisualDna);
        var legacyResolved = ShipVisualDNA.ResolveStartingDna(legacyColumnDna);
        if (!string.Equals(rosterDna, legacyResolved, StringComparison.Ordinal))
        {
            // The visuals column is overwritten so it matches the roster; the roster itself is not
            // changed here.
            await _playerStateRepository.SaveShipVisualsAsync(accountId, rosterDna);
        }

        return rosterDna;
    }

    public async Task<(List<AccountShipSummary> Ships, int ActiveShipSlotId)> ListAsync(Guid accountId)
    {
        // Without player state the result is an empty list with slot 1 as active, rather than an
        // error.
        await EnsureRosterMigratedAsync(accountId);
        var state = await _playerStateRepository.LoadAsync(accountId);
        if (state is null)
        {
            return (new List<AccountShipSummary>(), 1);
        }

        // A stored ActiveShipId of zero or less is treated as slot 1, matching the default used by
        // the other methods.
        var activeSlot = state.ActiveShipId > 0 ? state.ActiveShipId : 1;
        var roster = await _playerStateRepository.GetShipRosterAsync(accountId);
        // Summaries come back sorted by slot id, and IsActive is set only on the entry whose slot
        // equals activeSlot.
        var ships = roster
            .OrderBy(r => r.ShipSlotId)
            .Select(r => ToSummary(r, activeSlot))
            .ToList();
        return (ships, activeSlot);
    }

    public async Task<(bool Success, string Error, AccountShipSummary? Ship)> CreateAsync(
        Guid accountId,
        string shipName,
        string? ownerDisplayName = null)
    {
        // A blank requested name is replaced by the default name built from the owner display
        // name, and then normalized like any other name. A rejected name returns the normalizer's
        // error unchanged.
        if (!ShipNameRules.TryNormalize(string.IsNullOrWhiteSpace(shipName)
                ? ShipNameRules.BuildDefaultNewShipName(ownerDisplayName)
                : shipName,
            out var normalizedName,
            out var nameError))
        {
            return (false, nameError, null);
        }

        // Normalization can still produce an empty name, so the default name is applied after it
        // too.
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            normalizedName = ShipNameRules.BuildDefaultNewShipName(ownerDisplayName);
        }

        await EnsureRosterMigratedAsync(accountId);
        var state = await _playerStateRepository.LoadAsync(accountId);
        if (state is null)
        {
            return (false, "Player state not found.", null);
        }

        var roster = await _playerStateRepository.GetShipRosterAsync(accountId);
        // Checked after loading state, so a missing player state reports that error even when the
        // roster is full.
        if (roster.Count >= MaxShipSlots)
        {
            return (false, $"Ship limit reached ({MaxShipSlots}).", null);
        }

        // Slot ids are never reused. Roster {1, 3} gives slot 4, and an empty roster gives slot 1.
        var nextSlot = roster.Count > 0 ? roster.Max(r => r.ShipSlotId) + 1 : 1;
        var dna = ShipVisualDNA.BuildNewNamedShipDna(normalizedName);
        var record = new AccountShipRecord
        {
            ShipSlotId = nextSlot,
            ShipVisualDna = dna
        };
        roster.Add(record);
        // The roster is saved before cargo is created, so the cargo storage is keyed to a slot
        // that already exists. The active ship is not changed.
        await _playerStateRepository.SaveShipRosterAsync(accountId, roster);
        // Cargo storage is named after the normalized ship name, with the default capacity.
        await _inventoryService.EnsureShipCargoAsync(accountId, nextSlot, normalizedName, DefaultShipCargoCapacity);

        var activeSlot = state.ActiveShipId > 0 ? state.ActiveShipId : 1;
        return (true, string.Empty, ToSummary(record, activeSlot));
    }

    /// <summary>Adds a new roster ship using a blueprint layout (stock, store, or craft); keeps the active ship as-is.</summary>
    public async Task<(bool Success, string Error, AccountShipSummary? Ship)> CreateFromBlueprintDnaAsync(
        Guid accountId,
        string visualDna)
    {
        // Only blank DNA is rejected here; any other content is passed to ResolveStartingDna for
        // normalization.
        if (string.IsNullOrWhiteSpace(visualDna))
        {
            return (false, "Invalid ship layout.", null);
        }

        await EnsureRosterMigratedAsync(accountId);
        var state = await _playerStateRepository.LoadAsync(accountId);
        if (state is null)
        {
            return (false, "Player state not found.", null);
        }

        var roster = await _playerStateRepository.GetShipRosterAsync(accountId);
        if (roster.Count >= MaxShipSlots)
        {
            return (false, $"Ship limit reached ({MaxShipSlots}).", null);
        }

        // Same slot numbering as CreateAsync: highest existing id plus one.
        var nextSlot = roster.Count > 0 ? roster.Max(r => r.ShipSlotId) + 1 : 1;
        var dna = ShipVisualDNA.ResolveStartingDna(visualDna);
        var record = new AccountShipRecord
        {
            ShipSlotId = nextSlot,
            ShipVisualDna = dna
        };
        roster.Add(record);
        await _playerStateRepository.SaveShipRosterAsync(accountId, roster);
        ShipVisualDNA.GetDisplayName(dna);

        var activeSlot = state.ActiveShipId > 0 ? state.ActiveShipId : 1;
        return (true, string.Empty, ToSummary(record, activeSlot));
    }

    public async Task<(bool Success, int NewActiveSlotId, string NewDna)> DestroyActiveShipOnDeathAsync(
        Guid accountId,
        int destroyedShipSlotId)
    {
        // Non-positive slot ids are treated as slot 1, both for removal and in the failure result.
        if (destroyedShipSlotId <= 0)
        {
            destroyedShipSlotId = 1;
        }

        await EnsureRosterMigratedAsync(accountId);
        var state = await _playerStateRepository.LoadAsync(accountId);
        if (state is null)
        {
            // With no player state, nothing is changed and the fixed starter layout string is
            // returned with Success false.
            return (false, destroyedShipSlotId, "~s:S|Shuttle One,0,0,0,0,0,0|Phoenix Wing,-1.5,-0.4,-1.23,1,-15,0|Phoenix Wing,1.5,-0.4,-1.21,1,15,-180|Basic Engine,0,0,-1,0,0,0|Basic Blaster,0,-0.5583064,1.567213,0,0,180|Basic Miner,0,0.6039768,-0.261411,0,0,0|Basic Heat Control Unit,0,0,0,0,0,0|Basic Energy Reactor,0,0,0,0,0,0");
        }

        var roster = await _playerStateRepository.GetShipRosterAsync(accountId);
        // Removes every entry with that slot id, and then purges the slot's cargo storage.
        roster.RemoveAll(r => r.ShipSlotId == destroyedShipSlotId);
        await _inventoryService.PurgeShipCargoStorageAsync(accountId, destroyedShipSlotId);

        int newActiveSlot;
        string newDna;
        // Losing the last ship recreates slot 1 with the normalized starter layout, makes it
        // active and ensures its cargo. This gives the account a ship again.
        if (roster.Count == 0)
        {
            newActiveSlot = 1;
            newDna = ShipVisualDNA.ResolveStartingDna("~s:S|Shuttle One,0,0,0,0,0,0|Phoenix Wing,-1.5,-0.4,-1.23,1,-15,0|Phoenix Wing,1.5,-0.4,-1.21,1,15,-180|Basic Engine,0,0,-1,0,0,0|Basic Blaster,0,-0.5583064,1.567213,0,0,180|Basic Miner,0,0.6039768,-0.261411,0,0,0|Basic Heat Control Unit,0,0,0,0,0,0|Basic Energy Reactor,0,0,0,0,0,0");
            roster.Add(new AccountShipRecord { ShipSlotId = 1, ShipVisualDna = newDna });
            await _playerStateRepository.SaveShipRosterAsync(accountId, roster, activeShipId: newActiveSlot);
            await _inventoryService.EnsureShipCargoAsync(accountId, 1, ShipVisualDNA.GetDisplayName(newDna), DefaultShipCargoCapacity);
        }
        else
        {
            // Otherwise the lowest remaining slot becomes active. For example, roster {2, 5, 7}
            // losing 2 makes slot 5 active with its normalized DNA.
            var next = roster.OrderBy(r => r.ShipSlotId).First();
            newActiveSlot = next.ShipSlotId;
            newDna = ShipVisualDNA.ResolveStartingDna(next.ShipVisualDna);
            await _playerStateRepository.SaveShipRosterAsync(accountId, roster, activeShipId: newActiveSlot);
            await _inventoryService.EnsureShipCargoAsync(accountId, newActiveSlot, ShipVisualDNA.GetDisplayName(newDna), DefaultShipCargoCapacity);
        }

        // Runs in both branches, so the session's visuals column matches the newly active ship.
        await _playerStateRepository.SaveShipVisualsAsync(accountId, newDna);
        return (true, newActiveSlot, newDna);
    }

    public async Task<(bool Success, string Error, string? Dna, int ActiveShipSlotId)> SwitchAsync(
        Guid accountId,
        int targetShipSlotId,
        string currentSessionDna,
        int currentActiveShipSlotId)
    {
        if (targetShipSlotId <= 0)
        {
            return (false, "Invalid ship slot.", null, currentActiveShipSlotId);
        }

        await EnsureRosterMigratedAsync(accountId);
        var state = await _playerStateRepository.LoadAsync(accountId);
        if (state is null)
        {
            return (false, "Player state not found.", null, currentActiveShipSlotId);
        }

        // The active slot is taken from the caller first, then from stored state, then defaults to
        // 1. Caller 0 with stored 3 gives 3.
        var activeSlot = currentActiveShipSlotId > 0 ? currentActiveShipSlotId : state.ActiveShipId > 0 ? state.ActiveShipId : 1;
        var roster = await _playerStateRepository.GetShipRosterAsync(accountId);
        if (roster.Count == 0)
        {
            return (false, "No ships on account.", null, activeSlot);
        }

        var target = roster.FirstOrDefault(r => r.ShipSlotId == targetShipSlotId);
        if (target is null)
        {
            return (false, "Ship not found.", null, activeSlot);
        }

        // Switching to the ship already active writes nothing and just returns the normalized
        // session DNA.
        if (targetShipSlotId == activeSlot)
        {
            return (true, string.Empty, ShipVisualDNA.ResolveStartingDna(currentSessionDna), activeSlot);
        }

        var resolvedSessionDna = ShipVisualDNA.ResolveStartingDna(currentSessionDna);

        // The outgoing ship keeps the DNA it had in the session. UpsertRosterDna adds a roster
        // entry for that slot if none exists.
        UpsertRosterDna(roster, activeSlot, resolvedSessionDna);

        // The target's DNA is normalized and written back into its record before the roster is
        // saved.
        var newDna = ShipVisualDNA.ResolveStartingDna(target.ShipVisualDna);
        target.ShipVisualDna = newDna;
        UpsertRosterDna(roster, targetShipSlotId, newDna);

        // The roster is saved with the new active id before the visuals column and cargo are
        // updated for the target.
        await _playerStateRepository.SaveShipRosterAsync(accountId, roster, activeShipId: targetShipSlotId);
        await _playerStateRepository.SaveShipVisualsAsync(accountId, newDna);
        var displayName = ShipVisualDNA.GetDisplayName(newDna);
        // Ensures the target has cargo storage named after the display name decoded from its DNA.
        await _inventoryService.EnsureShipCargoAsync(accountId, targetShipSlotId, displayName, DefaultShipCargoCapacity);

        return (true, string.Empty, newDna, targetShipSlotId);
    }

    public async Task<(bool Success, string Error, int ActiveShipSlotId)> RecycleAsync(
        Guid accountId,
        int shipSlotId,
        string serviceProviderId)
    {
        // Guards run in this order: invalid slot, missing state, fewer than two ships, active
        // ship, unknown slot. Only the first two return slot 1 instead of the stored active slot.
        if (shipSlotId <= 0)
        {
            return (false, "Invalid ship slot.", 1);
        }

        await EnsureRosterMigratedAsync(accountId);
        var state = await _playerStateRepository.LoadAsync(accountId);
        if (state is null)
        {
            return (false, "Player state not found.", 1);
        }

        var activeSlot = state.ActiveShipId > 0 ? state.ActiveShipId : 1;
        var roster = await _playerStateRepository.GetShipRosterAsync(accountId);
        if (roster.Count <= 1)
        {
            return (false, "You must keep at least one ship.", activeSlot);
        }

        if (shipSlotId == activeSlot)
        {
            return (false, "Cannot recycle the ship you are aboard. Switch to another ship first.", activeSlot);
        }

        var target = roster.FirstOrDefault(r => r.ShipSlotId == shipSlotId);
        if (target is null)
        {
            return (false, "Ship not found.", activeSlot);
        }

        // 1. Identify all modules on the ship and refund them to the player's deep storage
        var modules = ShipVisualDNA.DecodeModules(ShipVisualDNA.ResolveStartingDna(target.ShipVisualDna));
        // Counts modules by trimmed prefab name with ordinal comparison. A layout with the same
        // prefab twice yields one key with count 2; entries with blank prefab names are ignored.
        var moduleCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        if (modules != null)
        {
            foreach (var mod in modules)
            {
                if (!string.IsNullOrWhiteSpace(mod.PrefabName))
                {
                    var key = mod.PrefabName.Trim();
                    if (!moduleCounts.ContainsKey(key)) moduleCounts[key] = 0;
                    moduleCounts[key]++;
                }
            }
        }

        // 2. Identify all items currently in the ship's cargo bay and refund them to the player's deep storage
        var cargoId = await _inventoryService.GetShipCargoStorageIdAsync(accountId, shipSlotId);
        var inventory = await _inventoryService.GetInventoryAsync(accountId);
        var cargoStacks = cargoId.HasValue
            ? inventory.Where(s => s.StorageId == cargoId.Value && s.Units > 0).ToList()
            : new List<InventoryStackDto>();

        foreach (var stack in cargoStacks)
        {
            var moveCommandId = Guid.NewGuid();
            // Each stack is granted to station storage with its CustomData and MetaTag before it
            // is consumed from the cargo bay. A fresh command id is used for each call.
            var addResult = await _inventoryService.TryGrantItemToStationStoragesAsync(
                accountId, serviceProviderId, stack.DefinitionId, stack.Units, moveCommandId,
                "RecycleShip", stack.CustomData, stack.MetaTag);

            if (!addResult)
            {
                // Not enough space, or error; abort recycling and leave ship intact.
                return (false, "Not enough storage space to refund ship cargo.", activeSlot);
            }
            // Consumes the whole stack by id, using the unit count read from the inventory
            // snapshot.
            var consumeResult = await _inventoryService.ConsumeStackByIdAsync(accountId, stack.StackId, stack.Units, Guid.NewGuid(), "RecycleShip");
            if (!consumeResult.Success)
            {
                return (false, consumeResult.Error ?? "Failed to clear ship cargo.", activeSlot);
            }
        }

        // Grant the modules
        foreach (var item in moduleCounts)
        {
            // Module names unknown to ItemDatabase are skipped without a refund or an error.
            var itemDef = ItemDatabase.GetItemByName(item.Key);
            if (itemDef is not null)
            {
                var moduleAdd = await _inventoryService.TryGrantItemToStationStoragesAsync(
                    accountId, serviceProviderId, itemDef.Id, item.Value, Guid.NewGuid(),
                    "RecycleShip");
                    
                if (!moduleAdd)
                {
                    return (false, $"Not enough storage space to refund {itemDef.Name}.", activeSlot);
                }
            }
        }

        // Destroy virtual cargo container
        var cargoDestroyResult = await _inventoryService.RemoveShipCargoStorageAsync(accountId, shipSlotId);
        if (!cargoDestroyResult.Success)
        {
            return (false, cargoDestroyResult.Error ?? "Failed to remove ship cargo.", activeSlot);
        }

        // 4. Destroy ship roster record
        roster.RemoveAll(r => r.ShipSlotId == shipSlotId);
        await _playerStateRepository.SaveShipRosterAsync(accountId, roster);

        return (true, string.Empty, activeSlot);
    }

    public async Task UpdateActiveSlotDnaAsync(Guid accountId, int activeShipSlotId, string dna)
    {
        // Non-positive slots and blank DNA are ignored without any write.
        if (activeShipSlotId <= 0 || string.IsNullOrWhiteSpace(dna))
        {
            return;
        }

        await EnsureRosterMigratedAsync(accountId);
        var roster = await _playerStateRepository.GetShipRosterAsync(accountId);
        // Stores the DNA exactly as given, without ResolveStartingDna, and adds a roster entry
        // when the slot has none.
        UpsertRosterDna(roster, activeShipSlotId, dna);
        await _playerStateRepository.SaveShipRosterAsync(accountId, roster);
    }

    /// <summary>
    /// Changes the list in place, either by editing the first matching record or by appending a new
    /// one. The caller is responsible for saving the roster afterwards.
    /// </summary>
    private static void UpsertRosterDna(List<AccountShipRecord> roster, int shipSlotId, string dna)
    {
        var existing = roster.FirstOrDefault(r => r.ShipSlotId == shipSlotId);
        if (existing is not null)
        {
            existing.ShipVisualDna = dna;
            return;
        }

        roster.Add(new AccountShipRecord { ShipSlotId = shipSlotId, ShipVisualDna = dna });
    }

    private static AccountShipSummary ToSummary(AccountShipRecord record, int activeShipSlotId)
    {
        // The display name is decoded from normalized DNA, so blank or legacy values still yield a
        // name.
        var dna = ShipVisualDNA.ResolveStartingDna(record.ShipVisualDna);
        return new AccountShipSummary
        {
            ShipSlotId = record.ShipSlotId,
            DisplayName = ShipVisualDNA.GetDisplayName(dna),
            IsActive = record.ShipSlotId == activeShipSlotId,
            ModuleEditReadyAtUtcTicks = record.ModuleEditReadyAtUtcTicks
        };
    }



    /// <summary>Consumes stock inventory (buying any shortfall), buys store items, then marks the ship as edit-locked for the craft time.</summary>
    public async Task<(bool Success, string Error, long ReadyAtUtcTicks, int CreditsSpent)> ApplyModuleEditAsync(
        Guid accountId,
        ApplyShipModuleEditRequestPacket? packet,
        IInventoryService inventoryService,
        StorePurchaseService storePurchaseService)
    {
        // The passed inventoryService and storePurchaseService do all consumption and purchasing
        // here, not the injected field.
        if (packet is null)
        {
            return (false, "Invalid request.", 0, 0);
        }

        await EnsureRosterMigratedAsync(accountId);
        var state = await _playerStateRepository.LoadAsync(accountId);
        if (state is null)
        {
            return (false, "Player state not found.", 0, 0);
        }

        var roster = await _playerStateRepository.GetShipRosterAsync(accountId);
        var target = roster.FirstOrDefault(r => r.ShipSlotId == packet.ShipSlotId);
        if (target is null)
        {
            return (false, "Ship not found.", 0, 0);
        }

        // A ready time still in the future blocks the edit. Zero means no lock, and a past time
        // means the lock has expired.
        if (target.ModuleEditReadyAtUtcTicks > 0 && target.ModuleEditReadyAtUtcTicks > DateTime.UtcNow.Ticks)
        {
            return (false, "Ship is still being fitted — wait for the timer to expire.", 0, 0);
        }

        var creditsSpent = 0;
        // Command ids below are MD5 hashes of strings built from this root. MD5 yields 16 bytes,
        // exactly what the Guid constructor needs. Resending the same RequestId reproduces the
        // same ids. A missing RequestId gets a random root, so those ids do not repeat.
        var requestRoot = packet.RequestId ?? Guid.NewGuid().ToString();
        var stockIds = packet.StockDefinitionIds ?? new List<int>();
        var stockQty = packet.StockQuantities ?? new List<int>();
        var stockStorageIds = packet.StockStorageIds ?? new List<string>();
        StoreCatalogResponse? autoPurchaseCatalog = null;

        // 1. Consume stock items, buying any shortfall from the store when one is given
        for (var i = 0; i < stockIds.Count; i++)
        {
            var defId = stockIds[i];
            // The three stock lists are matched by index. A missing quantity defaults to 1, and a
            // missing or unparsable storage id falls back to the account's first storage.
            var qty = i < stockQty.Count ? stockQty[i] : 1;
            Guid sid;
            if (!Guid.TryParse(i < stockStorageIds.Count ? stockStorageIds[i] : string.Empty, out sid))
            {
                var storages = await inventoryService.GetStoragesAsync(accountId);
                sid = storages?.FirstOrDefault()?.StorageId ?? Guid.Empty;
            }
            // Reached when the account has no storages, or when the chosen storage id parses to an
            // empty Guid.
            if (sid == Guid.Empty)
            {
                return (false, "No valid storage found for a Stock item.", 0, 0);
            }
            using var md5 = MD5.Create();
            var commandId = new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes($"{requestRoot}:stock:{i}")));
            // A result marked WasAlreadyApplied counts as success here and in the final check, so
            // a replayed request does not consume items twice.
            var consume = await inventoryService.ConsumeItemAsync(accountId, sid, defId, qty, commandId, "ShipModuleEdit");
            // The store fallback runs only after a real failure, and only when the packet names a
            // service provider.
            if (!consume.Success && !consume.WasAlreadyApplied && !string.IsNullOrEmpty(packet.ServiceProviderId))
            {
                var inventory = await inventoryService.GetInventoryAsync(accountId);
                var owned = inventory.Where(s => s.DefinitionId == defId).Sum(s => s.Units);
                // Owned units are summed across every storage. For example, quantity 5 with 2
                // owned gives a shortfall of 3; with 5 or more owned, nothing is bought.
                var shortfall = Math.Max(0, qty - owned);
                if (shortfall > 0)
                {
                    using var purchaseMd5 = MD5.Create();
                    var purchaseCommandId = new Guid(purchaseMd5.ComputeHash(System.Text.Encoding.UTF8.GetBytes($"{requestRoot}:autopurchase:{i}:{defId}")));
                    var purchase = await storePurchaseService.PurchaseAsync(accountId, packet.ServiceProviderId, defId, shortfall, purchaseCommandId);
                    if (purchase.Success)
                    {
                        // The catalog is fetched at most once per request and reused for every
                        // later shortfall.
                        autoPurchaseCatalog ??= await storePurchaseService.GetCatalogAsync(packet.ServiceProviderId);
                        var listing = autoPurchaseCatalog?.Listings?.FirstOrDefault(l => l.DefinitionId == defId);
                        if (listing is not null)
                        {
                            var listingBatchSize = listing.Units > 0 ? listing.Units : 1;
                            // Cost is counted in whole listing batches, rounded up. A shortfall of
                            // 3 with batch size 2 gives 2 batches. If the listing is not in the
                            // catalog, nothing is added.
                            creditsSpent += listing.PriceCredits * (int)Math.Ceiling((double)shortfall / listingBatchSize);
                        }

                        var refreshed = await inventoryService.GetInventoryAsync(accountId);
                        var remaining = qty;
                        var consumeIndex = 0;
                        // After the purchase, the full quantity is taken from any storage, largest
                        // stacks first. Each take gets its own derived command id.
                        foreach (var stack in refreshed.Where(s => s.DefinitionId == defId && s.Units > 0).OrderByDescending(s => s.Units))
                        {
                            if (remaining <= 0)
                            {
                                break;
                            }

                            var take = Math.Min(remaining, stack.Units);
                            using var stackMd5 = MD5.Create();
                            var stackCommandId = new Guid(stackMd5.ComputeHash(System.Text.Encoding.UTF8.GetBytes($"{requestRoot}:stock:{i}:cs:{consumeIndex++}")));
                            var stackConsume = await inventoryService.ConsumeStackByIdAsync(accountId, stack.StackId, take, stackCommandId, "ShipModuleEdit");
                            if (stackConsume.Success || stackConsume.WasAlreadyApplied)
                            {
                                remaining -= take;
                            }
                        }

                        // The original failed result is replaced, so success now depends only on
                        // whether every requested unit was consumed.
                        consume = remaining > 0
                            ? InventoryResult.Fail("Not enough items after purchase.")
                            : InventoryResult.Ok();
                    }
                }
            }
            if (!consume.Success && !consume.WasAlreadyApplied)
            {
                return (false, $"Failed to consume {defId}: {consume.Error}", 0, 0);
            }
        }

        // 2. Purchase the store items selected for the edit.
        var storeIds = packet.StoreDefinitionIds ?? new List<int>();
        var storeQty = packet.StoreQuantities ?? new List<int>();
        // Store purchases use the same index matching. A missing quantity defaults to 1, and a
        // null provider becomes an empty string.
        if (storeIds.Count > 0)
        {
            var catalog = await storePurchaseService.GetCatalogAsync(packet.ServiceProviderId ?? string.Empty);
            for (var i = 0; i < storeIds.Count; i++)
            {
                var defId = storeIds[i];
                var qty = i < storeQty.Count ? storeQty[i] : 1;

                var def = catalog?.Listings?.FirstOrDefault(l => l.DefinitionId == defId);
                if (def is not null)
                {
                    var batchSize = def.Units > 0 ? def.Units : 1;
                    // Credits use integer division. Quantity 5 with batch size 2 adds 2 × price,
                    // and quantity 1 with batch size 2 adds nothing.
                    var batches = qty / batchSize;
                    creditsSpent += def.PriceCredits * batches;
                }
                
                using var md5 = MD5.Create();
                var commandId = new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes($"{requestRoot}:store:{i}")));

                // The full quantity is sent to PurchaseAsync. The first failed purchase ends the
                // edit, but items consumed or bought earlier in this request stay as they are.
                var buy = await storePurchaseService.PurchaseAsync(accountId, packet.ServiceProviderId ?? string.Empty, defId, qty, commandId);
                if (!buy.Success)
                {
                    return (false, $"Failed to purchase {defId}: {buy.Error}", 0, 0);
                }
            }
        }

        // 3. Compute craft duration lock
        var craftDef = packet.CraftDefinitionIds ?? new List<int>();
        long totalCraftDurationMs = 0;
        // Durations of all craft ids are added together. Duplicate ids each add their duration
        // again.
        foreach (var defId in craftDef)
        {
            var @item = ItemDatabase.GetItem(defId);
            totalCraftDurationMs += CraftingConstants.GetCraftDurationMs(@item);
        }

        long lockedUntilTicks = 0;
        if (totalCraftDurationMs > 0)
        {
            // Milliseconds become ticks at 10,000 per ms. For example, 30,000 ms locks the ship
            // for 300,000,000 ticks from now. A total of zero leaves the lock at 0, meaning
            // unlocked.
            lockedUntilTicks = DateTime.UtcNow.Ticks + (totalCraftDurationMs * TimeSpan.TicksPerMillisecond);
        }

        // A blank FinalShipDna keeps the current layout. Otherwise the packet's DNA is stored as
        // sent, without normalization.
        target.ShipVisualDna = string.IsNullOrWhiteSpace(packet.FinalShipDna) ? target.ShipVisualDna : packet.FinalShipDna;
        target.ModuleEditReadyAtUtcTicks = lockedUntilTicks;

        await _playerStateRepository.SaveShipRosterAsync(accountId, roster);
        
        // CRITICAL: if this is the active ship's slot on the player state, also update that specific column.
        var activeSlot = state.ActiveShipId > 0 ? state.ActiveShipId : 1;
        // The visuals column changes only when the edited ship is the active one and a new layout
        // was sent. This keeps the session DNA matched to the roster.
        if (packet.ShipSlotId == activeSlot && !string.IsNullOrWhiteSpace(packet.FinalShipDna))
        {
            await _playerStateRepository.SaveShipVisualsAsync(accountId, packet.FinalShipDna);
        }

        return (true, string.Empty, lockedUntilTicks, creditsSpent);
    }
}
