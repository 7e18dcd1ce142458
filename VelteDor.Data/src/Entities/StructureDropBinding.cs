using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelteDor.Data.Entities;

/// <summary>
/// Maps a structure prefab name to a drop table ID.
/// </summary>
[Table("structure_drop_bindings")]
public class StructureDropBinding
{
    /// <summary>Matches the prefab / spawn name, e.g. "Police_Station".</summary>
    [Key]
    [MaxLength(64)]
    public string PrefabName { get; set; } = string.Empty;

    /// <summary>
    /// Required link to a drop table, capped at 9 characters.
    /// </summary>
    [MaxLength(9)]
    [Required]
    public string DropTableId { get; set; } = string.Empty;
}
