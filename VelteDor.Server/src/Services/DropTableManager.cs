/*
 * Keeps in-memory copies of drop tables, item combat metadata and name-to-drop-table bindings
 * loaded from the database. All dictionaries are guarded by one lock. LoadAsync rebuilds them and
 * can be called again at runtime to reload. RollDropTable turns a table into item stacks by
 * weighted picks, while EnforceStackLimits and MergeStacks split or combine stacks by each item's
 * max stack size.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Shared.DropDestruction;
using VelteDor.Shared.Items;

namespace VelteDor.Server.Services;

/// <summary>
/// Loads drop tables, item definitions, and entity template bindings from the database.
/// </summary>
public sealed class DropTableManager
{
    // ── Thread-safe caches ───────────────────────────────────────────────────
    private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;
    /// <summary>
    /// Single lock guarding all four dictionaries, held by both readers and LoadAsync's rebuild.
    /// </summary>
    private readonly object _lock = new();

    private readonly Dictionary<string, DropTableCache> _tables =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<int, ItemCombatMetadata> _itemsById = new();
    private readonly Dictionary<string, ItemCombatMetadata> _itemsByName =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps trimmed prefab or template names, case-insensitively, to drop table ids.
    /// </summary>
    private readonly Dictionary<string, string> _entityTemplateDropTables =
        new(StringComparer.OrdinalIgnoreCase);

    private Random _rng = Random.Shared;

    public DropTableManager(IDbContextFactory<GameAuthDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    // ── Load / hot-reload ────────────────────────────────────────────────────

    /// <summary>Full (re)load from DB. Safe to call while server is running.</summary>
    public async Task LoadAsync()
    {
        try
        {
            // All queries finish before the lock is taken. If any query throws, the error is
            // logged and the old caches stay as they were.
            using var db = await _dbFactory.CreateDbContextAsync();

            var dropTables = await db.DropTables
                .AsNoTracking()
                .Include(t => t.Meta)
                .Include(t => t.Entries)
                .ToListAsync();

            var itemDefs = await db.ItemDefinitions
                .AsNoTracking()
                .ToListAsync();

            var entityTemplates = await db.EntityTemplates
                .AsNoTracking()
                .ToListAsync();

            var structureBindings = await db.StructureDropBindings
                .AsNoTracking()
                .ToListAsync();

            lock (_lock)
            {
                _tables.Clear();
                _itemsById.Clear();
                _itemsByName.Clear();
                _entityTemplateDropTables.Clear();

                foreach (var item in itemDefs)
                {
                    var meta = new ItemCombatMetadata
                    {
                        DefinitionId      = item.DefinitionId,
                        Name              = item.Name,
                        CombustiblePower  = item.CombustiblePower,
                        SurvivalChance    = item.SurvivalChance,
                        VolumePerUnit     = (int)Math.Ceiling(Math.Max(1, item.VolumePerUnit)),
                        MaxStack          = item.MaxStackUnits ?? int.MaxValue
                    };
                    _itemsById[item.DefinitionId] = meta;
                    if (!string.IsNullOrWhiteSpace(item.Name))
                        _itemsByName[item.Name] = meta;
                }

                // Structure bindings are written before entity templates. A template with the same
                // name overwrites the binding.
                foreach (var binding in structureBindings)
                {
                    if (!string.IsNullOrWhiteSpace(binding.PrefabName) &&
                        !string.IsNullOrWhiteSpace(binding.DropTableId))
                        _entityTemplateDropTables[binding.PrefabName.Trim()] = binding.DropTableId.Trim();
                }

                foreach (var tpl in entityTemplates)
                {
                    if (!string.IsNullOrWhiteSpace(tpl.Name) && !string.IsNullOrWhiteSpace(tpl.DropTableId))
                        _entityTemplateDropTables[tpl.Name.Trim()] = tpl.DropTableId.Trim();
                }

                foreach (var tbl in dropTables)
                {
                    var cache = new DropTableCache
                    {
                        DropTableId = tbl.DropTableId,
                        RollCount   = tbl.Meta?.RollCount ?? 1
                    };

                    foreach (var entry in tbl.Entries)
                    {
                        var entryCache = new DropTableEntryCache
                        {
                            ItemId      = entry.ItemId,
                            DropChance  = entry.DropChance,
                            MinQuantity = Math.Max(1, entry.MinQuantity),
                            MaxQuantity = Math.Max(entry.MinQuantity, entry.MaxQuantity)
                        };

                        // Only "Scavenge" (any case) goes to scavenge entries. Every other or
                        // empty mode counts as Loot.
                        if (string.Equals(entry.ExecutionMode, "Scavenge", StringComparison.OrdinalIgnoreCase))
                            cache.ScavengeEntries.Add(entryCache);
                        else
                            cache.LootEntries.Add(entryCache);
                    }

                    // Each reload builds new cache objects. A table already held by RollDropTable
                    // is not changed by a reload.
                    _tables[tbl.DropTableId] = cache;
                }
            }

            Console.WriteLine($"[DropTableManager] Loaded {_tables.Count} drop table(s), {_itemsById.Count} item metadata row(s).");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DropTableManager] ERROR loading drop tables: {ex.Message}");
        }
    }

    /// <summary>Reloads everything from the DB and logs completion.</summary>
    public async Task HotReloadAsync()
    {
        await LoadAsync();
        Console.WriteLine("[DropTableManager] Hot-reload complete.");
    }

    // ── Query ────────────────────────────────────────────────────────────────

    public int TableCount
    {
        get { lock (_lock) return _tables.Count; }
    }

    public bool TryGetItemMetadata(int definitionId, out ItemCombatMetadata metadata)
    {
        lock (_lock) return _itemsById.TryGetValue(definitionId, out metadata!);
    }

    public bool TryGetItemMetadataByName(string name, out ItemCombatMetadata metadata)
    {
        lock (_lock) return _itemsByName.TryGetValue(name.Trim(), out metadata!);
    }

    public bool TryResolveDropTableForEntityName(string entityName, out string dropTableId)
    {
        dropTableId = string.Empty;
        if (string.IsNullOrWhiteSpace(entityName)) return false;
        lock (_lock) return _entityTemplateDropTables.TryGetValue(entityName.Trim(), out dropTableId);
    }

    /// <summary>
    /// Rolls the drop table and returns a list of item stacks, each already
    /// broken down into max-stack-size chunks. Returns an empty list if the
    /// table has no entries (or doesn't exist).
    /// </summary>
    public List<LootItemStack> RollDropTable(string dropTableId, DropExecutionMode mode)
    {
        var result = new List<LootItemStack>();
        if (string.IsNullOrWhiteSpace(dropTableId)) return result;

        // Only the lookup is locked. Entries are read from the fetched cache object outside the
        // lock.
        DropTableCache? cache;
        lock (_lock)
        {
            if (!_tables.TryGetValue(dropTableId, out cache)) return result;
        }

        var entries = mode == DropExecutionMode.Scavenge ? cache.ScavengeEntries : cache.LootEntries;
        if (entries.Count == 0) return result;

        var uniquePicks = new HashSet<int>();
        // RollCount is clamped to 1–10 picks. Any pick may come up empty.
        var rolls = Math.Clamp((int)cache.RollCount, 1, 10);

        for (int roll = 0; roll < rolls; roll++)
        {
            if (!TryPickWeightedEntry(entries, out var picked)) continue;
            // An item picked twice in one call yields only its first quantity.
            if (!uniquePicks.Add(picked!.ItemId)) continue; // deduplicate within the same roll batch

            int quantity = picked.MinQuantity;
            if (picked.MaxQuantity > picked.MinQuantity)
                quantity = _rng.Next(picked.MinQuantity, picked.MaxQuantity + 1);

            result.AddRange(EnforceStackLimits(picked.ItemId, quantity));
        }

        return result;
    }

    /// <summary>
    /// Walks cumulative DropChance against a roll in [0, 100). With chances 30 and 50, a roll of 20
    /// picks the first, 60 picks the second and 90 picks nothing. Entries at or below zero are
    /// skipped.
    /// </summary>
    private bool TryPickWeightedEntry(IReadOnlyList<DropTableEntryCache> entries, out DropTableEntryCache? picked)
    {
        picked = null;
        if (entries.Count == 0) return false;

        var roll      = _rng.NextDouble() * 100.0;
        var running   = 0.0;

        foreach (var entry in entries)
        {
            if (entry.DropChance <= 0) continue;
            running += entry.DropChance;
            if (roll < running)
            {
                picked = entry;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Splits a large quantity into chunks no larger than the item's max stack size.
    /// </summary>
    public List<LootItemStack> EnforceStackLimits(int itemId, int totalGeneratedQuantity)
    {
        var stacks = new List<LootItemStack>();
        if (totalGeneratedQuantity <= 0) return stacks;

        int maxStack = ResolveMaxStack(itemId);
        int remaining = totalGeneratedQuantity;

        while (remaining > 0)
        {
            int chunk = Math.Min(remaining, maxStack);
            stacks.Add(new LootItemStack { DefinitionId = itemId, Units = chunk });
            remaining -= chunk;
        }

        return stacks;
    }

    /// <summary>
    /// ItemDatabase takes priority over loaded metadata, and 1 is the fallback. The result is
    /// always at least 1, so the split loop always ends.
    /// </summary>
    private int ResolveMaxStack(int itemId)
    {
        var itemDef = ItemDatabase.GetItem(itemId);
        if (itemDef != null) return Math.Max(1, itemDef.MaxStack);

        lock (_lock)
        {
            if (_itemsById.TryGetValue(itemId, out var meta))
                return Math.Max(1, meta.MaxStack);
        }

        return 1;
    }

    /// <summary>
    /// Merges stacks of the same item, meta tag and custom data, then splits the totals
    /// again by the item's max stack size.
    /// </summary>
    public List<LootItemStack> MergeStacks(IEnumerable<LootItemStack> stacks)
    {
        var merged = new Dictionary<(int ItemId, string MetaTag, string CustomData), int>();
        foreach (var s in stacks)
        {
            if (s == null || s.Units <= 0) continue;
            var key = (s.DefinitionId, s.MetaTag ?? string.Empty, s.CustomData ?? string.Empty);
            merged.TryGetValue(key, out int existing);
            merged[key] = existing + s.Units;
        }

        var result = new List<LootItemStack>();
        foreach (var kvp in merged)
        {
            var split = EnforceStackLimits(kvp.Key.ItemId, kvp.Value);
            // Stacks produced by EnforceStackLimits carry no tags, so the merged key's meta tag
            // and custom data are copied back onto each chunk.
            foreach (var stack in split) (stack.MetaTag, stack.CustomData) = (kvp.Key.MetaTag, kvp.Key.CustomData);
            result.AddRange(split);
        }

        return result;
    }
}
