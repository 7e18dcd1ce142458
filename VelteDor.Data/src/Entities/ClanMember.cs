using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelteDor.Data.Entities;

/// <summary>
/// Membership row pairing a character to a clan and pointing at the
/// rank whose permission bits the character holds. PK is
/// <see cref="AccountId"/> alone, so one character is in at most one
/// clan at a time.
/// </summary>
[Table("clan_members")]
public class ClanMember
{
    /// <summary>
    /// Sole key, so a second membership row for the same account is rejected.
    /// </summary>
    [Key]
    public Guid AccountId { get; set; }

    public int ClanId { get; set; }

    /// <summary>
    /// Rank whose permission bits the member holds.
    /// </summary>
    public int RankId { get; set; }

    public DateTime JoinedUtc { get; set; } = DateTime.UtcNow;
}
