using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelteDor.Data.Entities;

/// <summary>
/// One dataset row. <see cref="ExecutionMode"/> is a string column
/// carrying one of <c>Loot</c> / <c>Activate</c> / <c>Telephone</c>.
/// </summary>
[Table("drop_table_entries")]
public class DropTableEntry
{
    /// <summary>
    /// Database-generated long identity.
    /// </summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public long EntryId { get; set; }

    [MaxLength(9)]
    public string DropTableId { get; set; } = string.Empty;

    public int ItemId { get; set; }

    /// <summary>
    /// Quantity range defaults to exactly one unit.
    /// </summary>
    public int MinQuantity { get; set; } = 1;
    public int MaxQuantity { get; set; } = 1;

    /// <summary>
    /// Chance used when rolling this entry.
    /// </summary>
    public float DropChance { get; set; }

    [MaxLength(16)]
    public string ExecutionMode { get; set; } = "Loot";

    public DropTable DropTable { get; set; } = null!;
}
