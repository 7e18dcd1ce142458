using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelteDor.Data.Entities;

/// <summary>
/// One reward dataset. <see cref="DropTableId"/> is the up-to-9-char
/// primary key the rest of the codebase references.
/// </summary>
[Table("drop_tables")]
public class DropTable
{
    /// <summary>
    /// Key capped at 9 characters; every table that references it uses the same length.
    /// </summary>
    [Key]
    [MaxLength(9)]
    public string DropTableId { get; set; } = string.Empty;

    [MaxLength(200)]
    public string? Description { get; set; }

    /// <summary>
    /// Initialised empty so code can add entries without a null check.
    /// </summary>
    public ICollection<DropTableEntry> Entries { get; set; } = new List<DropTableEntry>();

    /// <summary>
    /// Null when the dataset has no meta row.
    /// </summary>
    public DropTableMeta? Meta { get; set; }
}
