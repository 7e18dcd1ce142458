using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelteDor.Data.Entities;

/// <summary>
/// Reusable entity blueprint. <c>Name</c> is the human-readable label;
/// many templates can share the same name when their visual DNA differs.
/// NPCs carry explicit <see cref="NpcBehaviorType"/> /
/// <see cref="AmmoInventoryJson"/> / <see cref="CombatStyle"/> columns.
/// </summary>
[Table("entity_templates")]
public class EntityTemplate
{
    /// <summary>
    /// Template key capped at 12 characters.
    /// </summary>
    [Key]
    [MaxLength(12)]
    public string EntityId { get; set; } = string.Empty;

    /// <summary>
    /// Not unique; templates may share a name.
    /// </summary>
    [MaxLength(64)]
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>
    /// Optional link to a drop table, using the same 9-character limit.
    /// </summary>
    [MaxLength(9)]
    public string? DropTableId { get; set; }

    /// <summary>
    /// Optional JSON payloads stored as text.
    /// </summary>
    public string? DnaTemplateJson { get; set; }
    public string? OverriddenStatsJson { get; set; }

    /// <summary>
    /// NPC combat-behaviour mode, serialised as
    /// <c>NpcBehaviorType.ToString()</c>. Null for non-NPC bases.
    /// </summary>
    [MaxLength(16)]
    public string? NpcBehaviorType { get; set; }

    /// <summary>
    /// NPC ammunition inventory as a JSON array. Null or an empty array
    /// means no ammunition.
    /// </summary>
    public string? AmmoInventoryJson { get; set; }

    /// <summary>
    /// NPC combat style, serialised as <c>CombatStyle.ToString()</c>.
    /// </summary>
    [MaxLength(16)]
    public string? CombatStyle { get; set; }
}
