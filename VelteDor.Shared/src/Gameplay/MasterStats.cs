namespace VelteDor.Shared.Gameplay;

/// <summary>
/// Flat snapshot of one account's ship stats and storage use, built from <c>ship_stats</c>.
/// </summary>
public sealed class MasterStats
{
    public Guid AccountId { get; set; }
    public string Username { get; set; } = string.Empty;

    public float Mass { get; set; }
    public float Thrust { get; set; }
    public float MaxSpeed { get; set; }
    public float Structure { get; set; }
    public float StructureMax { get; set; }
    public float Shield { get; set; }
    public float ShieldMax { get; set; }
    public float ResPem { get; set; }
    public float ResKinetic { get; set; }
    public float ResHeat { get; set; }
    public float RadiationCapacity { get; set; }
    public float MaxEnergy { get; set; }
    public float CurrentEnergy { get; set; }
    public float EnergyGeneration { get; set; }
    public float EnergyConsumption { get; set; }
    public float StorageMax { get; set; }
    public float StorageUsed { get; set; }
    public float HarvestRate { get; set; }

    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// Where the numbers came from, e.g. <c>ship_stats</c>.
    /// </summary>
    public string Source { get; set; } = string.Empty;
}
