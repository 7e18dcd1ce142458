using MessagePack;

namespace VelteDor.Shared.Items;

/// <summary>One stack of an item in a storage, as sent to the client (the database row is Data's InventoryStack).</summary>
[MessagePackObject]
public class ItemInstance
{
    [Key(0)] public string InstanceId { get; set; } = string.Empty;
    [Key(1)] public int DefinitionId { get; set; }
    [Key(2)] public int Quantity { get; set; }
    [Key(3)] public string StorageId { get; set; } = string.Empty;
    [Key(4)] public string MetaTag { get; set; } = string.Empty;
    [Key(5)] public Dictionary<string, string> CustomData { get; set; } = new();
}
