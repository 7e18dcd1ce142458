using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelteDor.Data.Entities;

/// <summary>
/// A clan: a named, tagged group of players.
/// </summary>
[Table("clans")]
public class Clan
{
    /// <summary>
    /// Status values stored verbatim in the Status column.
    /// </summary>
    public const string StatusActive = "active";
    public const string StatusDisbanded = "disbanded";

    /// <summary>
    /// Clan key; ranks and members refer to it.
    /// </summary>
    [Key]
    public int ClanId { get; set; }

    /// <summary>
    /// Name is capped at 24 characters and the tag at 5.
    /// </summary>
    [MaxLength(24)]
    public string Name { get; set; } = string.Empty;

    [MaxLength(5)]
    public string Tag { get; set; } = string.Empty;

    /// <summary>
    /// Default is set at construction time in UTC.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// <c>active</c> or <c>disbanded</c>.
    /// </summary>
    [MaxLength(16)]
    public string Status { get; set; } = StatusActive;

    /// <summary>
    /// <c>1</c> = OPEN (joinable with no invitation).
    /// <c>2</c> = REQUIRES_INVITE.
    /// </summary>
    public int JoinPolicy { get; set; } = 1;

    /// <summary>Message-of-the-day (MOTD) shown on the clan dossier.</summary>
    public string Motd { get; set; } = string.Empty;

    /// <summary>
    /// Clan colours, persisted verbatim.
    /// </summary>
    public string Colours { get; set; } = string.Empty;

    /// <summary>
    /// Banner layout, persisted verbatim.
    /// </summary>
    public string BannerLayout { get; set; } = string.Empty;

    /// <summary>
    /// Emblem image as PNG bytes.
    /// </summary>
    public byte[]? EmblemPng { get; set; }

    /// <summary>
    /// Increments every time a new emblem is uploaded.
    /// </summary>
    public int EmblemVersion { get; set; }
}
