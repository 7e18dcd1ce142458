namespace VelteDor.Server.Services;

/// <summary>
/// A snapshot of an inventory stack returned to the client on login.
/// </summary>
public class InventoryStackDto
{
    public Guid StackId { get; set; }
    public Guid StorageId { get; set; }
    public int DefinitionId { get; set; }
    /// <summary>
    /// Unit count of the stack at login time, not a volume.
    /// </summary>
    public int Units { get; set; }
    public string? CustomData { get; set; }

    /// <summary>
    /// Defaults to empty rather than null so clients can compare tags without null checks.
    /// </summary>
    public string MetaTag { get; set; } = string.Empty;

}
