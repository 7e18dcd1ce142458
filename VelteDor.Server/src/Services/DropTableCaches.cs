/*
 * Plain in-memory shapes for drop tables and item combat data. A table holds its roll count and
 * two entry lists, one for loot and one for scavenging. Each entry gives an item id, a chance and
 * a quantity range.
 */
using VelteDor.Data;
using VelteDor.Shared.DropDestruction;
using VelteDor.Shared.Items;
using Microsoft.EntityFrameworkCore;

namespace VelteDor.Server.Services;

public sealed class DropTableEntryCache
{
    public int ItemId { get; init; }
    public float DropChance { get; init; }
    public int MinQuantity { get; init; }
    public int MaxQuantity { get; init; }
}

public sealed class DropTableCache
{
    public string DropTableId { get; init; } = string.Empty;
    /// <summary>
    /// A table built without a roll count rolls once.
    /// </summary>
    public byte RollCount { get; init; } = 1;
    public List<DropTableEntryCache> LootEntries { get; } = [];
    public List<DropTableEntryCache> ScavengeEntries { get; } = [];
}

public sealed class ItemCombatMetadata
{
    public int DefinitionId { get; init; }
    public string Name { get; init; } = string.Empty;
    public int CombustiblePower { get; init; }
    public int VolumePerUnit { get; init; } = 1;
    /// <summary>
    /// Items without these values default to one unit of volume and an effectively uncapped stack.
    /// </summary>
    public int MaxStack { get; init; } = int.MaxValue;
    public byte SurvivalChance { get; init; }
}
