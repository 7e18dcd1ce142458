using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelteDor.Data.Entities;

/// <summary>
/// Optional per-dataset settings. One meta row per
/// <see cref="DropTable"/>. <see cref="RollCount"/> defaults to
/// <c>1</c>.
/// </summary>
[Table("drop_table_meta")]
public class DropTableMeta
{
    /// <summary>
    /// Shares its key with DropTable, making this a one-to-one row.
    /// </summary>
    [Key]
    [MaxLength(9)]
    public string DropTableId { get; set; } = string.Empty;

    /// <summary>
    /// Number of independent rolls taken against this dataset.
    /// </summary>
    public byte RollCount { get; set; } = 1;

    public DropTable DropTable { get; set; } = null!;
}
