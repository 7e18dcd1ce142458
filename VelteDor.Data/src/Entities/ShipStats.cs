/*
 * Live ship stats for one account; AccountId is both the primary key and the foreign key to the
 * account, so each account has at most one row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelteDor.Data.Entities;

[Table("ship_stats")]
public class ShipStats
{
    [Key]
    public Guid AccountId { get; set; }

    public float Mass { get; set; }
    public float Thrust { get; set; }
    public float MaxSpeed { get; set; }
    public float MaxStructure { get; set; }
    public float MaxShield { get; set; }
    /// <summary>
    /// Current values sit beside their maximums, and this class does not clamp one to the other.
    /// </summary>
    public float CurrentStructure { get; set; }
    public float CurrentShield { get; set; }
    public float EnergyCapacity { get; set; }
    public float CurrentEnergy { get; set; }
    public float EnergyGen { get; set; }
    public float EnergyDrain { get; set; }
    /// <summary>
    /// PassiveEnergyDrain and EngineEnergyDrain are stored apart from EnergyDrain, and nothing here
    /// sums them.
    /// </summary>
    public float PassiveEnergyDrain { get; set; }
    public float EngineEnergyDrain { get; set; }
    public float Thermal_Capacity { get; set; }
    public float Current_Heat { get; set; }
    public float Heat_Generation_Passive { get; set; }
    public float Active_Heat_Generation_Rate { get; set; }
    public float Cooling_Capacity_Rate { get; set; }
    public float Net_Heat_Rate { get; set; }
    public float RadiationCapacity { get; set; }
    public float CurrentRadiation { get; set; }
    public float ResistancePem { get; set; }
    public float ResistanceKinetic { get; set; }
    public float ResistanceHeat { get; set; }

    public float StorageCapacity { get; set; }
    public float HarvestSpeed { get; set; }

    /// <summary>
    /// Defaults to the construction time in UTC and is not updated by itself when the stats change.
    /// </summary>
    public DateTime LastCalculatedAt { get; set; } = DateTime.UtcNow;

    [ForeignKey("AccountId")]
    public Account Account { get; set; } = null!;
}
