namespace VelteDor.Data.Entities;

/// <summary>
/// One row per account research table parked in or installed to a home city.
/// It owns the timer and sample counter, while the research disk remains a
/// separate value so it can be pulled and reinstalled into another table.
/// </summary>
public class CityResearchBench
{
    /// <summary>
    /// Row key; DeviceKey identifies the physical table.
    /// </summary>
    public int Id { get; set; }

    public Guid AccountId { get; set; }

    public string DeviceKey { get; set; } = string.Empty;

    /// <summary>
    /// Null when the table is parked rather than installed in a city.
    /// </summary>
    public int? CityId { get; set; }

    /// <summary>
    /// Null when no research disk is inserted; the disk moves independently of the table.
    /// </summary>
    public string? DiskKey { get; set; }

    public int ModuleDefinitionId { get; set; }

    public int UsedSamples { get; set; }

    /// <summary>
    /// Ticks at which the current research step is ready.
    /// </summary>
    public long ReadyAtUtcTicks { get; set; }

    public int SampleStep { get; set; }

    public bool SampleUsed { get; set; }

    /// <summary>
    /// Last request id applied to this table.
    /// </summary>
    public string LastRequestId { get; set; } = string.Empty;

    public Account Account { get; set; } = null!;
}
