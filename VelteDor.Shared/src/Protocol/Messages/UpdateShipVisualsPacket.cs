using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

/// <summary>Server→clients burst-relay packet informing observers of another player's
/// ship DNA so the corresponding remote ship can be assembled locally. Sent once per
/// install/uninstall, relayed to all connected clients bypassing damage/shield gates
/// (same pattern as SyncItemRelationshipsPacket).</summary>
[MessagePackObject]
public class UpdateShipVisualsPacket
{
    [Key(0)] public int    EntityId { get; set; }         // server-authoritative player EntityId
    [Key(1)] public string DnaString { get; set; } = string.Empty;
    /// <summary>
    /// Timestamp is a public field, not a property. MessagePack still writes it under Key 2 like
    /// the properties.
    /// </summary>
    [Key(2)] public long   Timestamp;        // for ordering / tie-breaking
    /// <summary>Character prefix + name for remote ship label (same source as player Entity.Name).</summary>
    [Key(3)] public string PlayerDisplayName { get; set; } = string.Empty;
}
