using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelteDor.Data.Entities;

/// <summary>
/// One row per script disk library entry: a named disk and its text payload.
/// </summary>
[Table("script_disk_registry")]
public class ScriptDiskRegistryEntry
{
    /// <summary>
    /// Primary key of the library entry.
    /// </summary>
    [Key]
    public int RegistryId { get; set; }

    /// <summary>
    /// Disk names are limited to 40 characters.
    /// </summary>
    [MaxLength(40)]
    public string Name { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Default is taken when the object is constructed, not when the row is saved.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
