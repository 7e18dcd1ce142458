/*
 * Fills the item-definition table and the home station. SeedAsync imports a CSV, but only into an
 * empty table. It derives category, volume per unit and stack size from the numeric id ranges, and
 * takes only the name and a stack flag from the file. SeedEssentialsAsync works from a fixed
 * in-code list and adds only the ids that are not yet stored. It then adds or repositions the
 * "SP0000001" station. Each method opens its own context from the factory and writes everything in
 * a single SaveChangesAsync call. Any existing row makes SeedAsync skip the whole import, so if
 * SeedEssentialsAsync runs first, the CSV is never read.
 */
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Data.Entities;

namespace VelteDor.Server.Services;

/// <summary>
/// Seeds the item_definitions table from CSV on server first start.
/// Runs only if the table is empty.
/// </summary>
public static class ItemDefinitionSeeder
{
    public static async Task SeedAsync(IDbContextFactory<GameAuthDbContext> dbFactory, string csvPath)
    {
        await using var db = await dbFactory.CreateDbContextAsync();

        // Any row at all stops the import, including rows inserted by SeedEssentialsAsync; there
        // is no per-id merge here.
        if (await db.ItemDefinitions.AnyAsync())
        {
            Console.WriteLine("[ItemDefinitionSeeder] Items already seeded, skipping.");
            return;
        }

        Console.WriteLine($"[ItemDefinitionSeeder] Seeding from {csvPath}...");

        // A missing file only logs and returns, so the table stays empty and nothing throws.
        if (!File.Exists(csvPath))
        {
            Console.WriteLine($"[ItemDefinitionSeeder] ERROR: CSV not found at {csvPath}");
            return;
        }

        // The whole file is read at once, and its first line is treated as a header and skipped
        // below.
        var lines = await File.ReadAllLinesAsync(csvPath);
        var count = 0;

        // Skip header row
        foreach (var line in lines.Skip(1))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // This is a plain comma split with no quote handling. A name containing a comma shifts
            // the later columns, so the id column then holds other text and the row is likely
            // skipped or misread.
            var cols = line.Split(',');
            // Column 0 is never read. Rows need at least the name and id columns, which are
            // columns 1 and 2.
            if (cols.Length < 3) continue;

            var name     = cols[1].Trim();
            var idStr    = cols[2].Trim();
            // A fourth column reading "yes" in any letter case sets the flag. Only the Prop and
            // Blueprint branches use it.
            var stacksTo100 = cols.Length > 3 && cols[3].Trim().ToLower() == "yes";

            // Rows with a blank name or a non-integer id are dropped silently, so count reflects
            // added rows only.
            if (string.IsNullOrWhiteSpace(name) || !int.TryParse(idStr, out var definitionId))
                continue;

            string category;
            int volumePerUnit;
            int? maxStackUnits;

            // The branches map id ranges to fixed values. Example: id 300 with "yes" lands in
            // 267..466 and becomes a Prop with volume 2 and stacks of 100. Id 500 falls to the
            // final Blueprint branch.
            if (definitionId == 1)
            {
                category       = "Currency";
                volumePerUnit  = 0;
                // The currency id is the only one whose MaxStackUnits is left null.
                maxStackUnits  = null;
            }
            else if (definitionId >= 2 && definitionId <= 16)
            {
                category       = "Ammunition";
                volumePerUnit  = 0;
                maxStackUnits  = 10000;
            }
            else if (definitionId == 66)
            {
                category       = "Ship Module";
                volumePerUnit  = 5;
                maxStackUnits  = 1;
            }
            else if (definitionId >= 17 && definitionId <= 65)
            {
                category       = "Element";
                volumePerUnit  = 1;
                maxStackUnits  = 1000;
            }
            else if (definitionId >= 67 && definitionId <= 266)
            {
                category       = "Ship Module";
                volumePerUnit  = 5;
                maxStackUnits  = 1;
            }
            else if (definitionId >= 267 && definitionId <= 466)
            {
                category       = "Prop";
                volumePerUnit  = 2;
                maxStackUnits  = stacksTo100 ? 100 : 1;
            }
            else
            {
                category       = "Blueprint";
                volumePerUnit  = 1;
                maxStackUnits  = stacksTo100 ? 100 : 1;
            }

            // Adds are only tracked at this point. Nothing reaches the database until the single
            // SaveChangesAsync after the loop.
            db.ItemDefinitions.Add(new Data.Entities.ItemDefinition
            {
                DefinitionId  = definitionId,
                Name          = name,
                VolumePerUnit = volumePerUnit,
                MaxStackUnits = maxStackUnits,
                Category      = category,
                ModuleStatsJson = definitionId == 66
                    ? "{\"Mass\":1000,\"Thrust\":0,\"MaxSpeedContribution\":0,\"StructureValue\":100,\"ShieldValue\":0,\"EnergyCapacity\":1000,\"EnergyProduction\":3,\"Thermal_Capacity\":1000,\"Heat_Generation_Passive\":0,\"Cooling_Capacity_Rate\":20,\"StorageCapacity\":10}"
                    : null,
            });
            count++;
        }

        // All parsed rows are written together in this one call.
        await db.SaveChangesAsync();
        Console.WriteLine($"[ItemDefinitionSeeder] Seeded {count} item definitions.");
    }

    /// <summary>
    /// Inserts the definitions and the home station a fresh database needs: currency, the starter
    /// kit's items, the modules the starting ships are built of, the store's default listings, the
    /// building materials cities and crafting take, the empty and filled blueprints and the home
    /// station "SP0000001" (placed at
    /// <paramref name="homeStation"/>, the origin when null). Safe to call on every startup: only
    /// the ids and the station that are missing are added; a given <paramref name="homeStation"/>
    /// moves a station that stands elsewhere.
    /// </summary>
    public static async Task SeedEssentialsAsync(IDbContextFactory<GameAuthDbContext> dbFactory, VelteDor.Shared.World.WorldPos? homeStation = null)
    {
        // A fresh context per call keeps this independent of any context SeedAsync used earlier.
        await using var db = await dbFactory.CreateDbContextAsync();

        // The spread expands to ids 26..65, each named "Element " plus (id - 16). Id 26 becomes
        // "Element 10" and id 65 becomes "Element 49", continuing the 17 → "Element 1" numbering.
        // Ids 19..25 carry their own names instead.
        Data.Entities.ItemDefinition[] essentials =
        [
            new() { DefinitionId = 1,   Name = "Galactic Credit", VolumePerUnit = 0, Category = "Currency" },
            new() { DefinitionId = 3,   Name = "Fuel",            VolumePerUnit = 0, MaxStackUnits = 10000, Category = "Ammunition" },
            new() { DefinitionId = 17,  Name = "Element 1",       VolumePerUnit = 1, MaxStackUnits = 1000, Category = "Element" },
            new() { DefinitionId = 18,  Name = "Element 2",       VolumePerUnit = 1, MaxStackUnits = 1000, Category = "Element" },
            new() { DefinitionId = 19,  Name = "Water",           VolumePerUnit = 1, MaxStackUnits = 1000, Category = "Element" },
            new() { DefinitionId = 20,  Name = "Iron",            VolumePerUnit = 1, MaxStackUnits = 1000, Category = "Element" },
            new() { DefinitionId = 21,  Name = "Titanium",        VolumePerUnit = 1, MaxStackUnits = 1000, Category = "Element" },
            new() { DefinitionId = 22,  Name = "Silicon",         VolumePerUnit = 1, MaxStackUnits = 1000, Category = "Element" },
            new() { DefinitionId = 23,  Name = "Aluminum",        VolumePerUnit = 1, MaxStackUnits = 1000, Category = "Element" },
            new() { DefinitionId = 24,  Name = "Copper",          VolumePerUnit = 1, MaxStackUnits = 1000, Category = "Element" },
            new() { DefinitionId = 25,  Name = "Carbon",          VolumePerUnit = 1, MaxStackUnits = 1000, Category = "Element" },
            // The rest of the minable ores (HarvestConstants' 17 to 65), numbered as Element 1 and 2 are.
            .. Enumerable.Range(26, 40).Select(id => new Data.Entities.ItemDefinition { DefinitionId = id, Name = $"Element {id - 16}", VolumePerUnit = 1, MaxStackUnits = 1000, Category = "Element" }),
            new() { DefinitionId = 66,  Name = "Shuttle One", VolumePerUnit = 5, MaxStackUnits = 1, Category = "Ship Module", Type = "Module", Subtype = "Cockpit",
                ModuleStatsJson = "{\"Mass\":1000,\"Thrust\":0,\"MaxSpeedContribution\":0,\"StructureValue\":100,\"ShieldValue\":0,\"EnergyCapacity\":1000,\"EnergyProduction\":3,\"Thermal_Capacity\":1000,\"Heat_Generation_Passive\":0,\"Cooling_Capacity_Rate\":20,\"StorageCapacity\":10}" },
            new() { DefinitionId = 67,  Name = "Ship Module 1",   VolumePerUnit = 5, MaxStackUnits = 1,    Category = "Ship Module" },
            new() { DefinitionId = 68,  Name = "Ship Module 2",   VolumePerUnit = 5, MaxStackUnits = 1,    Category = "Ship Module" },
            new() { DefinitionId = 69,  Name = "Ship Module 3",   VolumePerUnit = 5, MaxStackUnits = 1,    Category = "Ship Module" },
            new() { DefinitionId = 70,  Name = "Ship Module 4",   VolumePerUnit = 5, MaxStackUnits = 1,    Category = "Ship Module" },
            new() { DefinitionId = 71,  Name = "Ship Module 5",   VolumePerUnit = 5, MaxStackUnits = 1,    Category = "Ship Module" },
            new() { DefinitionId = 72,  Name = "Landing Gear", VolumePerUnit = 5, MaxStackUnits = 1, Category = "Ship Module", Type = "Module", Subtype = "Structural",
                ModuleStatsJson = "{\"Mass\":10}" },
            new() { DefinitionId = 73,  Name = "Kestrel Engine", VolumePerUnit = 5, MaxStackUnits = 1, Category = "Ship Module", Type = "Module", Subtype = "Engine",
                ModuleStatsJson = "{\"Mass\":100,\"Thrust\":20000}" },
            new() { DefinitionId = 74,  Name = "Micro Arc Ionizer", VolumePerUnit = 5, MaxStackUnits = 1, Category = "Ship Module", Type = "Module",
                ModuleStatsJson = "{\"Mass\":20,\"ShipSlot\":\"Engine\",\"EnginePartRole\":\"Feed\",\"EngineFamily\":\"Arc\"}" },
            new() { DefinitionId = 75,  Name = "Constriction Stator Ring", VolumePerUnit = 5, MaxStackUnits = 1, Category = "Ship Module", Type = "Module",
                ModuleStatsJson = "{\"Mass\":20,\"Thrust\":20000,\"ShipSlot\":\"Engine\",\"EnginePartRole\":\"Thrust\",\"EngineFamily\":\"Arc\"}" },
            new() { DefinitionId = 76,  Name = "Basic Heat Control Unit", VolumePerUnit = 5, MaxStackUnits = 1, Category = "Ship Module", Type = "Module",
                ModuleStatsJson = "{\"Mass\":20,\"Cooling_Capacity_Rate\":20}" },
            new() { DefinitionId = 77,  Name = "Basic Energy Reactor", VolumePerUnit = 5, MaxStackUnits = 1, Category = "Ship Module", Type = "Module",
                ModuleStatsJson = "{\"Mass\":50,\"EnergyCapacity\":500,\"EnergyProduction\":5}" },
            new() { DefinitionId = 78,  Name = "Basic Blaster", VolumePerUnit = 5, MaxStackUnits = 1, Category = "Ship Module", Type = "Module", Subtype = "DirectionalWeapon",
                ModuleStatsJson = "{\"Mass\":30,\"BaseDamage\":20,\"FireRate\":4,\"ProjectileSpeed\":500,\"ProjectileLifetime\":2}" },
            new() { DefinitionId = 79,  Name = "Kestrel Storage Box", VolumePerUnit = 5, MaxStackUnits = 1, Category = "Ship Module", Type = "Module", Subtype = "StorageModule",
                ModuleStatsJson = "{\"Mass\":50,\"StorageCapacity\":30}" },
            new() { DefinitionId = 80,  Name = "Basic Miner", VolumePerUnit = 5, MaxStackUnits = 1, Category = "Ship Module", Type = "Module", Subtype = "Miner",
                ModuleStatsJson = "{\"Mass\":30,\"HarvestSpeed\":1}" },
            new() { DefinitionId = 81,  Name = "Kestrel Phoenix Wing", VolumePerUnit = 5, MaxStackUnits = 1, Category = "Ship Module", Type = "Module", Subtype = "Structural",
                ModuleStatsJson = "{\"Mass\":20}" },
            new() { DefinitionId = 82,  Name = "Phoenix Wing", VolumePerUnit = 5, MaxStackUnits = 1, Category = "Ship Module", Type = "Module", Subtype = "Structural",
                ModuleStatsJson = "{\"Mass\":20}" },
            new() { DefinitionId = 83,  Name = "Basic Engine", VolumePerUnit = 5, MaxStackUnits = 1, Category = "Ship Module", Type = "Module", Subtype = "Engine",
                ModuleStatsJson = "{\"Mass\":100,\"Thrust\":20000}" },
            new() { DefinitionId = 267, Name = "M.O.D ER-1",      VolumePerUnit = 2, MaxStackUnits = 1,    Category = "Prop" },
            new() { DefinitionId = 467, Name = "Empty Blueprint", VolumePerUnit = 1, MaxStackUnits = 1,    Category = "Blueprint" },
            new() { DefinitionId = 468, Name = "Ship Blueprint",  VolumePerUnit = 1, MaxStackUnits = 1,    Category = "Blueprint" },
        ];
        var essentialIds = essentials.Select(e => e.DefinitionId).ToList();
        // Only ids are fetched. A stored row with an essential id keeps its stored name, volume
        // and stats even when the list here differs, because existing rows are never updated.
        var present = await db.ItemDefinitions.Where(i => essentialIds.Contains(i.DefinitionId)).Select(i => i.DefinitionId).ToListAsync();
        // When every id is already present, missing is empty and the AddRange below adds nothing.
        var missing = essentials.Where(e => !present.Contains(e.DefinitionId)).ToList();
        db.ItemDefinitions.AddRange(missing);

        // The station is identified only by this fixed id. Other station fields are not checked.
        bool stationMissing = !await db.ServiceProviders.AnyAsync(p => p.ServiceProviderId == "SP0000001");
        if (stationMissing)
        {
            // A null homeStation places a new station at the origin, and its cell and offset
            // components are copied into the row separately.
            var at = homeStation ?? VelteDor.Shared.World.WorldPos.FromMeters(0, 0, 0);
            // A new station goes into sector 1 and offers a JSON list of two services, Crafting
            // and Trading.
            db.ServiceProviders.Add(new ServiceProvider
            {
                ServiceProviderId = "SP0000001",
                DisplayName = "Home Station",
                SectorId = 1,
                CellX = at.Cx, CellY = at.Cy, CellZ = at.Cz,
                PosX = at.Ox, PosY = at.Oy, PosZ = at.Oz,
                ServicesJson = "[\"Crafting\",\"Trading\"]",
                CreatedAt = DateTime.UtcNow,
            });
        }
        // A station placed for an older seed moves to where this universe puts it.
        else if (homeStation is { } at)
        {
            // The station is loaded as a tracked entity so that the tuple assignment below is
            // picked up by change tracking. Assigning the same coordinates it already has counts
            // as no change.
            var station = await db.ServiceProviders.SingleAsync(p => p.ServiceProviderId == "SP0000001");
            (station.CellX, station.CellY, station.CellZ, station.PosX, station.PosY, station.PosZ) = (at.Cx, at.Cy, at.Cz, at.Ox, at.Oy, at.Oz);
        }

        // With nothing missing and either no homeStation or an unchanged position, nothing is
        // saved and nothing is logged. Example: a second startup with the same homeStation writes
        // nothing.
        if (db.ChangeTracker.HasChanges())
        {
            await db.SaveChangesAsync();
            // The message counts items and mentions a newly created station. A moved station is
            // saved but not mentioned.
            Console.WriteLine($"[ItemDefinitionSeeder] Seeded {missing.Count} essential items{(stationMissing ? " and the home station" : "")}.");
        }
    }
}
