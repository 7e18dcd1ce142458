/*
 * Asks for the item definition catalog with a client hash string; the reply gives a total count
 * and a definitions list.
 */
using MessagePack;
using VelteDor.Shared.Items;

namespace VelteDor.Shared.Protocol.Messages;

[MessagePackObject]
public class RequestItemDefinitions
{
    [Key(0)] public string ClientHash { get; set; } = "";
}

[MessagePackObject]
public class ItemDefinitionsList
{
    [Key(0)] public int TotalCount { get; set; }

    [Key(1)] public List<ItemDefinition> Items { get; set; } = new();
}
