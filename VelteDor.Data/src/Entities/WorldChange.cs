/*
 * Change entry for one address within a world cell, with a kind code, a revision number, a JSON
 * payload that defaults to an empty object and an optional expiry.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelteDor.Data.Entities;

[Table("world_changes")]
public class WorldChange
{
    [Key]
    public long Id { get; set; }

    [MaxLength(64)]
    public string CellKey { get; set; } = string.Empty;

    [MaxLength(96)]
    public string AddressKey { get; set; } = string.Empty;

    public int Kind { get; set; }
    public long Revision { get; set; }

    [Column(TypeName = "jsonb")]
    public string Payload { get; set; } = "{}";

    public DateTime? ExpiresUtc { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
