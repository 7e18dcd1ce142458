using MessagePack;

namespace VelteDor.Shared.Protocol.Messages;

// Client -> Server: interact with a loot box.
[MessagePackObject]
public class LootBoxInteractRequest
{
    [Key(0)] public uint RequestId { get; set; }
    [Key(1)] public int LootBoxEntityId { get; set; }
    [Key(2)] public bool LootAll { get; set; } = true; // Default to true (Take All).
    [Key(3)] public int DefinitionId { get; set; } // Specific ID if LootAll is false.
    /// <summary>
    /// StackIndex defaults to -1, which is no valid list index, so a request that never sets it
    /// names no stack.
    /// </summary>
    [Key(4)] public int StackIndex { get; set; } = -1;
}
