using MessagePack;

namespace VelteDor.Shared.Items;

/// <summary>
/// One entry of the item catalogue as both sides see it (the database row lives in Data).
/// Sent in item lists, so it is a wire type: append keys, never renumber.
/// </summary>
[MessagePackObject]
public class ItemDefinition
{
    [Key(0)] public int Id { get; set; }
    [Key(1)] public string Name { get; set; } = string.Empty;
    [Key(2)] public ItemType Type { get; set; }
    [Key(3)] public ItemSubtype[] Subtypes { get; set; } = System.Array.Empty<ItemSubtype>();
    /// <summary>Largest stack; 0 or less means no limit.</summary>
    [Key(4)] public int MaxStack { get; set; }
    [Key(5)] public int VolumePerUnit { get; set; }
    /// <summary>Crafting time in seconds.</summary>
    [Key(6)] public float CraftingTime { get; set; }
    [Key(7)] public string Description { get; set; } = string.Empty;
    /// <summary>Null for items that are not modules.</summary>
    [Key(8)] public ModuleStats? ModuleStats { get; set; }

    public bool HasSubtype(ItemSubtype subtype) => System.Array.IndexOf(Subtypes, subtype) >= 0;
}
