namespace VelteDor.Data.Entities;

/// <summary>
/// One row per account research job while it is running.
/// </summary>
public class AccountResearchJob
{
    /// <summary>
    /// Job key, distinct from the client-supplied RequestId below.
    /// </summary>
    public Guid JobId { get; set; }

    public Guid AccountId { get; set; }

    public int ModuleDefinitionId { get; set; }

    /// <summary>
    /// Completion time as a millisecond timestamp, unlike the tick-based ready times on other
    /// entities.
    /// </summary>
    public long CompletionTimestampMs { get; set; }

    /// <summary>
    /// Request id supplied by the client that started the job.
    /// </summary>
    public Guid RequestId { get; set; }

    public DateTimeOffset StartedAtUtc { get; set; }

    public Account Account { get; set; } = null!;
}
