namespace VelteDor.Data.Entities;

/// <summary>
/// Saved position, ship look and inventory blob of one account (<c>PlayerStates</c>), keyed by
/// <see cref="AccountId"/>.
/// </summary>
public class PlayerState
{
    public Guid AccountId { get; set; }

    public int SectorId { get; set; }

    /// <summary>
    /// World cell and the offset inside it.
    /// </summary>
    public long CellX { get; set; }
    public long CellY { get; set; }
    public long CellZ { get; set; }
    public float PosX { get; set; }
    public float PosY { get; set; }
    public float PosZ { get; set; }

    public float RotX { get; set; }
    public float RotY { get; set; }
    public float RotZ { get; set; }
    public float RotW { get; set; }

    public float VelX { get; set; }
    public float VelY { get; set; }
    public float VelZ { get; set; }

    public DateTime LastSavedAt { get; set; }

    /// <summary>
    /// Written together with the same flag inside <see cref="DataJson"/>.
    /// </summary>
    public bool StarterPackageClaimed { get; set; }

    /// <summary>
    /// JSON blob holding inventory, active storage and storage names.
    /// </summary>
    public string? DataJson { get; set; }

    public string? ShipVisualDNA { get; set; }
    public string? HomeServiceProviderId { get; set; }
    public int ActiveShipId { get; set; }
    public string? RocketMagazinesJson { get; set; }

    public Account Account { get; set; } = null!;
}
