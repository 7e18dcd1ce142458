using MessagePack;

namespace VelteDor.Shared.DropDestruction;

/// <summary>
/// Item stack held inside a loot container.
/// </summary>
[MessagePackObject]
public class LootItemStack
{
    /// <summary>
    /// The key numbers define the wire layout; renumbering them breaks compatibility with data
    /// already serialised.
    /// </summary>
    [Key(0)]
    public int DefinitionId { get; set; }

    [Key(1)]
    public int Units { get; set; }

    [Key(2)]
    public string MetaTag { get; set; } = string.Empty;

    [Key(3)]
    public string CustomData { get; set; } = string.Empty;
}
