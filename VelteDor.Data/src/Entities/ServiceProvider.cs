/*
 * Service location keyed by a string id, with an optional owner account, a sector, a position plus
 * cell coordinates and a service radius.
 */
namespace VelteDor.Data.Entities;

public class ServiceProvider
{
    public string ServiceProviderId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = "Unknown Service";
    public Guid? OwnerAccountId { get; set; }
    public int SectorId { get; set; } = 1;
    public float PosX { get; set; }
    public float PosY { get; set; }
    public float PosZ { get; set; }
    public long CellX { get; set; }
    public long CellY { get; set; }
    public long CellZ { get; set; }

    public float ServiceRadius { get; set; } = 50.0f;
    /// <summary>
    /// Both JSON text columns default to an empty array when not set.
    /// </summary>
    public string ServicesJson { get; set; } = "[]";

    public string StoreCatalogJson { get; set; } = "[]";

    public DateTime CreatedAt { get; set; }

    public Account? Owner { get; set; }
    public ICollection<StorageContainer> StorageContainers { get; set; } = new List<StorageContainer>();
}
