using System.ComponentModel.DataAnnotations.Schema;
using VelteDor.Shared.Items;

namespace VelteDor.Data.Entities;

public class ItemDefinition
{
    /// <summary>
    /// Item definition key, referenced by stacks and actions.
    /// </summary>
    public int DefinitionId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Null when no stack limit is set.
    /// </summary>
    public int? MaxStackUnits { get; set; }
    /// <summary>
    /// Volume per unit, defaulting to 1.0.
    /// </summary>
    public double VolumePerUnit { get; set; } = 1.0;
    public string? Category { get; set; }
    public string? Type { get; set; }
    public string? Subtype { get; set; }

    /// <summary>
    /// Player-facing flavour text. May be null.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Raw JSONB string for module stat columns, kept separate from the
    /// <see cref="Subtype"/> flags. Nullable because non-module rows leave it null.
    /// </summary>
    [Column(TypeName = "jsonb")]
    public string? ModuleStatsJson { get; set; }

    /// <summary>
    /// Fuel value of the item; <c>0</c> when not authored.
    /// </summary>
    public int CombustiblePower { get; set; }

    /// <summary>
    /// Per-tick consumption percentage, in the range 0..100.
    /// </summary>
    public byte SurvivalChance { get; set; }

    /// <summary>
    /// Parsed on every read from the JSON and the subtype flags; not cached or stored.
    /// </summary>
    public ModuleStats ModuleStats => ModuleStatsJsonParser.Parse(ModuleStatsJson, ItemSubtypeParser.ParseAll(Subtype));
}
