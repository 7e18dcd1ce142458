using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

[MessagePackObject]
public class PlatformShipRequestPacket
{
    /// <summary>
    /// RequestId, Action and ExpositorKey come back in PlatformShipResponsePacket, so the client
    /// can match a reply to the request it sent.
    /// </summary>
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    /// <summary>
    /// Action is a bare int, so client and server must agree on what each number means.
    /// </summary>
    [Key(1)] public int Action { get; set; }
    [Key(2)] public string ExpositorKey { get; set; } = string.Empty;
    [Key(3)] public int DefinitionId { get; set; }
    [Key(4)] public string StackId { get; set; } = string.Empty;
    [Key(5)] public string ShipName { get; set; } = string.Empty;
    [Key(6)] public int ShipSlotId { get; set; }
}

[MessagePackObject]
public class PlatformShipResponsePacket
{
    [Key(0)] public string RequestId { get; set; } = string.Empty;
    [Key(1)] public bool Success { get; set; }
    [Key(2)] public string Error { get; set; } = string.Empty;
    [Key(3)] public int Action { get; set; }
    [Key(4)] public string ExpositorKey { get; set; } = string.Empty;
    [Key(5)] public int ShipSlotId { get; set; }
    [Key(6)] public string ShipName { get; set; } = string.Empty;
    [Key(7)] public int HologramCount { get; set; }
    [Key(8)] public bool Drivable { get; set; } // True if the player can pilot (sit in) it.
    [Key(9)] public List<int> CockpitDefinitionIds { get; set; } = new(); // Owned cockpit models eligible to mount.
    [Key(10)] public List<int> InstallDefinitionIds { get; set; } = new(); // Owned support modules eligible to install.
    [Key(11)] public List<string> BlueprintStackIds { get; set; } = new(); // Owned blueprints, index-aligned with BlueprintNames.
    [Key(12)] public List<string> BlueprintNames { get; set; } = new();
    [Key(13)] public List<int> StoredShipSlotIds { get; set; } = new(); // Ships stored on this platform, index-aligned with the two below.
    [Key(14)] public List<string> StoredShipNames { get; set; } = new();
    [Key(15)] public List<int> StoredShipHolograms { get; set; } = new();
}
