/*
 * Plain stored row with no behaviour of its own; every stat is a float column, and nothing here
 * checks ranges or units.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelteDor.Data.Entities;

/// <summary>
/// One frame blueprint row, keyed by <see cref="FrameName"/>, holding the base stats of a ship frame.
/// </summary>
[Table("frame_definitions")]
public class FrameDefinition
{
    /// <summary>
    /// The name string is itself the primary key, so renaming a frame changes its key.
    /// </summary>
    [Key]
    [MaxLength(128)]
    public string FrameName { get; set; } = string.Empty;

    [MaxLength(128)]
    public string? DisplayName { get; set; }

    public bool IsDefault { get; set; }

    public float Mass { get; set; }
    public float Thrust { get; set; }
    public float MaxSpeed { get; set; }
    public float MaxStructure { get; set; }
    public float MaxShield { get; set; }
    public float EnergyCapacity { get; set; }
    public float EnergyGen { get; set; }
    public float EnergyDrain { get; set; }
    /// <summary>
    /// These three underscored names match the properties of the same names on the per-account ship
    /// stats row.
    /// </summary>
    public float Thermal_Capacity { get; set; }
    public float Heat_Generation_Passive { get; set; }
    public float Cooling_Capacity_Rate { get; set; }
    public float RadiationCapacity { get; set; }
    public float ResistancePem { get; set; }
    public float ResistanceKinetic { get; set; }
    public float ResistanceHeat { get; set; }
    public float StorageCapacity { get; set; }
    public float HarvestSpeed { get; set; }

    /// <summary>
    /// Set to the current UTC time when the object is constructed; nothing in this class refreshes
    /// it on later edits.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
