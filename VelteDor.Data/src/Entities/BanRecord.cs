/*
 * Ban entry that links a target account and a moderator account by id, with a case number, a
 * reason, a start time and an active flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelteDor.Data.Entities;

public class BanRecord
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int RecordId { get; set; }

    [Required]
    public Guid TargetAccountId { get; set; }

    [ForeignKey("TargetAccountId")]
    public Account? TargetAccount { get; set; }

    [Required]
    public Guid ModeratorAccountId { get; set; }

    [ForeignKey("ModeratorAccountId")]
    public Account? ModeratorAccount { get; set; }

    public DateTime BannedAt { get; set; }

    /// <summary>
    /// Nullable, so a ban row may have no expiry time at all.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }

    [Required]
    [MaxLength(50)]
    public string CaseNumber { get; set; } = string.Empty;

    [Required]
    public string Reason { get; set; } = string.Empty;

    /// <summary>
    /// A plain stored flag; this class does not derive it from BannedAt or ExpiresAt.
    /// </summary>
    public bool IsActive { get; set; }
}
