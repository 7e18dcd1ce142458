using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>
/// Client → server. Remove an installed module back into the owner's personal storage
/// at a serviced provider. The server locates the exact ship_components row by
/// provider + pose + prefab, grants its player_item, then deletes the row.
/// </summary>
[MessagePackObject]
public class UninstallModulePacket
{
    /// <summary>Grid-cell-local position of the component to remove.</summary>
    [Key(1)] public Vec3f  TargetPosition { get; set; }

    /// <summary>Grid-cell-local Euler of the component to remove (drift tolerance ~degrees).</summary>
    [Key(2)] public Vec3f  TargetRotation { get; set; }

    /// <summary>Expected prefab resource path; mismatch aborts the request.</summary>
    [Key(0)] public string PrefabName         { get; set; } = string.Empty;

    /// <summary>Provider doing the work (EntityId of any marketplace object tied to this service).</summary>
    [Key(3)] public string ServiceProviderId  { get; set; } = string.Empty;

    /// <summary>Client-generated request id; server dedups repeats within a short window.</summary>
    [Key(4)] public string RequestId          { get; set; } = string.Empty;
}
