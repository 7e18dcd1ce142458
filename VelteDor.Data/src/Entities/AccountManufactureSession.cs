namespace VelteDor.Data.Entities;

/// <summary>
/// One row per account while a "build a fresh ship" job is running.
/// <c>Failed</c> rows carry a <see cref="FailureMessage"/>; <c>Building</c>
/// rows are still counting down on <see cref="ReadyAtUtcTicks"/>.
/// </summary>
public class AccountManufactureSession
{
    /// <summary>
    /// Database key for the row; the account it belongs to is held separately in AccountId.
    /// </summary>
    public int Id { get; set; }

    public Guid AccountId { get; set; }

    public string ShipName { get; set; } = string.Empty;

    public string BlueprintStackInstanceId { get; set; } = string.Empty;

    public string ServiceProviderId { get; set; } = string.Empty;

    public string BuildRequestId { get; set; } = string.Empty;

    /// <summary>
    /// DateTime.UtcNow ticks at which the build is ready.
    /// </summary>
    public long ReadyAtUtcTicks { get; set; }

    /// <summary>
    /// Phase string compared elsewhere; new rows start as "Building" until the session moves on or
    /// records a failure.
    /// </summary>
    public string Phase { get; set; } = "Building";

    /// <summary>
    /// Set only alongside a failure; rows still building leave it null.
    /// </summary>
    public string? FailureMessage { get; set; }

    /// <summary>
    /// Pre-built DNA string for the finished ship. When non-null, the ship
    /// is created with this exact DNA instead of the blueprint's DNA.
    /// </summary>
    public string? ShipDna { get; set; }

    /// <summary>
    /// Required navigation; null! only quiets the compiler until Entity Framework loads the
    /// account.
    /// </summary>
    public Account Account { get; set; } = null!;
}
