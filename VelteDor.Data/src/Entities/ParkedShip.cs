using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelteDor.Data.Entities;

/// <summary>
/// One ship parked inside a city box. The ship's DNA is stored verbatim in
/// <see cref="ShipDna"/>.
/// </summary>
[Table("parked_ships")]
public class ParkedShip
{
    /// <summary>
    /// Parked ship key.
    /// </summary>
    [Key]
    public int ParkedShipId { get; set; }

    /// <summary>The parent city's <see cref="PlayerCity.Id"/>.</summary>
    public int CityId { get; set; }

    /// <summary>Denormalised owner account for direct filtering while listing slots.</summary>
    public Guid AccountId { get; set; }

    /// <summary>
    /// Slot the ship occupies inside the city.
    /// </summary>
    public int SlotId { get; set; }

    /// <summary>
    /// Capped at 128 characters.
    /// </summary>
    [MaxLength(128)]
    public string ExpositorKey { get; set; } = string.Empty;

    /// <summary>The parked ship's DNA, stored verbatim.</summary>
    public string ShipDna { get; set; } = string.Empty;

    /// <summary>Label for the parked ship.</summary>
    [MaxLength(64)]
    public string OwnerName { get; set; } = string.Empty;

    /// <summary>
    /// Default is set at construction time in UTC.
    /// </summary>
    public DateTime ParkedAtUtc { get; set; } = DateTime.UtcNow;
}
