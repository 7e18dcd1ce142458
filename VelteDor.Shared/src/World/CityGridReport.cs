namespace VelteDor.Shared.World;

/// <summary>
/// One city grid service report: the power, water and housing the city has, makes and uses, and
/// when the next full cycle runs.
/// </summary>
public sealed class CityGridReport
{
    /// <summary>The city's energy capacity, in service units.</summary>
    public float EnergyCapacity;

    /// <summary>Power the city's power generators make, in service units.</summary>
    public float EnergyProduction;

    /// <summary>Power currently in use by the city's devices, in service units.</summary>
    public float EnergyDemand;

    /// <summary>The city's water capacity.</summary>
    public float WaterCapacity;

    /// <summary>Water the city makes.</summary>
    public float WaterProduction;

    /// <summary>Water currently in use by the city's devices.</summary>
    public float WaterDemand;

    /// <summary>People the city houses.</summary>
    public int Housing;

    /// <summary>People the city could house.</summary>
    public int HousingCapacity;

    /// <summary>The anchor demand of the city's devices.</summary>
    public float AnchorDemand;

    /// <summary>Time in milliseconds at which the next full cycle runs.</summary>
    public long NextCycleMs;
}
