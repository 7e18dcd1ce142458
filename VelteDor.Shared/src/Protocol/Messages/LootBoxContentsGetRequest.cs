/*
 * Asks for one loot box's contents; RequestId lets the reply be matched.
 */
using MessagePack;
using VelteDor.Shared.DropDestruction;

namespace VelteDor.Shared.Protocol.Messages;

[MessagePackObject]
public class LootBoxContentsGetRequest
{
    [Key(0)] public uint RequestId { get; set; }
    [Key(1)] public int LootBoxEntityId { get; set; }
}
