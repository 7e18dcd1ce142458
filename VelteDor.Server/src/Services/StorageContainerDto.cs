namespace VelteDor.Server.Services;

/// <summary>
/// A snapshot of a storage container returned to the client on login.
/// </summary>
public class StorageContainerDto
{
    public Guid StorageId { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Default provider id used when none is assigned.
    /// </summary>
    public string ServiceProviderId { get; set; } = "SP0000001";
    public int Capacity { get; set; }
    /// <summary>
    /// Volume in use; free space is Capacity minus this, floored at zero when summed for overflow
    /// notices.
    /// </summary>
    public int UsedVolume { get; set; }
    public bool IsDefault { get; set; }
    /// <summary>
    /// Null for storage not tied to a ship slot.
    /// </summary>
    public int? ShipSlotId { get; set; }
}
