/*
 * Define two result types whose init-only properties are set only at creation, one for starting
 * and one for building from a ship blueprint; each carries a success flag and an optional error.
 */
namespace VelteDor.Server.Services;

public sealed class ShipBlueprintStartResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public bool WasAlreadyApplied { get; init; }
    public long ReadyAtUtcTicks { get; init; }
    public string? ShipDna { get; init; }
}

public sealed class ShipBlueprintBuildResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public string? NewShipDna { get; init; }
    public int CreatedShipSlotId { get; init; }
    public bool WasAlreadyApplied { get; init; }
}
