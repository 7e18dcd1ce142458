/*
 * Calls the server's city, crafting, blueprint, ship-roster, trade, loot, ship-stats and
 * world-change services directly, with no network client. Each test gets its own new test
 * database. A static table of item definitions is merged into the process-wide item catalogue and
 * also written into each new database, so lookups in either place find the same ids. Helpers
 * create pilots with a saved state homed at the station, create station storage and grant items.
 * The trade helper drives two sessions through invite, offer and lock, and leaves only the
 * confirms to each test.
 */
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using VelteDor.Data.Entities;
using VelteDor.Server.Net;
using VelteDor.Server.Services;
using VelteDor.Server.World;
using VelteDor.Shared.DropDestruction;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.World;
using Xunit;
using ItemRow = VelteDor.Data.Entities.ItemDefinition;
using SharedItem = VelteDor.Shared.Items.ItemDefinition;

namespace VelteDor.Tests;

/// <summary>Cities, research and crafting, blueprints and account ships, trade, loot and world changes against PostgreSQL.</summary>
public class CityCraftTradeTests
{
    /// <summary>
    /// Ids of the six raw resources used as materials. Each is defined in Items with a volume of 1.
    /// </summary>
    private const int Iron = 20, Titanium = 21, Silicon = 22, Aluminum = 23, Copper = 24, Carbon = 25;
    /// <summary>
    /// Hull is a structural module and Engine an engine module, each with a volume of 5 in Items.
    /// </summary>
    private const int Hull = 66, Engine = 100;
    private const string Station = "SP0000001";

    /// <summary>
    /// The definitions every test needs. The Name strings matter: layouts name their parts as
    /// "Shuttle One" and "Basic Engine", and the builds below take the matching Hull and Engine
    /// units from storage. The blueprint ids come from BlueprintRegistryKeys.
    /// </summary>
    private static readonly SharedItem[] Items =
    {
        Resource(Iron, "Iron"), Resource(Titanium, "Titanium"), Resource(Silicon, "Silicon"),
        Resource(Aluminum, "Aluminum"), Resource(Copper, "Copper"), Resource(Carbon, "Carbon"),
        new() { Id = Hull, Name = "Shuttle One", Type = ItemType.Module, VolumePerUnit = 5,
            ModuleStats = new ModuleStats { Subtypes = new[] { ItemSubtype.Structural }, Mass = 1000, StructureValue = 100 } },
        new() { Id = Engine, Name = "Basic Engine", Type = ItemType.Module, VolumePerUnit = 5,
            ModuleStats = new ModuleStats { Subtypes = new[] { ItemSubtype.Engine }, Thrust = 50 } },
        new() { Id = BlueprintRegistryKeys.EmptyBlueprintDefinitionId, Name = "Empty Blueprint", Type = ItemType.Blueprint, VolumePerUnit = 1 },
        new() { Id = BlueprintRegistryKeys.FilledBlueprintDefinitionId, Name = "Ship Blueprint", Type = ItemType.Blueprint, VolumePerUnit = 1 },
    };

    /// <summary>
    /// Each resource is a plain item with a volume of 1 and no module stats.
    /// </summary>
    private static SharedItem Resource(int id, string name) =>
        new() { Id = id, Name = name, Type = ItemType.Resource, VolumePerUnit = 1 };

    [Fact]
    public async Task City_DeployChargesOnce_RenamesAndSavesDnaWithItsPowerBalance()
    {
        using var tdb = await NewDatabaseAsync();
        var inventory = new DbInventoryService(tdb.Factory);
        var account = await NewPilotAsync(tdb, 201, "Mara");
        // Slot 1's cargo, with capacity 5000, takes all the materials below.
        var cargo = await inventory.EnsureShipCargoAsync(account, 1, "Ship", 5000);
        await GiveAsync(inventory, account, cargo, (Iron, 500), (Titanium, 100), (Silicon, 100), (Aluminum, 100), (Copper, 100), (Carbon, 100));
        var cities = new PlayerCityService(tdb.Factory, inventory);

        var key = Guid.NewGuid();
        var first = await cities.DeployAnchorAsync(account, 1, WorldPos.FromMeters(10, 20, 30), new Quatf(0, 0, 0, 1), key);
        // Uses the same idempotency key twice. The second call returns the first city instead of
        // founding or charging again.
        var again = await cities.DeployAnchorAsync(account, 1, WorldPos.FromMeters(10, 20, 30), new Quatf(0, 0, 0, 1), key);
        Assert.True(first.Success && first.HasCity, first.Error);
        Assert.Equal(first.CityId, again.CityId);
        // The deploy is charged once: 500 - 100 leaves 400 Iron.
        Assert.Equal(500 - 100, await tdb.UnitsAsync(cargo, Iron));

        Assert.True((await cities.RenameCityAsync(account, "Harbor")).Success);
        Assert.Equal("Harbor", (await cities.GetCityStateAsync(account)).CityName);
        // The visitor view of the only city carries the new name as well.
        Assert.Equal("Harbor", PlayerCityService.ToVisitorResponse(Assert.Single(await cities.GetAllCitiesAsync())).CityName);

        // Adds a Workbench and an Energy Cell Bank to the founding layout, and both are charged on
        // save.
        var saved = await cities.SaveCityDnaAsync(account,
            PlayerCityService.FoundingDna + "|Workbench,5,0,0,0,0,0|Energy Cell Bank,-5,0,0,0,0,0", Guid.NewGuid());
        Assert.True(saved.Success, saved.Error);
        Assert.Equal(500f, saved.EnergyCapacity);
        // Capacity and demand are derived from the saved layout. The expected demand is 12 plus
        // the anchor's own hourly demand at the default gravity radius.
        Assert.Equal(12f + CityEconomy.AnchorDemandPerHour(CityGravity.DefaultRadiusM), saved.EnergyDemand);
        // 400 after the deploy, less 70 for the Workbench and 40 for the Energy Cell Bank, leaves
        // 290 Iron.
        Assert.Equal(400 - 70 - 40, await tdb.UnitsAsync(cargo, Iron));
    }

    [Fact]
    public async Task City_DeployWithoutTheMaterials_FoundsNothingAndTakesNothing()
    {
        using var tdb = await NewDatabaseAsync();
        var inventory = new DbInventoryService(tdb.Factory);
        var account = await NewPilotAsync(tdb, 202, "Tove");
        var cargo = await inventory.EnsureShipCargoAsync(account, 1, "Ship", 5000);
        // The materials fall short: 10 Titanium where a founding takes 40, and no Aluminum or
        // Copper.
        await GiveAsync(inventory, account, cargo, (Iron, 500), (Titanium, 10), (Silicon, 100));
        var cities = new PlayerCityService(tdb.Factory, inventory);

        var response = await cities.DeployAnchorAsync(account, 1, WorldPos.FromMeters(0, 0, 0), new Quatf(0, 0, 0, 1), Guid.NewGuid());

        Assert.False(response.Success);
        Assert.False((await cities.GetCityStateAsync(account)).HasCity);
        // The failed deploy takes nothing, so all 500 Iron remain even though the Iron alone was
        // enough.
        Assert.Equal(500, await tdb.UnitsAsync(cargo, Iron));
    }

    [Fact]
    public async Task Research_CompletesWhenDue_ThenTheModuleCrafts()
    {
        using var tdb = await NewDatabaseAsync();
        var inventory = new DbInventoryService(tdb.Factory);
        var account = await NewPilotAsync(tdb, 203, "Ilse");
        await using (var db = tdb.CreateContext())
        {
            // A second provider that offers the Crafting service, which this test names for
            // research and crafting.
            db.ServiceProviders.Add(new ServiceProvider { ServiceProviderId = "SP0000009", ServicesJson = "[\"Crafting\"]", CreatedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        var cargo = await inventory.EnsureShipCargoAsync(account, 1, "Ship", 5000);
        await GiveAsync(inventory, account, cargo, (Engine, 1), (Iron, 10), (Aluminum, 4), (Silicon, 1));
        var engineStack = (await inventory.GetInventoryAsync(account)).Single(s => s.DefinitionId == Engine).StackId;
        // A session carrying only the account and a position 5 m out. It is passed to each call
        // along with the provider id.
        var session = new PlayerSession { AccountId = account, WorldPosition = WorldPos.FromMeters(5, 0, 0) };
        var crafting = new CraftingResearchService(tdb.Factory, inventory);

        // Starting research on the one Engine stack makes Engine the active research, but it is
        // not unlocked yet.
        var start = await crafting.StartResearchAsync(account, engineStack, Guid.NewGuid(), "SP0000009", session);
        Assert.True(start.Success, start.ErrorMessage);
        Assert.Equal(Engine, start.State.ActiveResearchModuleDefinitionId);
        Assert.DoesNotContain(Engine, start.State.UnlockedModuleDefinitionIds);

        // A tick five minutes ahead finds the job due and completes it.
        await crafting.TickAsync(DateTime.UtcNow.AddMinutes(5));
        var state = await crafting.GetStateAsync(account);
        Assert.Contains(Engine, state.UnlockedModuleDefinitionIds);
        // Active research id 0 after completion means no research is running.
        Assert.Equal(0, state.ActiveResearchModuleDefinitionId);

        var craft = await crafting.CraftModuleAsync(account, Engine, 1, Guid.NewGuid(), "SP0000009", session);
        Assert.True(craft.Success, craft.ErrorMessage);
        // One Engine in the hold means the research consumed the sample and the craft made this
        // unit. 10 Iron given, less 10 used, leaves 0.
        Assert.Equal(1, await tdb.UnitsAsync(cargo, Engine));
        Assert.Equal(0, await tdb.UnitsAsync(cargo, Iron));
    }

    [Fact]
    public async Task Craft_RetriedWithTheSameRequestId_TakesTheMaterialsOnce()
    {
        using var tdb = await NewDatabaseAsync();
        var inventory = new DbInventoryService(tdb.Factory);
        var account = await NewPilotAsync(tdb, 207, "Greta");
        await using (var db = tdb.CreateContext())
        {
            db.ServiceProviders.Add(new ServiceProvider { ServiceProviderId = "SP0000009", ServicesJson = "[\"Crafting\"]", CreatedAt = DateTime.UtcNow });
            // Engine is unlocked in advance, so this test crafts without any research.
            db.AccountUnlockedModules.Add(new AccountUnlockedModule { AccountId = account, ModuleDefinitionId = Engine, UnlockedAtUtc = DateTimeOffset.UtcNow });
            await db.SaveChangesAsync();
        }
        var cargo = await inventory.EnsureShipCargoAsync(account, 1, "Ship", 5000);
        // Enough materials for two crafts: twice 10 Iron, 4 Aluminum and 1 Silicon.
        await GiveAsync(inventory, account, cargo, (Iron, 20), (Aluminum, 8), (Silicon, 2));
        var session = new PlayerSession { AccountId = account, WorldPosition = WorldPos.FromMeters(5, 0, 0) };
        var crafting = new CraftingResearchService(tdb.Factory, inventory);

        var craftId = Guid.NewGuid();
        Assert.True((await crafting.CraftModuleAsync(account, Engine, 1, craftId, "SP0000009", session)).Success);
        // The client resends the same request (a lost response): it is the same craft, not a second one.
        Assert.True((await crafting.CraftModuleAsync(account, Engine, 1, craftId, "SP0000009", session)).Success);

        Assert.Equal(1, await tdb.UnitsAsync(cargo, Engine));
        // Only one craft's worth is taken: 20, 8 and 2 become 10, 4 and 1.
        Assert.Equal((10, 4, 1), (await tdb.UnitsAsync(cargo, Iron), await tdb.UnitsAsync(cargo, Aluminum), await tdb.UnitsAsync(cargo, Silicon)));

        // Short of the last material, a craft fails and gives back the ones it took.
        Assert.True((await inventory.ConsumeItemAsync(account, cargo, Silicon, 1, Guid.NewGuid(), "Test")).Success);
        Assert.False((await crafting.CraftModuleAsync(account, Engine, 1, Guid.NewGuid(), "SP0000009", session)).Success);
        // Both are still at one craft's worth, 10 and 4.
        Assert.Equal((10, 4), (await tdb.UnitsAsync(cargo, Iron), await tdb.UnitsAsync(cargo, Aluminum)));
    }

    [Fact]
    public async Task Blueprint_ModulesSplitOverTwoStacksInOneStorage_AreAllConsumed()
    {
        using var tdb = await NewDatabaseAsync();
        var inventory = new DbInventoryService(tdb.Factory);
        var account = await NewPilotAsync(tdb, 206, "Pia");
        var storage = await NewStationStorageAsync(inventory, account);
        await GiveAsync(inventory, account, storage, (Hull, 1), (Engine, 1), (BlueprintRegistryKeys.EmptyBlueprintDefinitionId, 1));
        // A second Engine unit, added with a last argument the first one lacks, so it is kept as
        // its own stack in the same storage. The layout needs two Basic Engines.
        Assert.True((await inventory.AddItemAsync(account, storage, Engine, 1, Guid.NewGuid(), "Test", null, "size:2")).Success);
        const string dna = "~n:Twin|Shuttle One,0,0,0,0,0,0|Basic Engine,0,0,-1,0,0,0|Basic Engine,0,0,1,0,0,0";
        var registry = new BlueprintRegistryService(tdb.Factory);
        var repository = new PlayerStateRepository(tdb.Factory);
        var builder = new ShipBlueprintBuildService(tdb.Factory, inventory, registry, repository, new AccountShipService(repository, inventory));
        // Gets the registry id for this layout and passes it with the layout to fill the empty
        // blueprint.
        var saved = await inventory.SaveEmptyBlueprintAsync(account, await registry.RegisterOrGetAsync(dna), dna, Guid.NewGuid());
        Assert.True(saved.Success, saved.Error);

        var start = await builder.StartBuildAsync(account, saved.ResultStackId, Station, Guid.NewGuid(), null);

        Assert.True(start.Success, start.Error);
        // Both Engine stacks and the Hull are consumed, leaving 0 of each.
        Assert.Equal((0, 0), (await tdb.UnitsAsync(storage, Engine), await tdb.UnitsAsync(storage, Hull)));
    }

    [Fact]
    public async Task Blueprint_RegisteredAndBuilt_AddsTheShipToTheRoster()
    {
        using var tdb = await NewDatabaseAsync();
        var inventory = new DbInventoryService(tdb.Factory);
        var account = await NewPilotAsync(tdb, 204, "Oskar");
        var storage = await NewStationStorageAsync(inventory, account);
        await GiveAsync(inventory, account, storage, (Hull, 1), (Engine, 1), (BlueprintRegistryKeys.EmptyBlueprintDefinitionId, 1));
        const string dna = "~n:Scout|Shuttle One,0,0,0,0,0,0|Basic Engine,0,0,-1,0,0,0";
        var registry = new BlueprintRegistryService(tdb.Factory);
        var repository = new PlayerStateRepository(tdb.Factory);
        var ships = new AccountShipService(repository, inventory);
        var builder = new ShipBlueprintBuildService(tdb.Factory, inventory, registry, repository, ships);

        var blueprintId = await registry.RegisterOrGetAsync(dna);
        // Registering the same layout again returns the same id and adds no new entry.
        Assert.Equal(blueprintId, await registry.RegisterOrGetAsync(dna));
        var saved = await inventory.SaveEmptyBlueprintAsync(account, blueprintId, dna, Guid.NewGuid());
        Assert.True(saved.Success, saved.Error);

        var start = await builder.StartBuildAsync(account, saved.ResultStackId, Station, Guid.NewGuid(), null);
        Assert.True(start.Success, start.Error);
        // Completion takes the stored manufacture session; the ! requires that starting the build
        // created one.
        var built = await builder.CompleteBuildAsync(account, (await repository.GetManufactureSessionAsync(account))!);
        Assert.True(built.Success, built.Error);

        var (roster, _) = await ships.ListAsync(account);
        // The created ship's slot is listed under the name from the layout's '~n:Scout' segment.
        Assert.Contains(roster, s => s.ShipSlotId == built.CreatedShipSlotId && s.DisplayName == "Scout");
        Assert.Equal(0, await tdb.UnitsAsync(storage, Engine));
        // Completing the build clears the manufacture session.
        Assert.Null(await repository.GetManufactureSessionAsync(account));
    }

    [Fact]
    public async Task Blueprint_BuiltInOneCallWithTheRosterFull_GivesBackItsModulesAndBlueprint()
    {
        using var tdb = await NewDatabaseAsync();
        var inventory = new DbInventoryService(tdb.Factory);
        var account = await NewPilotAsync(tdb, 208, "Hugo");
        var storage = await NewStationStorageAsync(inventory, account);
        await GiveAsync(inventory, account, storage, (Hull, 1), (Engine, 1), (BlueprintRegistryKeys.EmptyBlueprintDefinitionId, 1));
        const string dna = "~n:Scout|Shuttle One,0,0,0,0,0,0|Basic Engine,0,0,-1,0,0,0";
        var registry = new BlueprintRegistryService(tdb.Factory);
        var repository = new PlayerStateRepository(tdb.Factory);
        var builder = new ShipBlueprintBuildService(tdb.Factory, inventory, registry, repository, new AccountShipService(repository, inventory));
        var saved = await inventory.SaveEmptyBlueprintAsync(account, await registry.RegisterOrGetAsync(dna), dna, Guid.NewGuid());
        Assert.True(saved.Success, saved.Error);
        // Twenty ship records fill the roster before the build.
        await repository.SaveShipRosterAsync(account, Enumerable.Range(1, 20).Select(i => new AccountShipRecord { ShipSlotId = i, ShipVisualDna = dna }).ToList());

        // Start and completion happen in one call, so a failure at ship creation has to undo what
        // the start took.
        var built = await builder.BuildFromBlueprintStackAsync(account, saved.ResultStackId, Station, Guid.NewGuid());

        Assert.False(built.Success);
        // Hull, Engine and the filled blueprint are each back at 1 unit.
        Assert.Equal((1, 1, 1), (await tdb.UnitsAsync(storage, Engine), await tdb.UnitsAsync(storage, Hull),
            await tdb.UnitsAsync(storage, BlueprintRegistryKeys.FilledBlueprintDefinitionId)));
    }

    [Fact]
    public async Task AccountShips_ListCreateSwitchAndRecycle()
    {
        using var tdb = await NewDatabaseAsync();
        var inventory = new DbInventoryService(tdb.Factory);
        var account = await NewPilotAsync(tdb, 205, "Britt");
        var storage = await NewStationStorageAsync(inventory, account);
        // Slot 1's cargo belongs to the account's starting ship, named Flamingo.
        await inventory.EnsureShipCargoAsync(account, 1, "Flamingo", 40);
        var ships = new AccountShipService(new PlayerStateRepository(tdb.Factory), inventory);

        var created = await ships.CreateAsync(account, "Heron");
        Assert.True(created.Success, created.Error);
        // Makes Heron active. The starting DNA and slot 1 are passed as given.
        var switched = await ships.SwitchAsync(account, created.Ship!.ShipSlotId, ShipVisualDNA.DefaultPlayerStartingDna, 1);
        Assert.True(switched.Success, switched.Error);
        var (roster, active) = await ships.ListAsync(account);
        Assert.Equal(2, roster.Count);
        Assert.Equal(created.Ship.ShipSlotId, active);

        // Recycling slot 1 at the station leaves Heron as the only ship.
        var recycled = await ships.RecycleAsync(account, 1, Station);
        Assert.True(recycled.Success, recycled.Error);
        Assert.Equal("Heron", Assert.Single((await ships.ListAsync(account)).Ships).DisplayName);
        // The Flamingo's hull came back to the station.
        Assert.Equal(1, await tdb.UnitsAsync(storage, Hull));
    }

    [Fact]
    public async Task Trade_MovesBothOffersOnlyWhenBothConfirm()
    {
        using var tdb = await NewDatabaseAsync();
        var (trade, sessionId, ann, annEp, bo, boEp, annStorage, boStorage) = await OpenLockedTradeAsync(tdb, Titanium);

        await trade.HandleConfirm(new TradeConfirmPacket { SessionId = sessionId }, ann, annEp);
        Assert.Equal(5, await tdb.UnitsAsync(annStorage, Iron));
        // After only Ann confirms, nothing moves: her 5 Iron stay in place and player 301 is still
        // trading.
        Assert.True(trade.IsPlayerInActiveTrade(301));

        // Bo's confirm completes the trade: the Iron and Titanium change storages and the session
        // ends.
        await trade.HandleConfirm(new TradeConfirmPacket { SessionId = sessionId }, bo, boEp);
        Assert.Equal(0, await tdb.UnitsAsync(annStorage, Iron));
        Assert.Equal(5, await tdb.UnitsAsync(boStorage, Iron));
        Assert.Equal(3, await tdb.UnitsAsync(annStorage, Titanium));
        Assert.False(trade.IsPlayerInActiveTrade(301));
    }

    [Fact]
    public async Task Trade_BothOfferStacksOfTheSameItem_EachKeepsThePartnersUnits()
    {
        using var tdb = await NewDatabaseAsync();
        var (trade, sessionId, ann, annEp, bo, boEp, annStorage, boStorage) = await OpenLockedTradeAsync(tdb, Iron);

        // Ann offers 5 Iron and Bo offers 3 Iron. A trade of the same item must still move exactly
        // each offer.
        await trade.HandleConfirm(new TradeConfirmPacket { SessionId = sessionId }, ann, annEp);
        await trade.HandleConfirm(new TradeConfirmPacket { SessionId = sessionId }, bo, boEp);

        // Ann ends with Bo's 3 and Bo with Ann's 5, not a pooled 8 or unchanged counts.
        Assert.Equal(3, await tdb.UnitsAsync(annStorage, Iron));
        Assert.Equal(5, await tdb.UnitsAsync(boStorage, Iron));
    }

    [Fact]
    public async Task Loot_DropTableRollsIntoALootBoxThatOnlyItsOwnerMayTake()
    {
        using var tdb = await NewDatabaseAsync();
        await using (var db = tdb.CreateContext())
        {
            // One roll on one entry with chance 100 and quantity fixed at 3, so looting yields
            // exactly 3 Iron.
            db.DropTables.Add(new DropTable
            {
                DropTableId = "pirate",
                Meta = new DropTableMeta { DropTableId = "pirate", RollCount = 1 },
                Entries = { new DropTableEntry { ItemId = Iron, DropChance = 100f, MinQuantity = 3, MaxQuantity = 3 } },
            });
            await db.SaveChangesAsync();
        }
        var inventory = new DbInventoryService(tdb.Factory);
        var owner = await NewPilotAsync(tdb, 401, "Kai");
        var stranger = await NewPilotAsync(tdb, 402, "Lev");
        var cargo = await inventory.EnsureShipCargoAsync(owner, 1, "Ship", 100);
        var drops = new DropTableManager(tdb.Factory);
        // Loads the drop tables from the database before any roll.
        await drops.LoadAsync();
        var spawner = new SpawnManagerService(new GmSpawnedEntityRegistry(), new GmStructureRegistry());
        // The box belongs to player 401 and holds the rolled stacks; the ! asserts that the spawn
        // returned a box.
        var box = spawner.SpawnLootBox(WorldPos.FromMeters(0, 0, 0), 1, 401, drops.RollDropTable("pirate", DropExecutionMode.Loot))!;
        var looting = new LootBoxInteractionService(spawner.LootBoxes, inventory, new DestructionHandler(tdb.Factory, drops, spawner));
        var request = new LootBoxInteractRequest { LootBoxEntityId = box.StructureEntityId, LootAll = true };

        // Player 402 is refused before the owner loots, so the box still holds its 3 Iron when the
        // owner takes everything.
        var refused = await looting.TryLootAsync(new PlayerSession { PlayerId = 402, AccountId = stranger, IsReady = true }, request);
        var taken = await looting.TryLootAsync(new PlayerSession { PlayerId = 401, AccountId = owner, IsReady = true }, request);

        Assert.False(refused.Success);
        Assert.True(taken.Success, taken.Error);
        Assert.Equal(3, await tdb.UnitsAsync(cargo, Iron));
        // Taking everything removes the box from the spawner's registry.
        Assert.Null(spawner.LootBoxes.TryGetByStructureEntityId(box.StructureEntityId));

        // Of two like stacks, the one looted by its index is the one that leaves the box.
        var pair = spawner.SpawnLootBox(WorldPos.FromMeters(0, 0, 0), 1, 401, [new() { DefinitionId = Iron, Units = 2 }, new() { DefinitionId = Iron, Units = 4 }])!;
        var second = await looting.TryLootAsync(new PlayerSession { PlayerId = 401, AccountId = owner, IsReady = true },
            new LootBoxInteractRequest { LootBoxEntityId = pair.StructureEntityId, LootAll = false, StackIndex = 1 });
        Assert.True(second.Success, second.Error);
        // Index 1 is the 4-unit stack, so the 2-unit stack remains and the hold goes from 3 to 7
        // Iron.
        Assert.Equal(2, Assert.Single(second.RemainingStacks).Units);
        Assert.Equal(3 + 4, await tdb.UnitsAsync(cargo, Iron));
    }

    [Fact]
    public void Loot_MergedStacksKeepTheirTagAndCustomData()
    {
        // No database factory is passed, because merging works only on the stacks it is given.
        var drops = new DropTableManager(null!);
        const string Data = "{\"BlueprintId\":\"7\"}";

        var merged = drops.MergeStacks(
        [
            new LootItemStack { DefinitionId = BlueprintRegistryKeys.FilledBlueprintDefinitionId, Units = 1, MetaTag = "7", CustomData = Data },
            new LootItemStack { DefinitionId = Iron, Units = 2 },
        ]);

        // The filled blueprint stack keeps its MetaTag and CustomData through the merge, next to
        // the Iron stack.
        var blueprint = Assert.Single(merged, s => s.DefinitionId == BlueprintRegistryKeys.FilledBlueprintDefinitionId);
        Assert.Equal(("7", Data), (blueprint.MetaTag, blueprint.CustomData));
    }

    [Fact]
    public async Task ShipStats_SumTheModulesOfTheDna_StructuralPartsScaleWithSize()
    {
        using var tdb = await NewDatabaseAsync();
        var account = await NewPilotAsync(tdb, 206, "Nils");

        // The Hull part carries a trailing size step of 2, and the engine parts have none.
        var stats = await new ShipStatsService(tdb.Factory).UpdateStatsAsync(account,
            "Shuttle One,0,0,0,0,0,0,2|Basic Engine,0,0,-1,0,0,0|Basic Engine,0,0,1,0,0,0");

        Assert.NotNull(stats);
        // Two engines at 50 thrust each sum to 100.
        Assert.Equal(100f, stats.Thrust);
        // Hull mass 1000 scaled by the volume factor for size step 2, compared to two decimal
        // places. The engines' stats set no mass.
        Assert.Equal(1000f * (float)ModuleSizeSteps.VolumeFactor(2), stats.Mass, 2);
        // A new stats row starts at full structure.
        Assert.Equal(stats.MaxStructure, stats.CurrentStructure);
    }

    [Fact]
    public async Task WorldChange_IsThereAfterTheStoreReloads()
    {
        using var tdb = await NewDatabaseAsync();
        var store = new WorldChangeStore(tdb.Factory);
        // Loads existing changes first, so the store starts from what the database holds.
        await store.LoadAsync();

        store.Apply("cell-1", "rock-7", WorldChangeKind.Depleted, "{\"left\":0}");
        // Writes pending changes to the database, waiting up to 10 seconds.
        await store.FlushAsync(TimeSpan.FromSeconds(10));

        // A second store over the same database sees only what was flushed.
        var reloaded = new WorldChangeStore(tdb.Factory);
        await reloaded.LoadAsync();
        var change = Assert.Single(reloaded.GetCell("cell-1"));
        Assert.Equal("rock-7", change.AddressKey);
        Assert.Equal((int)WorldChangeKind.Depleted, change.Kind);
        // One apply in the cell gives revision 1.
        Assert.Equal(1, reloaded.GetRevision("cell-1"));
    }

    // ----- helpers -----------------------------------------------------------------------

    /// <summary>A fresh database holding this class's item definitions, which also join the process catalogue.</summary>
    private static async Task<TestDatabase> NewDatabaseAsync()
    {
        // Locking the static array stops concurrent callers from interleaving their reads and
        // replacements of the shared catalogue. Existing entries with these ids are dropped first,
        // so repeated calls replace them instead of adding duplicates.
        lock (Items)
            ItemDatabase.Initialize(ItemDatabase.GetAll().Where(i => Items.All(m => m.Id != i.Id)).Concat(Items).ToList());
        // A new database for each test keeps other tests' accounts and stacks out.
        var tdb = TestDatabase.Create();
        await using var db = tdb.CreateContext();
        foreach (var item in Items)
        {
            // Each row mirrors a shared definition: subtypes joined by commas and module stats as
            // JSON, both null for resources and blueprints.
            db.ItemDefinitions.Add(new ItemRow
            {
                DefinitionId = item.Id,
                Name = item.Name,
                VolumePerUnit = item.VolumePerUnit,
                Type = item.Type.ToString(),
                Subtype = item.ModuleStats == null ? null : string.Join(",", item.ModuleStats.Subtypes),
                ModuleStatsJson = item.ModuleStats == null ? null : JsonSerializer.Serialize(item.ModuleStats),
            });
        }
        await db.SaveChangesAsync();
        return tdb;
    }

    private static async Task<Guid> NewPilotAsync(TestDatabase tdb, int playerId, string name)
    {
        // Adds the account under the given player id; the pilot's saved state is added next.
        var accountId = await tdb.AddAccountAsync(playerId, name);
        await using var db = tdb.CreateContext();
        // RotW 1 with the other rotation parts left at default, ship slot 1 active with the
        // default starting layout, and Station as home.
        db.PlayerStates.Add(new PlayerState
        {
            AccountId = accountId,
            RotW = 1,
            ActiveShipId = 1,
            HomeServiceProviderId = Station,
            ShipVisualDNA = ShipVisualDNA.DefaultPlayerStartingDna,
            LastSavedAt = DateTime.UtcNow,
        });
        await db.SaveChangesAsync();
        return accountId;
    }

    private static async Task<Guid> NewStationStorageAsync(DbInventoryService inventory, Guid account)
    {
        // Creates a storage named Station at the station provider, then returns the account's
        // default storage id, which the tests fill and read.
        Assert.True((await inventory.CreateStorageAsync(account, "Station", 1000, Guid.NewGuid(), "Test", Station)).Success);
        return (await inventory.EnsureDefaultStorageAsync(account, "Test")).StorageId;
    }

    private static async Task GiveAsync(DbInventoryService inventory, Guid account, Guid storage, params (int Definition, int Units)[] items)
    {
        foreach (var (definition, units) in items)
        {
            // Each grant is a separate add with its own request id.
            var result = await inventory.AddItemAsync(account, storage, definition, units, Guid.NewGuid(), "Test");
            Assert.True(result.Success, result.Error);
        }
    }

    /// <summary>
    /// Ann (player 301, 5 Iron) and Bo (player 302, 3 of <paramref name="boItem"/>) stand 10 m
    /// apart, open a trade, each offer their one stack and lock it.
    /// </summary>
    private static async Task<(TradeService Trade, Guid SessionId, PlayerSession Ann, IPEndPoint AnnEp, PlayerSession Bo, IPEndPoint BoEp, Guid AnnStorage, Guid BoStorage)>
        OpenLockedTradeAsync(TestDatabase tdb, int boItem)
    {
        var inventory = new DbInventoryService(tdb.Factory);
        var annAccount = await NewPilotAsync(tdb, 301, "Ann");
        var boAccount = await NewPilotAsync(tdb, 302, "Bo");
        var annStorage = await NewStationStorageAsync(inventory, annAccount);
        var boStorage = await NewStationStorageAsync(inventory, boAccount);
        await GiveAsync(inventory, annAccount, annStorage, (Iron, 5));
        await GiveAsync(inventory, boAccount, boStorage, (boItem, 3));

        // A real session registry binds each player to an endpoint, so TradeService can find the
        // partner by player id.
        var sessions = new SessionRegistry();
        var annEp = new IPEndPoint(IPAddress.Loopback, 40001);
        var boEp = new IPEndPoint(IPAddress.Loopback, 40002);
        var ann = sessions.BindOrCreate(annEp, "Ann", 1, annAccount, 301);
        var bo = sessions.BindOrCreate(boEp, "Bo", 1, boAccount, 302);
        // Both sessions must be ready. Bo is placed 10 m along X while Ann stays at the default
        // position.
        ann.IsReady = bo.IsReady = true;
        bo.WorldPosition = WorldPos.FromMeters(10, 0, 0);
        var sent = new List<object>();
        var trade = new TradeService(tdb.Factory);
        trade.BindSessions(sessions);
        // Outgoing packets are decoded and recorded instead of sent, under a lock, so the helper
        // can read back the invite and session ids.
        trade.BindSend((_, bytes) => { if (PacketCodec.TryDecode(bytes, out NetMsgId _, out object? m) && m != null) lock (sent) sent.Add(m); });

        await trade.HandleInviteRequest(new TradeInviteRequest { TargetPlayerId = 302 }, ann, annEp);
        // Ann invites player 302, and exactly one invite notification is expected.
        var invite = Assert.Single(sent.OfType<TradeInviteNotify>());
        await trade.HandleInviteReply(new TradeInviteReply { InviteId = invite.InviteId, Accept = true }, bo, boEp);
        // The first active session state after Bo accepts gives the session id.
        var sessionId = sent.OfType<TradeSessionStatePacket>().First(s => s.Active).SessionId;
        // Each account holds exactly one stack, so Single picks the stack to offer.
        var annStack = (await inventory.GetInventoryAsync(annAccount)).Single().StackId;
        var boStack = (await inventory.GetInventoryAsync(boAccount)).Single().StackId;
        await trade.HandleOfferUpdate(new TradeOfferUpdatePacket { SessionId = sessionId, StackId = annStack.ToString(), Add = true }, ann, annEp);
        await trade.HandleOfferUpdate(new TradeOfferUpdatePacket { SessionId = sessionId, StackId = boStack.ToString(), Add = true }, bo, boEp);
        await trade.HandleLockToggle(new TradeLockTogglePacket { SessionId = sessionId, Locked = true }, ann, annEp);
        // Both offers are now locked, so the tests only need to confirm.
        await trade.HandleLockToggle(new TradeLockTogglePacket { SessionId = sessionId, Locked = true }, bo, boEp);
        return (trade, sessionId, ann, annEp, bo, boEp, annStorage, boStorage);
    }
}
