namespace VelteDor.Data.Entities;

/// <summary>
/// A storage container owned by an account, holding inventory stacks.
/// </summary>
public class StorageContainer
{
    public Guid StorageId { get; set; }
    public Guid OwnerAccountId { get; set; }

    /// <summary>
    /// Defaults to the "SP0000001" provider id.
    /// </summary>
    public string ServiceProviderId { get; set; } = "SP0000001";

    public string DisplayName { get; set; } = "Storage";

    /// <summary>
    /// Cargo capacity in volumetric units.
    /// </summary>
    public double Capacity { get; set; } = 40.0;

    /// <summary>
    /// Used volume should stay within Capacity.
    /// </summary>
    public double UsedVolume { get; set; }
    /// <summary>
    /// Version counter held on the row.
    /// </summary>
    public long Version { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool IsDefault { get; set; }

    /// <summary>
    /// Non-null when the container belongs to a ship slot.
    /// </summary>
    public int? ShipSlotId { get; set; }

    /// <summary>
    /// City device fields are null for containers outside a city.
    /// </summary>
    public string? CityDevice { get; set; }

    public string? CityDeviceKey { get; set; }

    /// <summary>
    /// Item-type affinity for this storage row, or <c>NULL</c> for the
    /// catch-all default.
    /// </summary>
    public string? AllowedItemType { get; set; }

    /// <summary>
    /// Ordinal slot of the city tank this row is pinned to.
    /// <c>NULL</c> = unclaimed.
    /// </summary>
    public int? TankOrdinal { get; set; }

    public Account Owner { get; set; } = null!;
    public ServiceProvider? Provider { get; set; }
    public ICollection<InventoryStack> Stacks { get; set; } = new List<InventoryStack>();
}
