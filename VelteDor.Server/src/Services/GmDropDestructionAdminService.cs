/*
 * Handles game-master administration of drop tables, entity templates and
 * structure-prefab-to-drop-table links in the GameAuthDbContext. Each public method opens its own
 * short-lived context from the factory, trims and validates input before changing any rows, and
 * returns either a failure response carrying an error string or a success response. Most
 * successful writes re-read the whole drop-table or template list with the same context, so the
 * caller gets current state back. Private normalizers turn free-text mode, behavior and
 * combat-style strings into fixed values on both save and read.
 */
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Server.Services;

public sealed class GmDropDestructionAdminService
{
    /// <summary>
    /// A factory rather than a context, so each call works on a fresh context and nothing tracked
    /// carries over between calls.
    /// </summary>
    private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;

    public GmDropDestructionAdminService(IDbContextFactory<GameAuthDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<GmDropTablesGetResponse> GetDropTablesAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return new GmDropTablesGetResponse
        {
            Tables = await BuildDropTableDtosAsync(db)
        };
    }

    /// <summary>
    /// Creates or updates a drop table and replaces its entries wholesale. Every entry is validated
    /// first, including one ItemDefinitions lookup each, so any invalid entry returns a failure
    /// before a row is added or removed. A null Entries list counts as empty, which saves the table
    /// with all its stored entries removed.
    /// </summary>
    public async Task<GmDropTableSaveResponse> SaveDropTableAsync(DropTableDto dto)
    {
        if (dto == null || string.IsNullOrWhiteSpace(dto.DropTableId))
            return FailSave("Drop table ID is required.");

        var tableId = dto.DropTableId.Trim();
        // The length check runs on the trimmed ID, so " ABC " counts as three characters.
        if (tableId.Length > 9)
            return FailSave("Drop table ID must be 9 characters or fewer.");

        if (string.IsNullOrWhiteSpace(dto.Description))
            return FailSave("Drop table description is required.");

        // Zero means one roll and values above ten are capped, e.g. 0 becomes 1, 4 stays 4, 15
        // becomes 10. RollCount is a byte, so negatives cannot reach here.
        var rollCount = dto.RollCount == 0 ? (byte)1 : dto.RollCount;
        if (rollCount > 10)
            rollCount = 10;

        await using var db = await _dbFactory.CreateDbContextAsync();

        foreach (var entry in dto.Entries ?? new List<DropTableEntryDto>())
        {
            if (entry.ItemId <= 0)
                return FailSave("Each entry needs a valid item ID.");
            if (entry.DropChance < 0f || entry.DropChance > 100f)
                return FailSave("Drop chance must be between 0 and 100.");
            if (entry.MinQuantity <= 0 || entry.MaxQuantity <= 0 || entry.MaxQuantity < entry.MinQuantity)
                return FailSave("Entry quantities are invalid.");
            // A blank mode passes as "Loot"; only non-blank text that is neither Loot nor Scavenge
            // fails.
            if (NormalizeExecutionMode(entry.ExecutionMode) == null)
                return FailSave("Execution mode must be Loot or Scavenge.");

            // Duplicate item IDs in one request are simply looked up again and allowed.
            var item = await db.ItemDefinitions.FindAsync(entry.ItemId);
            if (item == null)
                return FailSave($"Item definition {entry.ItemId} not found.");
        }

        // Meta and Entries are loaded with the table so the code below can tell whether a meta row
        // already exists.
        var table = await db.DropTables!
            .Include(t => t.Meta)
            .Include(t => t.Entries)
            .FirstOrDefaultAsync(t => t.DropTableId == tableId);

        if (table == null)
        {
            table = new DropTable { DropTableId = tableId };
            db.DropTables!.Add(table);
        }

        table.Description = dto.Description.Trim();

        // An existing table may have no meta row; one is created then, carrying the clamped roll
        // count.
        if (table.Meta == null)
        {
            table.Meta = new DropTableMeta { DropTableId = tableId, RollCount = rollCount };
            db.DropTableMeta!.Add(table.Meta);
        }
        else
        {
            table.Meta.RollCount = rollCount;
        }

        // Stored entries are not matched to incoming ones: all are removed and rebuilt from the
        // request, so EntryId values in the request are never written.
        var existingEntries = await db.DropTableEntries!
            .Where(e => e.DropTableId == tableId)
            .ToListAsync();

        if (existingEntries.Count > 0)
            db.DropTableEntries!.RemoveRange(existingEntries);

        foreach (var entry in dto.Entries ?? new List<DropTableEntryDto>())
        {
            db.DropTableEntries!.Add(new DropTableEntry
            {
                DropTableId = tableId,
                ExecutionMode = NormalizeExecutionMode(entry.ExecutionMode)!,
                ItemId = entry.ItemId,
                DropChance = entry.DropChance,
                MinQuantity = entry.MinQuantity,
                MaxQuantity = entry.MaxQuantity
            });
        }

        // The table, meta, removals and new entries are committed together in this one save.
        await db.SaveChangesAsync();
        // The logged count comes from the request, so a null Entries list logs 0.
        Console.WriteLine($"[GM Drops] Saved drop table {tableId} ({dto.Entries?.Count ?? 0} entries).");

        return new GmDropTableSaveResponse
        {
            Success = true,
            Tables = await BuildDropTableDtosAsync(db)
        };
    }

    /// <summary>
    /// Looks the table up by trimmed primary key and fails if none exists.
    /// </summary>
    public async Task<GmDropTableDeleteResponse> DeleteDropTableAsync(string dropTableId)
    {
        if (string.IsNullOrWhiteSpace(dropTableId))
            return FailDelete("Drop table ID is required.");

        var tableId = dropTableId.Trim();

        await using var db = await _dbFactory.CreateDbContextAsync();
        var table = await db.DropTables!.FindAsync(tableId);
        if (table == null)
            return FailDelete("Drop table not found.");

        db.DropTables.Remove(table);
        await db.SaveChangesAsync();
        Console.WriteLine($"[GM Drops] Deleted drop table {tableId}.");

        return new GmDropTableDeleteResponse
        {
            Success = true,
            Tables = await BuildDropTableDtosAsync(db)
        };
    }

    public async Task<GmEntityTemplatesGetResponse> GetEntityTemplatesAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return new GmEntityTemplatesGetResponse
        {
            Templates = await BuildEntityTemplateDtosAsync(db)
        };
    }

    /// <summary>
    /// Creates or updates an entity template. Checks run in order: ID and name required, trimmed ID
    /// at most 12 characters, optional drop table ID at most 9 characters and present in
    /// DropTables.
    /// </summary>
    public async Task<GmEntityTemplateSaveResponse> SaveEntityTemplateAsync(EntityTemplateDto dto)
    {
        if (dto == null || string.IsNullOrWhiteSpace(dto.EntityId))
            return FailTemplateSave("Entity ID is required.");
        if (string.IsNullOrWhiteSpace(dto.Name))
            return FailTemplateSave("Name is required.");

        var entityId = dto.EntityId.Trim();
        if (entityId.Length > 12)
            return FailTemplateSave("Entity ID must be 12 characters or fewer.");

        // A blank drop table ID becomes null, which stores the template with no drop table link.
        var dropTableId = string.IsNullOrWhiteSpace(dto.DropTableId)
            ? null
            : dto.DropTableId.Trim();
        if (dropTableId != null && dropTableId.Length > 9)
            return FailTemplateSave("Drop table ID must be 9 characters or fewer.");

        await using var db = await _dbFactory.CreateDbContextAsync();

        if (!string.IsNullOrWhiteSpace(dropTableId))
        {
            var dropTable = await db.DropTables!.FindAsync(dropTableId);
            if (dropTable == null)
                return FailTemplateSave($"Drop table {dropTableId} not found.");
        }

        var template = await db.EntityTemplates!.FindAsync(entityId);
        if (template == null)
        {
            template = new EntityTemplate { EntityId = entityId };
            db.EntityTemplates!.Add(template);
        }

        template.Name = dto.Name.Trim();
        // Blank optional text is stored as null here and read back as an empty string by the DTO
        // builders.
        template.Description = string.IsNullOrWhiteSpace(dto.Description) ? null : dto.Description.Trim();
        template.DropTableId = dropTableId;
        template.DnaTemplateJson = string.IsNullOrWhiteSpace(dto.DnaTemplateJson) ? null : dto.DnaTemplateJson.Trim();
        template.OverriddenStatsJson = string.IsNullOrWhiteSpace(dto.OverriddenStatsJson)
            ? null
            : dto.OverriddenStatsJson.Trim();
        // Unrecognised or missing behavior text is saved as "Defensive".
        template.NpcBehaviorType = NormalizeNpcBehavior(dto.Behavior);
        // The ammo list is stored as a JSON array, e.g. [3, 7] becomes "[3,7]"; a null or empty
        // list is stored as null.
        template.AmmoInventoryJson = dto.AmmoInventory != null && dto.AmmoInventory.Count > 0
            ? System.Text.Json.JsonSerializer.Serialize(dto.AmmoInventory)
            : null;
        template.CombatStyle = NormalizeCombatStyle(dto.CombatStyle);

        // Only this save path catches database errors; the inner exception message is preferred
        // because it usually carries the database's own reason.
        try
        {
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            var msg = ex.InnerException?.Message ?? ex.Message;
            Console.WriteLine($"[GM Drops] Save entity template {entityId} failed: {msg}");
            return FailTemplateSave(msg);
        }

        Console.WriteLine($"[GM Drops] Saved entity template {entityId} ({template.Name}).");

        return new GmEntityTemplateSaveResponse
        {
            Success = true,
            Templates = await BuildEntityTemplateDtosAsync(db)
        };
    }

    /// <summary>
    /// Deletes by trimmed primary key and returns the refreshed template list on success.
    /// </summary>
    public async Task<GmEntityTemplateDeleteResponse> DeleteEntityTemplateAsync(string entityId)
    {
        if (string.IsNullOrWhiteSpace(entityId))
            return FailTemplateDelete("Entity ID is required.");

        var id = entityId.Trim();
        await using var db = await _dbFactory.CreateDbContextAsync();
        var template = await db.EntityTemplates!.FindAsync(id);
        if (template == null)
            return FailTemplateDelete("Entity template not found.");

        db.EntityTemplates.Remove(template);
        await db.SaveChangesAsync();
        Console.WriteLine($"[GM Drops] Deleted entity template {id}.");

        return new GmEntityTemplateDeleteResponse
        {
            Success = true,
            Templates = await BuildEntityTemplateDtosAsync(db)
        };
    }

    /// <summary>
    /// Reads all tables untracked, ordered by ID, with entries ordered by EntryId. A table with no
    /// meta row reports RollCount 1 and a null description becomes an empty string.
    /// </summary>
    private static async Task<List<DropTableDto>> BuildDropTableDtosAsync(GameAuthDbContext db)
    {
        var tables = await db.DropTables!
            .AsNoTracking()
            .Include(t => t.Meta)
            .Include(t => t.Entries)
            .OrderBy(t => t.DropTableId)
            .ToListAsync();

        var result = new List<DropTableDto>(tables.Count);
        foreach (var table in tables)
        {
            var dto = new DropTableDto
            {
                DropTableId = table.DropTableId,
                Description = table.Description ?? string.Empty,
                RollCount = table.Meta?.RollCount ?? 1,
                Entries = table.Entries
                    .OrderBy(e => e.EntryId)
                    .Select(e => new DropTableEntryDto
                    {
                        EntryId = e.EntryId,
                        ExecutionMode = e.ExecutionMode,
                        ItemId = e.ItemId,
                        DropChance = e.DropChance,
                        MinQuantity = e.MinQuantity,
                        MaxQuantity = e.MaxQuantity
                    })
                    .ToList()
            };
            result.Add(dto);
        }

        return result;
    }

    /// <summary>
    /// Links a structure prefab name to an existing drop table, creating the binding when absent.
    /// Success is reported as true with an empty error string rather than a response object.
    /// </summary>
    public async Task<(bool Ok, string Error)> UpsertStructureDropTableAsync(string prefabName, string dropTableId)
    {
        if (string.IsNullOrWhiteSpace(prefabName))
            return (false, "Prefab name is required.");
        if (string.IsNullOrWhiteSpace(dropTableId))
            return (false, "Drop table ID is required.");

        var name = prefabName.Trim();
        var tableId = dropTableId.Trim();
        if (tableId.Length > 9)
            return (false, "Drop table ID must be 9 characters or fewer.");

        await using var db = await _dbFactory.CreateDbContextAsync();
        var table = await db.DropTables!.FindAsync(tableId);
        if (table == null)
            return (false, $"Drop table {tableId} not found.");

        // Bindings are keyed by the trimmed prefab name, so relinking a prefab replaces its
        // previous drop table.
        var binding = await db.StructureDropBindings!.FindAsync(name);
        if (binding == null)
        {
            binding = new StructureDropBinding { PrefabName = name };
            db.StructureDropBindings!.Add(binding);
        }

        binding.DropTableId = tableId;
        await db.SaveChangesAsync();
        Console.WriteLine($"[GM Drops] Linked structure prefab {name} to drop table {tableId}.");
        return (true, string.Empty);
    }

    /// <summary>
    /// Suggests the next ID as one above the largest numeric suffix among IDs that parse as "ENT"
    /// plus a number, zero-padded to six digits, e.g. ENT000007 and ENT000041 give ENT000042. IDs
    /// that do not parse are ignored, so with none it returns ENT000001. The cap means it keeps
    /// returning ENT999999 once that is reached.
    /// </summary>
    private static async Task<string> SuggestNextEntityIdAsync(GameAuthDbContext db)
    {
        var ids = await db.EntityTemplates!
            .AsNoTracking()
            .Select(t => t.EntityId)
            .ToListAsync();

        var maxNumber = 0;
        foreach (var id in ids)
        {
            if (TryParseEntityIdNumber(id, out var number))
                maxNumber = Math.Max(maxNumber, number);
        }

        var next = maxNumber + 1;
        if (next > 999999)
            next = 999999;

        return $"ENT{next:D6}";
    }

    /// <summary>
    /// Trims, requires an "ENT" prefix in any letter case, then parses the rest with int.TryParse,
    /// e.g. "ent12" gives 12 and "ENTX" fails with number 0.
    /// </summary>
    private static bool TryParseEntityIdNumber(string entityId, out int number)
    {
        number = 0;
        if (string.IsNullOrWhiteSpace(entityId))
            return false;

        var trimmed = entityId.Trim();
        if (!trimmed.StartsWith("ENT", StringComparison.OrdinalIgnoreCase))
            return false;

        var suffix = trimmed[3..];
        return int.TryParse(suffix, out number);
    }

    /// <summary>
    /// Fetches one template untracked by trimmed ID. Unlike the list builder it does not hide
    /// structure templates, so any stored ID can be fetched.
    /// </summary>
    public async Task<(EntityTemplateDto? Template, string Error)> TryGetEntityTemplateAsync(string templateId)
    {
        if (string.IsNullOrWhiteSpace(templateId))
            return (null, "Entity template ID is required.");

        var id = templateId.Trim();
        await using var db = await _dbFactory.CreateDbContextAsync();
        var template = await db.EntityTemplates!
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.EntityId == id);

        if (template == null)
            return (null, $"Entity template {id} not found.");

        return (
            new EntityTemplateDto
            {
                EntityId = template.EntityId,
                Name = template.Name,
                Description = template.Description ?? string.Empty,
                DropTableId = template.DropTableId ?? string.Empty,
                DnaTemplateJson = template.DnaTemplateJson ?? string.Empty,
                OverriddenStatsJson = template.OverriddenStatsJson ?? string.Empty,
                Behavior = NormalizeNpcBehavior(template.NpcBehaviorType),
                AmmoInventory = ParseAmmoInventory(template.AmmoInventoryJson),
                CombatStyle = NormalizeCombatStyle(template.CombatStyle)
            },
            null!);
    }

    private static async Task<List<EntityTemplateDto>> BuildEntityTemplateDtosAsync(GameAuthDbContext db)
    {
        // Prefab names with a structure binding are gathered into a case-insensitive set used to
        // filter the template list below.
        var structurePrefabNames = await db.StructureDropBindings!
            .AsNoTracking()
            .Select(b => b.PrefabName)
            .ToListAsync();

        var structurePrefabSet = new HashSet<string>(structurePrefabNames, StringComparer.OrdinalIgnoreCase);

        var templates = await db.EntityTemplates!
            .AsNoTracking()
            .OrderBy(t => t.EntityId)
            .ToListAsync();

        // Hides a template when its name matches a bound prefab in any letter case, or when its
        // description begins with "Structure:" with exact case.
        return templates
            .Where(t => !structurePrefabSet.Contains(t.Name)
                        && (t.Description == null || !t.Description.StartsWith("Structure:", StringComparison.Ordinal)))
            .Select(t => new EntityTemplateDto
            {
                EntityId = t.EntityId,
                Name = t.Name,
                Description = t.Description ?? string.Empty,
                DropTableId = t.DropTableId ?? string.Empty,
                DnaTemplateJson = t.DnaTemplateJson ?? string.Empty,
                OverriddenStatsJson = t.OverriddenStatsJson ?? string.Empty,
                Behavior = NormalizeNpcBehavior(t.NpcBehaviorType),
                AmmoInventory = ParseAmmoInventory(t.AmmoInventoryJson),
                CombatStyle = NormalizeCombatStyle(t.CombatStyle)
            })
            .ToList();
    }

    /// <summary>
    /// Case-insensitive match on the two named behaviors; null or any other text maps to
    /// "Defensive".
    /// </summary>
    private static string NormalizeNpcBehavior(string behavior)
    {
        if (string.Equals(behavior, "Aggressive", StringComparison.OrdinalIgnoreCase))
            return "Aggressive";
        if (string.Equals(behavior, "Passive", StringComparison.OrdinalIgnoreCase))
            return "Passive";
        return "Defensive";
    }

    /// <summary>
    /// Any input, null included, yields "FullLaser", so the stored and reported style is always
    /// that value.
    /// </summary>
    private static string NormalizeCombatStyle(string combatStyle)
    {
        const string fullLaser = "FullLaser";
        if (string.Equals(combatStyle, fullLaser, StringComparison.OrdinalIgnoreCase))
            return fullLaser;

        return "FullLaser";
    }

    /// <summary>
    /// Never returns null: blank text, malformed JSON, or JSON that deserializes to null all give
    /// an empty list.
    /// </summary>
    internal static List<int> ParseAmmoInventory(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new List<int>();

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<int>>(json) ?? new List<int>();
        }
        catch
        {
            return new List<int>();
        }
    }

    /// <summary>
    /// Returns canonical casing for a known mode, "Loot" for blank input, and null only for other
    /// text, which callers treat as invalid.
    /// </summary>
    private static string? NormalizeExecutionMode(string mode)
    {
        if (string.IsNullOrWhiteSpace(mode))
            return "Loot";
        if (mode.Equals("Loot", StringComparison.OrdinalIgnoreCase))
            return "Loot";
        if (mode.Equals("Scavenge", StringComparison.OrdinalIgnoreCase))
            return "Scavenge";
        return null;
    }

    /// <summary>
    /// Failure responses leave the table and template lists unset; only Success and Error are
    /// filled.
    /// </summary>
    private static GmDropTableSaveResponse FailSave(string error) =>
        new() { Success = false, Error = error };

    private static GmDropTableDeleteResponse FailDelete(string error) =>
        new() { Success = false, Error = error };

    private static GmEntityTemplateSaveResponse FailTemplateSave(string error) =>
        new() { Success = false, Error = error };

    private static GmEntityTemplateDeleteResponse FailTemplateDelete(string error) =>
        new() { Success = false, Error = error };
}
