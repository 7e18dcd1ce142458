using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>Transfer stacks between the ship's cargo hold and a city structure's storage.</summary>
[MessagePackObject]
public class DeliveryRequest
{
    /// <summary>DeviceKey sentinel for the player's own ship (cargo or structure leg).</summary>
    public const string ShipDeviceKey = "SHIP";
    /// <summary>
    /// A DeviceKey of "SHIP" stands for the player's ship, so no real storage id may equal that
    /// string.
    /// </summary>
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    [Key(1)] public string DroneStackId { get; set; } = string.Empty;
    [Key(2)] public string DeviceKey { get; set; } = string.Empty; // device storage id, or ShipDeviceKey
    [Key(3)] public int CityId { get; set; }
    /// <summary>
    /// An empty StackId together with Units 0 moves the whole stack; a positive Units value moves a
    /// partial amount.
    /// </summary>
    [Key(4)] public string StackId { get; set; } = string.Empty;   // "" = whole stack
    [Key(5)] public bool ToCargo { get; set; }                     // true = into cargo, else out of cargo
    [Key(6)] public int Units { get; set; }                        // 0 = whole amount
}

[MessagePackObject]
public class DeliveryResponse
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    [Key(1)] public bool Success { get; set; }
    [Key(2)] public string Message { get; set; } = string.Empty;
    [Key(3)] public string DeviceKey { get; set; } = string.Empty;
    [Key(4)] public string DeviceName { get; set; } = string.Empty;
    /// <summary>
    /// Both stores come back after every move so the client can redraw both panes from one reply.
    /// </summary>
    [Key(5)] public string CargoStorageId { get; set; } = string.Empty;
    [Key(6)] public double CargoCapacity { get; set; }
    [Key(7)] public double CargoUsed { get; set; }
    [Key(8)] public string StructStorageId { get; set; } = string.Empty;
    [Key(9)] public double StructCapacity { get; set; }
    [Key(10)] public double StructUsed { get; set; }
    // Parallel-array contents snapshots of BOTH stores.
    [Key(11)] public string[] CargoStackIds { get; set; } = System.Array.Empty<string>();
    /// <summary>
    /// The Cargo arrays are parallel to CargoStackIds, and the Struct arrays to StructStackIds.
    /// </summary>
    [Key(12)] public int[] CargoDefinitionIds { get; set; } = System.Array.Empty<int>();
    [Key(13)] public int[] CargoUnits { get; set; } = System.Array.Empty<int>();
    [Key(14)] public string[] StructStackIds { get; set; } = System.Array.Empty<string>();
    [Key(15)] public int[] StructDefinitionIds { get; set; } = System.Array.Empty<int>();
    [Key(16)] public int[] StructUnits { get; set; } = System.Array.Empty<int>();
}
