/*
 * Keyed by cell key alone, so each cell holds a single counter row; UpdatedUtc defaults to the
 * construction time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelteDor.Data.Entities;

/// <summary>One revision cursor for a persistent world cell.</summary>
[Table("world_cell_revisions")]
public class WorldCellRevision
{
    [Key, MaxLength(64)]
    public string CellKey { get; set; } = string.Empty;

    public long Revision { get; set; }
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
}
