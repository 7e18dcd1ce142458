/*
 * Refinery job in a city, holding a batch count, accumulated progress seconds, delivered units, an
 * integer state and string keys for machine, output and drone stack.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelteDor.Data.Entities;

[Table("city_refinery_jobs")]
public class CityRefineryJob
{
    [Key]
    public int JobId { get; set; }

    public int CityId { get; set; }

    /// <summary>
    /// Nullable, so a job row can exist with no account attached.
    /// </summary>
    public Guid? AccountId { get; set; }

    public int OrderId { get; set; }

    public int Batches { get; set; }

    public double ProgressSeconds { get; set; }

    public int DeliveredUnits { get; set; }

    public int State { get; set; }

    [MaxLength(32)]
    public string Machine { get; set; } = string.Empty;

    [MaxLength(128)]
    public string MachineKey { get; set; } = string.Empty;

    [MaxLength(64)]
    public string Output { get; set; } = string.Empty;

    [MaxLength(64)]
    public string DroneStackId { get; set; } = string.Empty;

    /// <summary>
    /// Each of these three timestamps takes the current UTC time when the object is constructed,
    /// not when the row is saved.
    /// </summary>
    public DateTime StateSinceUtc { get; set; } = DateTime.UtcNow;
    public DateTime SettledUtc { get; set; } = DateTime.UtcNow;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
