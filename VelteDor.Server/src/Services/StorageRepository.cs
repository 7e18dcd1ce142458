/*
 * Keeps item stacks in memory, one list per storage id, along with maps from storage to owner,
 * from account to active storage and from ship to its storage ids. Every add that respects
 * stacking goes through AddItemWithSplit, which first tops up matching stacks and then opens new
 * stacks until the storage holds DEFAULT_CAPACITY entries. AddItemToPlayer and MoveItem pass any
 * leftover on: to the ship's other storages, or back to the source. Each storage's list is used as
 * its own lock. Owner-based lookups and consumption scan _ownerMap, which CreateNewStorage (with
 * an owner) and SetStateFromPersistence fill.
 */
using System.Collections.Concurrent;
using VelteDor.Shared.Items;

namespace VelteDor.Server.Services;

public class StorageRepository
{
    // StorageId -> Items in that storage
    private readonly ConcurrentDictionary<string, List<ItemInstance>> _storageMap = new();
    
    // StorageId -> OwnerId (For reverse lookup if needed)
    private readonly ConcurrentDictionary<string, string> _ownerMap = new();

    // Player -> Active Storage
    public readonly ConcurrentDictionary<string, string> PlayerActiveStorage = new(); // AccountId -> StorageId
    // Ship -> Storages
    public readonly ConcurrentDictionary<string, List<string>> ShipStorageMap = new(); // ShipId -> List<StorageId>
    
    // Display Names
    public readonly ConcurrentDictionary<string, string> StorageNames = new(); // StorageId -> Name

    /// <summary>
    /// Counts list entries (stacks), not units: with a MaxStack of 10, one storage holds at most
    /// 400 units of a definition.
    /// </summary>
    public const int DEFAULT_CAPACITY = 40; // Max 40 stacks per storage

    public string GenerateStorageId()
    {
        // The "N" format gives 32 hex digits with no dashes, and only the first 16 are kept, so an
        // id looks like "ST-" plus 16 uppercase hex characters.
        return $"ST-{Guid.NewGuid().ToString("N").Substring(0, 16).ToUpper()}";
    }

    public string CreateNewStorage(string ownerId = null)
    {
        string id = GenerateStorageId();
        _storageMap.TryAdd(id, new List<ItemInstance>());

        // Storages created without an owner never show up in GetItemsForOwner, HasItem or the
        // consume methods.
        if (ownerId != null)
        {
            _ownerMap.TryAdd(id, ownerId);
        }

        Console.WriteLine($"[StorageRepository] Created new Storage: {id} for Owner: {ownerId ?? "None"}");
        return id;
    }

    /// <summary>
    /// Returns the live list, not a copy. An unknown id yields a fresh list that is not stored, so
    /// adding to it changes nothing.
    /// </summary>
    public List<ItemInstance> GetItems(string storageId)
    {
        if (_storageMap.TryGetValue(storageId, out var items))
        {
            return items;
        }
        return new List<ItemInstance>();
    }

    /// <summary>
    /// Appends as is, with no merging and no capacity check. An unknown storage id is silently
    /// ignored.
    /// </summary>
    public void AddItem(string storageId, ItemInstance item)
    {
        if (_storageMap.TryGetValue(storageId, out var items))
        {
            lock (items)
            {
                items.Add(item);
            }
        }
    }

    public bool AddItemToPlayer(string accountId, ItemInstance item, out string assignedStorageId)
    {
        assignedStorageId = string.Empty;
        // Kept because AddItemWithSplit lowers item.Quantity in place, so the original amount is
        // needed later to tell a partial add from nothing added.
        int originalQty = item.Quantity;

        // 1. Try Active Storage
        if (!PlayerActiveStorage.TryGetValue(accountId, out string? activeId))
        {
            // The account's first add creates a storage owned by it and makes that storage active.
            activeId = CreateNewStorage(accountId);
            PlayerActiveStorage[accountId] = activeId;
        }

        ItemInstance? remainder = AddItemWithSplit(activeId!, item);
        assignedStorageId = activeId;

        if (remainder == null || remainder.Quantity == 0)
        {
            return true;
        }

        item = remainder;

        // 2. Try Other Storages in Active Ship
        List<string> shipStorages = null;
        // Uses the first ship list found that contains the active storage. ConcurrentDictionary
        // has no set enumeration order, so if several lists contain it, which one is used is not
        // fixed.
        foreach (var kvp in ShipStorageMap)
        {
            if (kvp.Value.Contains(activeId))
            {
                shipStorages = kvp.Value;
                break;
            }
        }

        if (shipStorages != null)
        {
            for (int i = 0; i < shipStorages.Count; i++)
            {
                string sId = shipStorages[i];
                if (sId == activeId) continue;

                remainder = AddItemWithSplit(sId, item);
                if (remainder == null || remainder.Quantity == 0)
                {
                    // Makes the storage that took the last units the active one, so the next add
                    // starts there.
                    PlayerActiveStorage[accountId] = sId; // Auto-switch active
                    assignedStorageId = sId;
                    return true;
                }
                item = remainder;
            }
        }

        // If we reached here, inventory is full.
        if (item.Quantity < originalQty)
        {
            // Partial add
            Console.WriteLine($"[Storage] Inventory Overflow partial add. Lost {item.Quantity} items.");
            // Example: 50 requested, 30 placed and 20 left gives 20 < 50, so this returns true and
            // the 20 leftover units are not stored anywhere.
            return true; // Return true because we added a partial stack
        }
        else
        {
            // Nothing added
            Console.WriteLine($"[Storage] Inventory FULL for Account {accountId}. Dumped item.");
            return false; // Fully full
        }
    }

    public bool MoveItem(string sourceStorageId, string targetStorageId, string itemInstanceId)
    {
        // Returns false for the same storage on both sides, an unknown storage, or an instance
        // missing from the source.
        if (sourceStorageId == targetStorageId) return false;
        
        if (!_storageMap.TryGetValue(sourceStorageId, out var sourceItems)) return false;
        if (!_storageMap.TryGetValue(targetStorageId, out var targetItems)) return false;

        ItemInstance? itemToMove = null;

        lock (sourceItems)
        {
            int index = sourceItems.FindIndex(x => x.InstanceId == itemInstanceId);
            if (index == -1) return false;
            
            itemToMove = sourceItems[index];
            // The source lock is released before the target is locked, so this method never holds
            // two list locks at once.
            sourceItems.RemoveAt(index);
        }

        if (itemToMove == null) return false;
        // The moved instance itself is never put in the target. Its units go into existing or new
        // stacks with new InstanceIds, and the instance survives only as the returned remainder.
        itemToMove.StorageId = targetStorageId;

        // Add to target via Split Logic
        ItemInstance? remainder = AddItemWithSplit(targetStorageId, itemToMove);

        // If target full, return remainder to source
        if (remainder != null && remainder.Quantity > 0)
        {
            Console.WriteLine($"[Storage] Move overflow! Returning {remainder.Quantity} to source {sourceStorageId}");
            remainder.StorageId = sourceStorageId;
            // The remainder goes back through AddItem, so it keeps its InstanceId and is appended
            // without merging or any capacity check.
            AddItem(sourceStorageId, remainder);
            return true; 
        }

        return true;
    }

    /// <summary>
    /// Core logic: Fills stacks first, then creates new stacks up to Capacity.
    /// Returns leftover item if Capacity reached.
    /// </summary>
    private ItemInstance? AddItemWithSplit(string storageId, ItemInstance item)
    {
        // For an unknown storage the whole item is returned unchanged, which callers treat as
        // nothing placed.
        if (!_storageMap.TryGetValue(storageId, out var items)) return item;

        var def = ItemDatabase.GetItem(item.DefinitionId);
        // A definition missing from ItemDatabase is treated as unstackable, so every unit takes
        // its own stack.
        int maxStack = def?.MaxStack ?? 1;

        lock (items)
        {
            // 1. Fill existing stacks
            foreach (var existing in items)
            {
                if (existing.DefinitionId == item.DefinitionId && existing.Quantity < maxStack)
                {
                    int space = maxStack - existing.Quantity;
                    // Example: maxStack 20, an existing stack at 15 and an incoming 12 gives space
                    // 5, so the stack becomes 20 and 7 units carry on.
                    int toAdd = Math.Min(space, item.Quantity);
                    
                    existing.Quantity += toAdd;
                    item.Quantity -= toAdd;

                    if (item.Quantity <= 0) return null; // All added
                }
            }

            // 2. Create new stacks if space available
            while (item.Quantity > 0 && items.Count < DEFAULT_CAPACITY)
            {
                // Example: 45 units, maxStack 20 and 38 stacks add stacks of 20 and 20, reach 40,
                // and return the item with 5 units left.
                int toTake = Math.Min(item.Quantity, maxStack);
                
                // Each new stack gets its own copy of CustomData, so later edits to one stack's
                // metadata do not affect the others.
                var newItem = new ItemInstance
                {
                    InstanceId = Guid.NewGuid().ToString(),
                    DefinitionId = item.DefinitionId,
                    Quantity = toTake,
                    StorageId = storageId,
                    CustomData = new Dictionary<string, string>(item.CustomData) // Copy metadata
                };
                items.Add(newItem);
                
                item.Quantity -= toTake;
            }
        }

        // If item.Quantity > 0, storage is full
        return item.Quantity > 0 ? item : null;
    }

    /// <summary>
    /// Builds a new list, but its entries are the stored ItemInstance objects themselves, which is
    /// how ConsumeItem and ConsumeItemByDefinition change storage through it.
    /// </summary>
    public List<ItemInstance> GetItemsForOwner(string ownerId)
    {
        // Look for storages owned by this player.
        var result = new List<ItemInstance>();
        foreach (var kvp in _ownerMap)
        {
            if (kvp.Value == ownerId)
            {
                if (_storageMap.TryGetValue(kvp.Key, out var items))
                {
                    lock (items)
                    {
                        result.AddRange(items);
                    }
                }
            }
        }
        return result;
    }

    public void SetStateFromPersistence(string accountId, string? activeStorageId, Dictionary<string, List<string>> shipMap, List<ItemInstance> items)
    {
        // Empties the account's storage lists but keeps their entries in both maps, then rebuilds
        // them from the loaded items.
        ClearOwnerItems(accountId);

        if (!string.IsNullOrEmpty(activeStorageId))
        {
            PlayerActiveStorage[accountId] = activeStorageId;
        }

        foreach (var kvp in shipMap)
        {
            // Ship entries are overwritten key by key. Ships not in shipMap keep their existing
            // lists.
            ShipStorageMap[kvp.Key] = kvp.Value;
        }

        // Recreate storage buckets from the loaded items
        foreach (var item in items)
        {
            // Loaded items with no StorageId are dropped.
            if (!string.IsNullOrEmpty(item.StorageId))
            {
                if (!_storageMap.ContainsKey(item.StorageId))
                {
                    _storageMap[item.StorageId] = new List<ItemInstance>();
                    _ownerMap[item.StorageId] = accountId; // Assume owner is this account for all its items
                }
                else
                {
                    // Any storage named by a loaded item becomes owned by this account, even if
                    // another owner was recorded for it.
                    _ownerMap[item.StorageId] = accountId;
                }
                // AddItem is used instead of the split logic, so stacks keep the ids and
                // quantities they were saved with.
                AddItem(item.StorageId, item);
            }
        }
    }

    private void ClearOwnerItems(string ownerId)
    {
        foreach (var kvp in _ownerMap)
        {
            if (kvp.Value == ownerId)
            {
                if (_storageMap.TryGetValue(kvp.Key, out var items))
                {
                    lock (items) { items.Clear(); }
                }
            }
        }
    }

    /// <summary>
    /// Adds up quantities across all of the owner's storages and returns as soon as the total
    /// reaches the request. With no matching stack it returns false, even for a quantity of 0.
    /// </summary>
    public bool HasItem(string accountId, int itemDefId, int quantity)
    {
        var allItems = GetItemsForOwner(accountId);
        int total = 0;
        foreach (var item in allItems)
        {
            if (item.DefinitionId == itemDefId)
            {
                total += item.Quantity;
                if (total >= quantity) return true;
            }
        }
        return false;
    }

    public bool ConsumeItem(string accountId, string itemInstanceId, int quantity)
    {
        var allItems = GetItemsForOwner(accountId);
        var item = allItems.Find(x => x.InstanceId == itemInstanceId);
        if (item == null) return false;

        if (!_storageMap.TryGetValue(item.StorageId, out var items)) return false;

        lock (items)
        {
            // An insufficient stack fails without changing anything. An exact match removes the
            // stack from its list.
            if (item.Quantity < quantity) return false;

            item.Quantity -= quantity;
            if (item.Quantity <= 0)
            {
                items.Remove(item);
            }
        }
        return true;
    }

    /// <summary>
    /// Takes from matching stacks in the order GetItemsForOwner yields them: owner-map enumeration
    /// order, then list order within each storage.
    /// </summary>
    public bool ConsumeItemByDefinition(string accountId, int itemDefId, int quantity)
    {
        // Standard FIFO consumption
        if (!HasItem(accountId, itemDefId, quantity)) return false;

        var allItems = GetItemsForOwner(accountId);
        int remaining = quantity;

        var matches = allItems.FindAll(x => x.DefinitionId == itemDefId);
        foreach (var match in matches)
        {
            if (remaining <= 0) break;
            
            if (_storageMap.TryGetValue(match.StorageId, out var items))
            {
                lock (items)
                {
                    if (match.Quantity <= 0) continue; // Defensive

                    int consume = Math.Min(remaining, match.Quantity);
                    match.Quantity -= consume;
                    remaining -= consume;

                    if (match.Quantity <= 0)
                    {
                        items.Remove(match);
                    }
                }
            }
        }

        // HasItem and this loop are separate passes, so the result is true only when the loop
        // itself consumed the full amount.
        return remaining == 0;
    }
}
