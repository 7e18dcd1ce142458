/*
 * Runs three end-to-end scenarios against one started test server over UDP. The scenarios are
 * founding and editing a player city, researching and crafting a module at a station, and saving a
 * ship blueprint, building it and then managing the account's ships. Each test connects clients
 * for fresh account ids, sends protocol requests and waits for the matching responses. Helpers
 * write straight to the server's database to give items, enlarge the cargo hold, move a pilot to
 * the station or pull timed jobs forward. xUnit creates the fixture once for the class, so every
 * test shares one server and its data.
 */
using Microsoft.EntityFrameworkCore;
using VelteDor.Server.Services;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.World;
using Xunit;

namespace VelteDor.Tests;

/// <summary>One started server (and its database) for the city, crafting and ship jobs.</summary>
public sealed class CityCraftShipServer : IAsyncLifetime
{
    /// <summary>
    /// Shared test environment. It supplies the server's environment settings, sign-in tokens,
    /// client connections and the database the tests read and write, and it is disposed after the
    /// server.
    /// </summary>
    public ServerTestEnvironment Env { get; } = new();
    /// <summary>
    /// Assigned only in InitializeAsync and null before it, so nothing may use it until xUnit has
    /// initialised the fixture.
    /// </summary>
    public TestServer Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Removes any data directory left from an earlier run, so the server starts without stale
        // saved data. The deletion is recursive so that it succeeds even when the directory is not
        // empty.
        if (Directory.Exists(TestServer.DataDirectory)) Directory.Delete(TestServer.DataDirectory, recursive: true);
        // Starts the server with the environment's settings and the --require-auth flag. That is
        // why clients connect through Env, which supplies a token for each account.
        Server = await TestServer.StartAsync(Env.Environment(), "--require-auth");
    }

    public Task DisposeAsync()
    {
        // The server is disposed first, while the environment it was started from still exists.
        Server.Dispose();
        Env.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>Cities, research and crafting, blueprints and account ships, each from a UDP client through the started server.</summary>
public sealed class CityCraftShipJobsTests : IClassFixture<CityCraftShipServer>
{
    /// <summary>
    /// Item definition ids that the tests give, spend and check: five raw materials, one module,
    /// and the empty and filled blueprint kinds. Saving a blueprint turns an EmptyBlueprint stack
    /// into a FilledBlueprint one.
    /// </summary>
    private const int Iron = 20, Titanium = 21, Silicon = 22, Aluminum = 23, Copper = 24, Module = 67, EmptyBlueprint = 467, FilledBlueprint = 468;
    /// <summary>
    /// The station that every station job names. ConnectAtStationAsync copies its position into a
    /// pilot's saved state.
    /// </summary>
    private const string Station = "SP0000001";
    private readonly CityCraftShipServer _fx;

    public CityCraftShipJobsTests(CityCraftShipServer fx) => _fx = fx;

    /// <summary>
    /// Connects a UDP client for a new account, or for an existing one when account is given.
    /// Passing the account is how a test comes back as the same player.
    /// </summary>
    private async Task<(UdpTestClient Client, Guid AccountId)> ConnectAsync(string name, Guid? account = null)
    {
        var accountId = account ?? Guid.NewGuid();
        var (client, _) = await _fx.Env.ConnectAsync(_fx.Server.Port, accountId, name);
        return (client, accountId);
    }

    /// <summary>A pilot whose last flight ended at the home station, back in the game there.</summary>
    private async Task<(UdpTestClient Client, Guid AccountId)> ConnectAtStationAsync(string name)
    {
        var accountId = Guid.NewGuid();
        // This first client exists only to create the player's saved state, and it is disposed
        // before the position is rewritten.
        using (var first = new UdpTestClient(_fx.Server.Port))
        {
            var accept = Assert.IsType<ConnectAccept>(await first.ConnectAsync(_fx.Env.TokenFor(accountId, name), name));
            // The connect's own saves are done before its accept; the disconnect's save is the next one.
            var sent = DateTime.UtcNow;
            first.Send(NetMsgId.DisconnectNotify, new DisconnectNotify { PlayerId = accept.PlayerId, Reason = "docking" });
            // Polls up to 100 times at 50 ms intervals, about five seconds, until the saved row is
            // newer than the disconnect. If the position were rewritten before that save landed,
            // the save could overwrite it. After the last try the loop ends without failing the
            // test.
            for (int i = 0; i < 100; i++)
            {
                // Uses a new context for each poll, so each read sees the row as it is now and not
                // a copy already tracked by an earlier query.
                await using var db = _fx.Env.Database.CreateContext();
                var saved = await db.PlayerStates.SingleOrDefaultAsync(s => s.AccountId == accountId);
                if (saved != null && saved.LastSavedAt > sent)
                    break;
                await Task.Delay(50);
            }
        }
        await using (var db = _fx.Env.Database.CreateContext())
        {
            // Copies the station's cell and position into the saved state, so the next connect
            // places the pilot at the station that the station jobs name.
            var station = await db.ServiceProviders.SingleAsync(p => p.ServiceProviderId == Station);
            var state = await db.PlayerStates.SingleAsync(s => s.AccountId == accountId);
            (state.CellX, state.CellY, state.CellZ, state.PosX, state.PosY, state.PosZ) =
                (station.CellX, station.CellY, station.CellZ, station.PosX, station.PosY, station.PosZ);
            await db.SaveChangesAsync();
        }
        // Reconnects as the same account, so the server loads the rewritten position.
        return await ConnectAsync(name, accountId);
    }

    /// <summary>Gives items as a GM's creative give does, into the given storage (the default storage for Guid.Empty).</summary>
    private async Task GiveAsync(Guid accountId, Guid storageId, params (int Definition, int Units)[] items)
    {
        // Calls the service directly with the shared database factory and does not go through a
        // client.
        var give = new GmCreativeGiveService(_fx.Env.Database.Factory);
        foreach (var (definition, units) in items)
        {
            var result = await give.GiveItemAsync(accountId, definition, units, storageId.ToString(), string.Empty);
            // A failed give stops the test, with the service's error as the assertion message.
            Assert.True(result.Success, result.Error);
        }
    }

    /// <summary>
    /// The active ship's cargo hold, made roomy: the starting ship holds 40 m³, less than the building materials
    /// take. The stats row is set as a ship with more cargo modules has it, and an inventory request lets the
    /// server size the hold from it.
    /// </summary>
    private async Task<Guid> RoomyHoldAsync(UdpTestClient client, Guid accountId)
    {
        await using (var db = _fx.Env.Database.CreateContext())
        {
            // Raises the stats row's capacity to 1000, enough for the 460 material units the city
            // test gives.
            var stats = await db.ShipStats.SingleAsync(s => s.AccountId == accountId);
            stats.StorageCapacity = 1000;
            await db.SaveChangesAsync();
        }
        client.Send(NetMsgId.RequestInventory, new RequestInventoryPacket { RequestId = Guid.NewGuid() });
        // Older inventory packets may still report the old size, so the wait matches only one
        // whose active cargo storage has capacity 1000. That storage id is the hold the test then
        // fills.
        var inventory = await client.WaitForAsync<InventoryPacket>(p =>
            p.StorageCapacities.TryGetValue(p.ActiveShipCargoStorageId, out var capacity) && capacity == 1000);
        return Guid.Parse(inventory.ActiveShipCargoStorageId);
    }

    /// <summary>
    /// Sums the units of one definition in one storage, read straight from the database.
    /// </summary>
    private Task<int> UnitsAsync(Guid storageId, int definitionId) => _fx.Env.Database.UnitsAsync(storageId, definitionId);

    [Fact]
    public async Task City_DeployStateRenameAndSaveDna_AndAVisitorNearbyReceivesIt()
    {
        var (owner, ownerId) = await ConnectAsync("Mayor");
        // Both clients connect before the city exists, so the visitor can only learn of it through
        // a later state packet.
        var (visitor, _) = await ConnectAsync("Tourist");
        using var _o = owner;
        using var _v = visitor;
        var cargo = await RoomyHoldAsync(owner, ownerId);
        // Gives 300 Iron and 40 of each other material. The deploy below uses 100 Iron and all 40
        // Titanium.
        await GiveAsync(ownerId, cargo, (Iron, 300), (Titanium, 40), (Silicon, 40), (Aluminum, 40), (Copper, 40));

        owner.Send(NetMsgId.DeployCityAnchorRequest, new DeployCityAnchorRequest { RequestId = Guid.NewGuid().ToString() });
        var deployed = await owner.WaitForAsync<CityStateResponse>();
        Assert.True(deployed.Success && deployed.HasCity, deployed.Error);
        // The deploy charges the hold: 300 - 100 leaves 200 Iron, and no Titanium remains.
        Assert.Equal(300 - 100, await UnitsAsync(cargo, Iron));
        Assert.Equal(0, await UnitsAsync(cargo, Titanium));

        // The wait matches on CityId, so only the state of this city ends it.
        var nearby = await visitor.WaitForAsync<CityStateResponse>(c => c.CityId == deployed.CityId);
        Assert.Equal("Mayor", nearby.OwnerName);

        owner.Send(NetMsgId.RenameCityRequest, new RenameCityRequest { RequestId = Guid.NewGuid().ToString(), NewName = "Harbor" });
        // Waits for the state that carries the new name and checks that it is still the same city,
        // not a second one.
        Assert.Equal(deployed.CityId, (await owner.WaitForAsync<CityStateResponse>(c => c.CityName == "Harbor")).CityId);
        await visitor.WaitForAsync<CityStateResponse>(c => c.CityName == "Harbor");

        // The new layout is the founding layout with one Workbench part appended.
        string layout = PlayerCityService.FoundingDna + "|Workbench,5,0,0,0,0,0";
        owner.Send(NetMsgId.SaveCityDnaRequest, new SaveCityDnaRequest { RequestId = Guid.NewGuid().ToString(), CityDna = layout });
        // The wait ends on either the saved layout or a failure, so a rejected save is reported by
        // the next assertion instead of timing out.
        var saved = await owner.WaitForAsync<CityStateResponse>(c => c.CityDna.Contains("Workbench") || !c.Success);
        Assert.True(saved.Success, saved.Error);
        // The Workbench costs 70 Iron: 200 - 70 leaves 130.
        Assert.Equal(200 - 70, await UnitsAsync(cargo, Iron));
        await visitor.WaitForAsync<CityStateResponse>(c => c.CityDna.Contains("Workbench"));

        // The state a returning owner asks for is the saved one.
        var (back, _) = await ConnectAsync("Mayor", ownerId);
        using var _b = back;
        // The request carries no fields, and the server answers for the account the client
        // connected as.
        back.Send(NetMsgId.GetCityStateRequest, new GetCityStateRequest());
        var state = await back.WaitForAsync<CityStateResponse>();
        Assert.Equal((deployed.CityId, "Harbor"), (state.CityId, state.CityName));
        Assert.Contains("Workbench", state.CityDna);
        // The database row must agree with what the server sent: the same id, name and layout.
        await using var db = _fx.Env.Database.CreateContext();
        var city = await db.PlayerCities.SingleAsync(c => c.AccountId == ownerId);
        Assert.Equal(("Harbor", deployed.CityId), (city.CityName, city.Id));
        Assert.Contains("Workbench", city.CityDna);
    }

    [Fact]
    public async Task Crafting_StateResearchAndCraft_AtTheHomeStation()
    {
        // Starts the pilot at the station, which the research and crafting requests name as their
        // service provider.
        var (pilot, pilotId) = await ConnectAtStationAsync("Smith");
        using var _p = pilot;
        // Gets the cargo storage of ship slot 1, which receives the research sample; the ! asserts
        // that it exists.
        var cargo = (await new DbInventoryService(_fx.Env.Database.Factory).GetShipCargoStorageIdAsync(pilotId, 1))!.Value;
        await GiveAsync(pilotId, cargo, (Module, 2));
        // Crafting takes its materials from, and puts the module in, the account's storage at the station.
        await GiveAsync(pilotId, Guid.Empty, (Iron, 12), (Aluminum, 5), (Silicon, 2));
        Guid sample, storage;
        await using (var db = _fx.Env.Database.CreateContext())
        {
            // The single Module stack in the hold is the research sample, and SingleAsync fails
            // the test if the give produced more than one stack.
            sample = await db.InventoryStacks.Where(s => s.StorageId == cargo && s.DefinitionId == Module).Select(s => s.StackId).SingleAsync();
            // The account's default storage is where crafting takes materials from and puts the
            // product.
            storage = await db.StorageContainers.Where(c => c.OwnerAccountId == pilotId && c.IsDefault).Select(c => c.StorageId).SingleAsync();
        }

        pilot.Send(NetMsgId.CraftingStateRequest, new CraftingStateRequest { RequestId = Guid.NewGuid().ToString() });
        // A new account has no unlocked modules before any research.
        Assert.Empty((await pilot.WaitForAsync<CraftingStatePacket>()).UnlockedModuleDefinitionIds);

        pilot.Send(NetMsgId.ResearchStartRequest, new ResearchStartRequest
        {
            RequestId = Guid.NewGuid().ToString(), StackInstanceId = sample.ToString(), ServiceProviderId = Station,
        });
        var research = await pilot.WaitForAsync<ResearchStartResponse>();
        Assert.True(research.Success, research.ErrorMessage);
        Assert.Equal(Module, research.State.ActiveResearchModuleDefinitionId);
        // Research takes one unit of the two-unit sample, leaving 1 in the hold.
        Assert.Equal(1, await UnitsAsync(cargo, Module));

        // The research runs its time (here: its completion moved to now); the next state request settles it.
        await using (var db = _fx.Env.Database.CreateContext())
            await db.AccountResearchJobs.Where(j => j.AccountId == pilotId)
                .ExecuteUpdateAsync(j => j.SetProperty(x => x.CompletionTimestampMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        // The state request is what completes the due job, and the wait passes once Module appears
        // as unlocked.
        pilot.Send(NetMsgId.CraftingStateRequest, new CraftingStateRequest { RequestId = Guid.NewGuid().ToString() });
        await pilot.WaitForAsync<CraftingStatePacket>(s => s.UnlockedModuleDefinitionIds.Contains(Module));

        var craftId = Guid.NewGuid().ToString();
        // Crafts one Module at the station, with a request id kept in craftId.
        pilot.Send(NetMsgId.CraftModuleRequest, new CraftModuleRequest { RequestId = craftId, ModuleDefinitionId = Module, ServiceProviderId = Station });
        var craft = await pilot.WaitForAsync<CraftModuleResponse>();
        Assert.True(craft.Success, craft.ErrorMessage);
        // One Module costs 10 Iron, 4 Aluminum and 1 Silicon, so the 12, 5 and 2 given leave 2, 1
        // and 1.
        Assert.Equal((12 - 10, 5 - 4, 2 - 1), (await UnitsAsync(storage, Iron), await UnitsAsync(storage, Aluminum), await UnitsAsync(storage, Silicon)));
        Assert.Equal(1, await UnitsAsync(storage, Module));
    }

    [Fact]
    public async Task Ships_BlueprintSavedAndBuilt_ThenListCreateSwitchRecycleAndEdit()
    {
        var (pilot, pilotId) = await ConnectAtStationAsync("Wright");
        using var _p = pilot;
        // Both items go into the default storage: one empty blueprint to fill, and two Modules,
        // one for the build and one for the later edit.
        await GiveAsync(pilotId, Guid.Empty, (EmptyBlueprint, 1), (Module, 2));

        // A layout with a '~n:' name segment and one module part. The name later appears as the
        // built ship's DisplayName.
        const string layout = "~n:Replica|Ship Module 1,0,0,0,0,0,0";
        pilot.Send(NetMsgId.SaveBlueprintRequest, new SaveBlueprintRequestPacket { RequestId = Guid.NewGuid().ToString(), DnaString = layout });
        var saved = await pilot.WaitForAsync<SaveBlueprintResponsePacket>();
        Assert.True(saved.Success, saved.Error);
        await using (var db = _fx.Env.Database.CreateContext())
        {
            var blueprint = await db.InventoryStacks.SingleAsync(s => s.StackId == Guid.Parse(saved.NewStackInstanceId));
            // The saved stack is now a filled blueprint whose MetaTag holds the registry id as
            // text, which links the item to its stored layout.
            Assert.Equal((FilledBlueprint, saved.BlueprintRegistryId.ToString()), (blueprint.DefinitionId, blueprint.MetaTag));
        }

        pilot.Send(NetMsgId.BlueprintDnaRequest, new BlueprintDnaRequestPacket { BlueprintRegistryId = saved.BlueprintRegistryId });
        // Reading the layout back by registry id returns the same part.
        Assert.Contains("Ship Module 1", (await pilot.WaitForAsync<BlueprintDnaResponsePacket>(r => r.Success)).DnaString);

        pilot.Send(NetMsgId.BuildShipFromBlueprintRequest, new BuildShipFromBlueprintRequestPacket
        {
            StackInstanceId = saved.NewStackInstanceId, RequestId = Guid.NewGuid().ToString(), ServiceProviderId = Station,
        });
        var build = await pilot.WaitForAsync<BuildShipFromBlueprintResponsePacket>();
        Assert.True(build.Success, build.Error);
        pilot.Send(NetMsgId.GetManufactureSessionRequest, new GetManufactureSessionRequestPacket { RequestId = "building" });
        // Right after the build starts, the session is in the Building phase.
        Assert.Equal("Building", (await pilot.WaitForAsync<GetManufactureSessionResponsePacket>(r => r.RequestId == "building")).Phase);

        // The build runs its time (here: its ready time moved to now); the next session request delivers the ship.
        await using (var db = _fx.Env.Database.CreateContext())
        {
            // Of the two Modules given, starting the build took one. The sum covers every storage
            // the account owns.
            Assert.Equal(1, await db.InventoryStacks.Where(s => s.Storage.OwnerAccountId == pilotId && s.DefinitionId == Module).SumAsync(s => s.Units));
            await db.AccountManufactureSessions.Where(m => m.AccountId == pilotId)
                .ExecuteUpdateAsync(m => m.SetProperty(x => x.ReadyAtUtcTicks, DateTime.UtcNow.Ticks));
        }
        pilot.Send(NetMsgId.GetManufactureSessionRequest, new GetManufactureSessionRequestPacket { RequestId = "ready" });
        // Phase None after the ready time means the session has finished; the next list shows the
        // delivered ship.
        Assert.Equal("None", (await pilot.WaitForAsync<GetManufactureSessionResponsePacket>(r => r.RequestId == "ready")).Phase);

        pilot.Send(NetMsgId.AccountShipListRequest, new AccountShipListRequestPacket { RequestId = "list" });
        var list = await pilot.WaitForAsync<AccountShipListResponsePacket>(r => r.RequestId == "list");
        // The roster holds the starting ship and the built Replica, two ships in all.
        var replica = Assert.Single(list.Ships, s => s.DisplayName == "Replica");
        Assert.Equal(2, list.Ships.Count);

        pilot.Send(NetMsgId.CreateAccountShipRequest, new CreateAccountShipRequestPacket { RequestId = "create", ShipName = "Spare" });
        var created = await pilot.WaitForAsync<CreateAccountShipResponsePacket>();
        // The new ship, Spare, is recycled further down.
        Assert.True(created.Success, created.ErrorMessage);

        pilot.Send(NetMsgId.SwitchActiveShipRequest, new SwitchActiveShipRequestPacket { RequestId = "switch", ShipSlotId = replica.ShipSlotId });
        var switched = await pilot.WaitForAsync<SwitchActiveShipResponsePacket>();
        Assert.True(switched.Success, switched.ErrorMessage);
        // Switching to Replica returns its layout as the active ship's visual DNA.
        Assert.Contains("Ship Module 1", switched.ShipVisualDna);

        // Recycles Spare, which is not the active ship, at the station.
        pilot.Send(NetMsgId.RecycleAccountShipRequest, new RecycleAccountShipRequestPacket
        {
            RequestId = "recycle", ShipSlotId = created.CreatedShip.ShipSlotId, ServiceProviderId = Station,
        });
        var recycled = await pilot.WaitForAsync<RecycleAccountShipResponsePacket>();
        Assert.True(recycled.Success, recycled.ErrorMessage);

        // The edited layout adds a second module part, and the one Module stocked for the edit is
        // taken from storage.
        const string edited = "~n:Replica|Ship Module 1,0,0,0,0,0,0|Ship Module 1,0,1,0,0,0,0";
        pilot.Send(NetMsgId.ApplyShipModuleEditRequest, new ApplyShipModuleEditRequestPacket
        {
            RequestId = Guid.NewGuid().ToString(), ShipSlotId = replica.ShipSlotId, FinalShipDna = edited,
            StockDefinitionIds = { Module }, StockQuantities = { 1 }, ServiceProviderId = Station,
        });
        var edit = await pilot.WaitForAsync<ApplyShipModuleEditResponsePacket>();
        Assert.True(edit.Success, edit.ErrorMessage);

        await using (var db = _fx.Env.Database.CreateContext())
        {
            // Both Modules are now used: one by the build and one by the edit.
            Assert.Equal(0, await db.InventoryStacks.Where(s => s.Storage.OwnerAccountId == pilotId && s.DefinitionId == Module).SumAsync(s => s.Units));
            var state = await db.PlayerStates.SingleAsync(s => s.AccountId == pilotId);
            // The saved state shows Replica as the active ship with the edited layout.
            Assert.Equal((replica.ShipSlotId, edited), (state.ActiveShipId, state.ShipVisualDNA));
        }
        pilot.Send(NetMsgId.AccountShipListRequest, new AccountShipListRequestPacket { RequestId = "after" });
        var after = await pilot.WaitForAsync<AccountShipListResponsePacket>(r => r.RequestId == "after");
        // The order is checked: the starting slot 1, then Replica. Spare no longer appears.
        Assert.Equal(new[] { 1, replica.ShipSlotId }, after.Ships.Select(s => s.ShipSlotId));
        Assert.Equal(replica.ShipSlotId, after.ActiveShipSlotId);
    }
}
