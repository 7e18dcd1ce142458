namespace VelteDor.Data.Entities;

/// <summary>
/// Units of one item definition held inside one storage container.
/// </summary>
public class InventoryStack
{
    public Guid StackId { get; set; }
    public Guid StorageId { get; set; }
    public int DefinitionId { get; set; }
    public int Units { get; set; }

    /// <summary>
    /// Defaults to empty rather than null.
    /// </summary>
    public string MetaTag { get; set; } = string.Empty;

    /// <summary>
    /// Per-stack state for items with custom payloads (e.g. exact DNA).
    /// NULL for items whose behaviour is fully defined by <see cref="DefinitionId"/>.
    /// </summary>
    public string? CustomData { get; set; }

    public StorageContainer Storage { get; set; } = null!;
    /// <summary>
    /// Required navigations; null! only quiets the compiler.
    /// </summary>
    public ItemDefinition Definition { get; set; } = null!;
}
