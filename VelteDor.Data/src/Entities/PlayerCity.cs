using System.ComponentModel.DataAnnotations.Schema;

namespace VelteDor.Data.Entities;

/// <summary>
/// A player city box: placement, gravity, stored resources and station orientation.
/// </summary>
public class PlayerCity
{
    public int Id { get; set; }

    public Guid AccountId { get; set; }

    /// <summary>
    /// Sector the city sits in.
    /// </summary>
    public int SectorId { get; set; }

    /// <summary>
    /// 0 = ground-only box, &gt;= 1 = orbital station whose id is the station entity id.
    /// </summary>
    public int StationEntityId { get; set; }

    /// <summary>
    /// Account whose session currently acts on this city's box. Not persisted.
    /// </summary>
    [NotMapped]
    public Guid ActingAccountId { get; set; }

    /// <summary>Convenience accessor (read-only). <see cref="AccountId"/> for a ground-only box;
    /// otherwise <see cref="ActingAccountId"/>.</summary>
    [NotMapped]
    public Guid BoxOwnerId => StationEntityId <= 0 ? AccountId : ActingAccountId;

    /// <summary>
    /// Persisted payload for the player-authored physical city form.
    /// </summary>
    public string CityDna { get; set; } = string.Empty;

    /// <summary>
    /// Origin position in floats, alongside the frozen cell coordinates below.
    /// </summary>
    public float OriginX { get; set; }
    public float OriginY { get; set; }
    public float OriginZ { get; set; }

    /// <summary>
    /// City origin cell, computed once and frozen. Zero-valued on rows that
    /// predate the columns.
    /// </summary>
    public long OriginCellX { get; set; }
    /// <summary>
    /// Set together with OriginCellX.
    /// </summary>
    public long OriginCellY { get; set; }
    public long OriginCellZ { get; set; }

    /// <summary>
    /// Display name of the city. <c>null</c> on rows that have none.
    /// </summary>
    public string? CityName { get; set; }

    /// <summary>
    /// Gravity-up defaults to (0,1,0), pointing along +Y.
    /// </summary>
    public float GravityUpX { get; set; }

    public float GravityUpY { get; set; } = 1f;

    public float GravityUpZ { get; set; }

    /// <summary>
    /// Gravity-well radius in the city's own local frame, meters.
    /// </summary>
    public float GravityRadiusM { get; set; } = 50f;

    /// <summary>
    /// Energy and water stored as doubles.
    /// </summary>
    public double EnergyStored { get; set; }
    public double WaterStored { get; set; }

    /// <summary>
    /// Per-city repair price (credits per HP repaired).
    /// </summary>
    public int RepairPricePerPoint { get; set; }

    /// <summary>
    /// Anchor starts online.
    /// </summary>
    public bool AnchorOnline { get; set; } = true;

    /// <summary>
    /// Resident-platform cycle anchor.
    /// </summary>
    public DateTime CycleStartUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Serialized city grid. Empty string = unseeded row.
    /// </summary>
    public string GridStatus { get; set; } = string.Empty;
    /// <summary>
    /// Resource payloads serialised as strings, empty by default.
    /// </summary>
    public string FuelStored { get; set; } = string.Empty;
    public string WasteKinds { get; set; } = string.Empty;
    public string TankWater { get; set; } = string.Empty;
    public string BankEnergy { get; set; } = string.Empty;

    /// <summary>
    /// Per-city defence mode; 1 (on) by default.
    /// </summary>
    public int DefenceMode { get; set; } = 1;

    public int RockId { get; set; }
    public int RockSectorSeed { get; set; }

    /// <summary>
    /// Orbital-station orientation quaternion. Identity (0,0,0,1) is the
    /// untumbled station.
    /// </summary>
    public float RockRotX { get; set; }
    public float RockRotY { get; set; }
    public float RockRotZ { get; set; }
    public float RockRotW { get; set; } = 1;

    /// <summary>
    /// No default, so creation and update times must be set by the caller.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    public Account Account { get; set; } = null!;
}
