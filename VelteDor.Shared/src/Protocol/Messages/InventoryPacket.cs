/*
 * Holds the inventory messages. A slot asks for a storage id and gets it back under the same
 * SlotIndex. A move request names the item, source, target and unit count, and a result reports
 * units moved against units requested. The snapshot's dictionaries are all keyed by storage id, so
 * one id looks up its name, provider, capacity, used volume and ship slot.
 */
using MessagePack;
using VelteDor.Shared.Items;

namespace VelteDor.Shared.Protocol.Messages;

[MessagePackObject]
public class RequestStorageId
{
    [Key(0)] public int SlotIndex { get; set; }
    [Key(1)] public long ClientTimeMsUtc { get; set; }
}

// Server reply to RequestStorageId.
[MessagePackObject]
public class StorageIdAssigned
{
    [Key(0)] public int SlotIndex { get; set; }
    [Key(1)] public string StorageId { get; set; } = string.Empty;
    [Key(2)] public long ServerTimeMsUtc { get; set; }
}

[MessagePackObject]
public class InventoryMovePacket
{
    [Key(0)] public string ItemInstanceId { get; set; } = string.Empty;

    [Key(1)] public string TargetStorageId { get; set; } = string.Empty;

    [Key(2)] public string SourceStorageId { get; set; } = string.Empty;

    /// <summary>
    /// The request id is a Guid here but a string in InventoryMoveResult, so matching a result to
    /// its move needs a text conversion.
    /// </summary>
    [Key(3)] public Guid RequestId { get; set; }

    // Units (volume) to move.
    [Key(4)] public int Units { get; set; }
}

[MessagePackObject]
public class InventoryMoveResult
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;

    [Key(1)] public int UnitsMoved { get; set; }

    [Key(2)] public int UnitsRequested { get; set; }

    [Key(3)] public string Message { get; set; } = string.Empty;
}

[MessagePackObject]
public class InventoryPacket
{
    [Key(0)] public int PlayerId { get; set; }

    [Key(1)] public List<ItemInstance> Items { get; set; } = new();

    [Key(2)] public long ServerTimeMsUtc { get; set; }

    // storage id -> display name.
    [Key(3)] public Dictionary<string, string> StorageNames { get; set; } = new();

    [Key(4)] public Dictionary<string, string> StorageProviders { get; set; } = new();

    [Key(5)] public string DefaultStorageId { get; set; } = string.Empty;

    // storage id -> total volume.
    [Key(6)] public Dictionary<string, float> StorageCapacities { get; set; } = new();

    /// <summary>
    /// Used volume is a float per storage, while move requests count whole int Units.
    /// </summary>
    [Key(7)] public Dictionary<string, float> StorageUsedVolumes { get; set; } = new();

    /// <summary>
    /// Defaults to ship slot 1, not 0.
    /// </summary>
    [Key(8)] public int ActiveShipSlotId { get; set; } = 1;

    [Key(9)] public string ActiveShipCargoStorageId { get; set; } = string.Empty;

    [Key(10)] public Dictionary<string, int> StorageShipSlotIds { get; set; } = new();

    [Key(11)] public List<string> LostShipNames { get; set; } = new();
}
