using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace VelteDor.Data.Entities;

/// <summary>
/// Audit ledger for item grants. One row per (player, grant) pair so a grant is not
/// applied twice; the row records that the grant has been delivered, with the placement
/// outcome for diagnostics.
/// </summary>
[Table("applied_item_grants")]
[PrimaryKey(nameof(GrantId), nameof(AccountId))]
public class AppliedItemGrant
{
    /// <summary>
    /// Part of the composite key with GrantId; the same grant can land once per account.
    /// </summary>
    public Guid AccountId { get; set; }

    /// <summary>
    /// Capped at 100 characters; longer grant ids fail to save.
    /// </summary>
    [MaxLength(100)]
    public string GrantId { get; set; } = string.Empty;

    /// <summary>
    /// Time the grant was applied, as a DateTime.
    /// </summary>
    public DateTime AppliedUtc { get; set; }

    /// <summary>Denormalised placement outcome for diagnostics.</summary>
    [MaxLength(16)]
    public string Placed { get; set; } = string.Empty;
}
