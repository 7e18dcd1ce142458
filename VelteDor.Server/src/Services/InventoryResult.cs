namespace VelteDor.Server.Services;

/// <summary>
/// Result of an inventory server action.
/// NewUnits / UsedVolume / Capacity are populated only when the change was actually applied.
/// Clients should treat nullable fields as "server did not change this value in response".
/// </summary>
public class InventoryResult
{
    /// <summary>
    /// Failure results carry only Error; the count, volume and capacity fields stay null so callers
    /// never read stale numbers from a failed action.
    /// </summary>
    public bool Success { get; set; }
    public string? Error { get; set; }

    /// <summary>True only on authoritative success when ExecutionId was already applied (duplicate request).</summary>
    public bool WasAlreadyApplied { get; set; }

    /// <summary>Resulting stack unit count after the action, or null on failure / unknown.</summary>
    public int? NewUnits { get; set; }

    /// <summary>Resulting storage used volume after the action, or null on failure / unknown.</summary>
    public int? UsedVolume { get; set; }

    /// <summary>Storage capacity at the time of the action, or null on failure / unknown.</summary>
    public int? Capacity { get; set; }

    /// <summary>
    /// All three values are optional, so a success can report just the fields the action changed; a
    /// null means the client keeps its current value.
    /// </summary>
    public static InventoryResult Ok(int? newUnits = null, int? usedVolume = null, int? capacity = null)
        => new() { Success = true, NewUnits = newUnits, UsedVolume = usedVolume, Capacity = capacity };

    /// <summary>
    /// Counts as success so retried requests with the same ExecutionId are not shown to the player
    /// as errors, but no new values are reported.
    /// </summary>
    public static InventoryResult AlreadyApplied()
        => new() { Success = true, WasAlreadyApplied = true };

    /// <summary>
    /// The error text is matched by substring in IsInsufficientSpaceError, so wording changes here
    /// can stop overflow notices.
    /// </summary>
    public static InventoryResult Fail(string error) => new() { Success = false, Error = error };
}

/// <summary>
/// Result of a server-authoritative blueprint save into the local player inventory.
/// </summary>
public sealed class SaveBlueprintInventoryResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }

    /// <summary>True when the ExecutionId was already committed (duplicate request).</summary>
    public bool WasAlreadyApplied { get; init; }

    /// <summary>
    /// Filled on both fresh and duplicate success, so a retry can still find the saved blueprint;
    /// zero on failure.
    /// </summary>
    public int BlueprintRegistryId { get; init; }
    public Guid ResultStackId { get; init; }

    public static SaveBlueprintInventoryResult Ok(int registryId, Guid resultStackId)
        => new() { Success = true, BlueprintRegistryId = registryId, ResultStackId = resultStackId };

    /// <summary>
    /// Returns the ids of the earlier commit so the client ends in the same state as the first
    /// reply.
    /// </summary>
    public static SaveBlueprintInventoryResult AlreadyApplied(int registryId, Guid resultStackId)
        => new() { Success = true, WasAlreadyApplied = true, BlueprintRegistryId = registryId, ResultStackId = resultStackId };

    public static SaveBlueprintInventoryResult Fail(string error)
        => new() { Success = false, Error = error };
}
