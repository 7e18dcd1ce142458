/*
 * Reply that echoes RequestId and the box id and carries Success, an error text and the item
 * stacks. Error and Contents default to empty rather than null.
 */
using MessagePack;
using VelteDor.Shared.DropDestruction;

namespace VelteDor.Shared.Protocol.Messages;

[MessagePackObject]
public class LootBoxContentsGetResponse
{
    [Key(0)] public uint RequestId { get; set; }
    [Key(1)] public bool Success { get; set; }
    [Key(2)] public string Error { get; set; } = string.Empty;
    [Key(3)] public int LootBoxEntityId { get; set; }
    [Key(4)] public LootItemStack[] Contents { get; set; } = Array.Empty<LootItemStack>();
}
