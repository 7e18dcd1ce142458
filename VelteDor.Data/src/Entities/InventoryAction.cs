/*
 * Ledger row for one inventory change on an account's storage, recording unit and volume deltas,
 * the request id and a source that defaults to Client.
 */
namespace VelteDor.Data.Entities;

public class InventoryAction
{
    public Guid ActionId { get; set; }
    public Guid AccountId { get; set; }
    public Guid StorageId { get; set; }
    public int? DefinitionId { get; set; }
    public string ActionType { get; set; } = string.Empty;
    public int DeltaUnits { get; set; }
    public double DeltaVolume { get; set; }
    public Guid RequestId { get; set; }
    public string Source { get; set; } = "Client";
    public string? Metadata { get; set; }
    public DateTimeOffset CreatedAt { get; set; }

    public Account Account { get; set; } = null!;
}
