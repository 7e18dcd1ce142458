/*
 * Reports an item grant that failed for lack of storage space, and computes free volume.
 * InventoryGrantOverflowEvent carries the grant's details. Raise writes one console line and then
 * forwards the event to whatever handlers are attached to the static Overflow event.
 * RaiseIfAddItemFailed filters an InventoryResult before raising. Successes and results that were
 * already applied are ignored, and so are failures whose error text does not look like a space
 * problem. SumFreeVolumeM3 is a standalone helper that callers can use to fill the free-volume
 * figure.
 */
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Data.Entities;

namespace VelteDor.Server.Services;

/// <summary>
/// Post-spawn hooks when an authoritative inventory grant could not fully fit.
/// Never used for volume checks — only after the grant already failed server-side.
/// </summary>
public sealed class InventoryGrantOverflowEvent
{
    public Guid AccountId { get; init; }
    public int DefinitionId { get; init; }
    public int Units { get; init; }
    public int VolumeNeededM3 { get; init; }
    public int FreeVolumeM3 { get; init; }
    public string Source { get; init; } = string.Empty;
    public InventoryGrantOverflowReason Reason { get; init; }
    public Guid? TargetStorageId { get; init; }
    public Guid? RequestId { get; init; }
    public string? CustomDataJson { get; init; }
    public string? MetaTag { get; init; }
}

public static class InventoryGrantOverflowPlaceholder
{
    /// <summary>
    /// The event is static and shared process-wide. Handlers run synchronously on the raising
    /// thread, after the console line. With no handler attached, the log line is the only effect.
    /// </summary>
    public static event Action<InventoryGrantOverflowEvent>? Overflow;

    public static void Raise(InventoryGrantOverflowEvent evt)
    {
        Console.WriteLine(
            $"[InventoryOverflow] PLACEHOLDER account={evt.AccountId} def={evt.DefinitionId} x{evt.Units} " +
            $"need={evt.VolumeNeededM3}m³ free={evt.FreeVolumeM3}m³ source={evt.Source} reason={evt.Reason}");
        Overflow?.Invoke(evt);
    }

    /// <summary>
    /// Classifies by case-insensitive substring match on the error text. A failure worded any other
    /// way, such as "Cargo full", returns false and raises nothing. Null or empty input also
    /// returns false.
    /// </summary>
    public static bool IsInsufficientSpaceError(string? error)
    {
        if (string.IsNullOrEmpty(error))
            return false;
        return error.Contains("Not enough space", StringComparison.OrdinalIgnoreCase)
            || error.Contains("Not enough storage space", StringComparison.OrdinalIgnoreCase)
            || error.Contains("No storage space", StringComparison.OrdinalIgnoreCase)
            || error.Contains("Destination full", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reason is always NoSpaceInTargetStorage here. freeVolumeM3 stays 0 unless the caller
    /// measured it and passes it in.
    /// </summary>
    public static void RaiseIfAddItemFailed(
        InventoryResult result,
        Guid accountId,
        int definitionId,
        int units,
        int volumeNeededM3,
        string source,
        Guid? targetStorageId = null,
        Guid? requestId = null,
        string? customDataJson = null,
        string? metaTag = null,
        int freeVolumeM3 = 0)
    {
        // AlreadyApplied results also carry Success true, so both kinds of success leave nothing
        // to report.
        if (result.Success || result.WasAlreadyApplied)
            return;
        if (!IsInsufficientSpaceError(result.Error))
            return;

        Raise(new InventoryGrantOverflowEvent
        {
            AccountId = accountId,
            DefinitionId = definitionId,
            Units = units,
            VolumeNeededM3 = volumeNeededM3,
            FreeVolumeM3 = freeVolumeM3,
            Source = source,
            Reason = InventoryGrantOverflowReason.NoSpaceInTargetStorage,
            TargetStorageId = targetStorageId,
            RequestId = requestId,
            CustomDataJson = customDataJson,
            MetaTag = metaTag,
        });
    }

    /// <summary>
    /// Each container adds Capacity minus UsedVolume, floored at 0, so an overfull container never
    /// lowers the total. Example: containers at 40/100 and 60/50 give 60 + 0 = 60.
    /// </summary>
    public static int SumFreeVolumeM3(IEnumerable<StorageContainer> containers)
        => (int)containers.Sum(c => Math.Max(0, c.Capacity - c.UsedVolume));
}
