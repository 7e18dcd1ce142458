using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelteDor.Data.Entities;

/// <summary>
/// One clan rank, ordered by <see cref="SortOrder"/>.
/// </summary>
[Table("clan_ranks")]
public class ClanRank
{
    /// <summary>
    /// Rank key referenced by ClanMember.RankId.
    /// </summary>
    [Key]
    public int RankId { get; set; }

    /// <summary>
    /// Owning clan.
    /// </summary>
    public int ClanId { get; set; }

    [MaxLength(20)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Ranks are listed by this value.
    /// </summary>
    public int SortOrder { get; set; }

    /// <summary>
    /// Bitmask of clan permissions, stored as int32.
    /// </summary>
    public int Permissions { get; set; }

    /// <summary>
    /// True for the leader rank.
    /// </summary>
    public bool IsLeader { get; set; }
}
