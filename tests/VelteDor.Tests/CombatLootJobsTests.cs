/*
 * Integration tests that start one server process on a seeded database and drive it from UDP
 * clients. The fixture seeds the item catalogue, a test ammunition, a drop table that always
 * yields three waters and a raider template that uses it. It then wipes the server's data
 * directory and starts the server with auth required and a fresh account id as admin. All three
 * facts share that fixture and server, so the admin's ship, cargo and magazines carry over between
 * them. The helpers send a request and wait for the matching reply: ActAsync matches by RequestId,
 * MoveAsync waits for a snapshot that shows the ship arrived, and ArmBlasterAsync gives ammunition
 * and then loads it.
 */
using Microsoft.EntityFrameworkCore;
using VelteDor.Server.Services;
using VelteDor.Shared.Combat;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.World;
using Xunit;
using DbItem = VelteDor.Data.Entities.ItemDefinition;

namespace VelteDor.Tests;

/// <summary>
/// One server for the ship action, loot and spawn trigger jobs: a database seeded with an ammunition for the starting
/// ship's blaster, a loot table and an NPC template, and one account made the server's Admin.
/// </summary>
public sealed class CombatLootJobsFixture : IAsyncLifetime
{
    /// <summary>
    /// Definition id of the test ammunition added in InitializeAsync; both the /give command and
    /// LoadModuleAmmoRequest refer to it.
    /// </summary>
    public const int CellId = 901;
    /// <summary>
    /// The item the raider's drop table yields; the loot test expects exactly three units of it in
    /// the box and then in cargo.
    /// </summary>
    public const int WaterId = 19;
    public ServerTestEnvironment Env { get; } = new();
    /// <summary>
    /// Passed to the server as SERVER_ADMIN_ACCOUNT_ID, so a client that connects with this account
    /// can use /give, kick and GM spawn requests.
    /// </summary>
    public Guid AdminId { get; } = Guid.NewGuid();
    public TestServer Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // The catalogue is the one the server seeds at its start, with a test ammunition beside it.
        await ItemDefinitionSeeder.SeedEssentialsAsync(Env.Database.Factory, UniverseGenerator.GetStationLocation(RockIdBridge.UniverseSeedFromSectorSeed(1)));
        await using (var db = Env.Database.CreateContext())
        {
            db.ItemDefinitions.Add(new DbItem { DefinitionId = CellId, Name = "Test Cell", Type = "Ammunition" });
            // Saved before the server starts, so the server's catalogue already holds the
            // ammunition when /give names it.
            await db.SaveChangesAsync();
        }
        var admin = new GmDropDestructionAdminService(Env.Database.Factory);
        // A drop chance of 100 with min and max both 3 makes every kill drop exactly three waters,
        // which keeps the loot assertions deterministic.
        Assert.True((await admin.SaveDropTableAsync(new DropTableDto
        {
            DropTableId = "DT0000001", Description = "Raider hold",
            Entries = [new DropTableEntryDto { ItemId = WaterId, DropChance = 100f, MinQuantity = 3, MaxQuantity = 3 }],
        })).Success);
        // The override gives the raider 50 structure and no shield, so a few blaster hits destroy
        // it within FireUntilDestroyedAsync's attempt limit.
        Assert.True((await admin.SaveEntityTemplateAsync(new EntityTemplateDto
        {
            EntityId = "ENT000001", Name = "Raider", DropTableId = "DT0000001",
            OverriddenStatsJson = "{\"structureMax\":50,\"shieldMax\":0}", Behavior = "Passive",
        })).Success);

        // Removes state left by an earlier run, so this server starts from the seeded database
        // alone.
        if (Directory.Exists(TestServer.DataDirectory)) Directory.Delete(TestServer.DataDirectory, recursive: true);
        Server = await TestServer.StartAsync(Env.Environment(("SERVER_ADMIN_ACCOUNT_ID", AdminId.ToString())), "--require-auth");
    }

    public Task DisposeAsync()
    {
        Server.Dispose();
        Env.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>Ship visuals and actions, loot boxes and spawn triggers, each from a UDP client against the started server.</summary>
public sealed class CombatLootJobsTests : IClassFixture<CombatLootJobsFixture>
{
    private readonly CombatLootJobsFixture _f;
    /// <summary>
    /// The same station the fixture seeded; the tests use it as the safe-zone centre and as the
    /// expected reconstruction site.
    /// </summary>
    private static readonly WorldPos Station = UniverseGenerator.GetStationLocation(RockIdBridge.UniverseSeedFromSectorSeed(1));

    public CombatLootJobsTests(CombatLootJobsFixture fixture) => _f = fixture;

    private Task<(UdpTestClient Client, ConnectAccept Accept)> ConnectAsync(Guid accountId, string name)
        => _f.Env.ConnectAsync(_f.Server.Port, accountId, name);

    /// <summary>The starting ship renamed: its modules stay, so the edit installs and refunds nothing.</summary>
    private static string RenamedStartingShip(string name)
        => ShipVisualDNA.DefaultPlayerStartingDna.Replace("~n:Flamingo", "~n:" + name);

    /// <summary>
    /// Sets PlayerId from the accepted connection so callers leave it out, and ignores any result
    /// whose RequestId differs. Because of that, request ids must be unique per connection.
    /// </summary>
    private static async Task<ShipActionResult> ActAsync(UdpTestClient client, ConnectAccept accept, ShipActionRequest request)
    {
        request.PlayerId = accept.PlayerId;
        client.Send(NetMsgId.ShipActionRequest, request);
        return await client.WaitForAsync<ShipActionResult>(r => r.RequestId == request.RequestId);
    }

    /// <summary>
    /// Shared by every client and test; Interlocked.Increment gives each InputCmd a new, rising id.
    /// </summary>
    private static int _cmdId;

    /// <summary>Flies a staff ship to <paramref name="to"/> (staff movement is not speed-checked) and waits until the server has it there.</summary>
    private static async Task MoveAsync(UdpTestClient client, ConnectAccept accept, WorldPos to)
    {
        client.Send(NetMsgId.InputCmd, new InputCmd
        {
            PlayerId = accept.PlayerId, CmdId = Interlocked.Increment(ref _cmdId), Position = to, Rotation = new Quatf(0, 0, 0, 1),
        });
        // Completes only when a snapshot puts this player within 1 m of the target, so the next
        // action runs from the new position.
        await client.WaitForAsync<WorldSnapshot>(s => s.Entities.Any(e => e.EntityId == accept.PlayerId && e.Position.DistanceTo(to) < 1.0));
    }

    /// <summary>Puts ammunition into the ship's cargo through the admin's /give and loads it into the blaster.</summary>
    private async Task ArmBlasterAsync(UdpTestClient gm, Guid accountId, string name)
    {
        // Finds or creates the cargo of ship 1 with capacity 100; its id is the destination
        // argument of /give.
        Guid cargo = await new DbInventoryService(_f.Env.Database.Factory).EnsureShipCargoAsync(accountId, 1, "Ship Cargo", 100);
        gm.Send(NetMsgId.ConsoleCommand, new ConsoleCommandPacket { Command = $"/give {name} {CombatLootJobsFixture.CellId} 10 {cargo}" });
        // The reply must succeed and name the item, so a failed /give stops the test here instead
        // of at loading.
        await gm.WaitForAsync<ConsoleResponsePacket>(r => r.Success && r.Message.Contains("Test Cell"));
        gm.Send(NetMsgId.LoadModuleAmmoRequest, new LoadModuleAmmoRequest { ModuleKey = Blaster, AmmoDefinitionId = CombatLootJobsFixture.CellId });
        // The magazine state update confirms that the load went through before any shot is fired.
        await gm.WaitForAsync<RocketMagazinesState>();
    }

    /// <summary>The blaster in the starting ship: its name and DNA module index.</summary>
    private const string Blaster = "Basic Blaster|7";

    /// <summary>Fires the blaster along +z at <paramref name="targetId"/> until a shot destroys it.</summary>
    private static async Task FireUntilDestroyedAsync(UdpTestClient gm, ConnectAccept accept, int targetId, uint firstRequest)
    {
        // Call sites start at different ids (100 and 200), so these shots don't clash with the
        // fixed ids used elsewhere.
        for (uint id = firstRequest; ; id++)
        {
            // Limits the loop to 60 shots; starting at 100, the test fails once id reaches 160.
            Assert.True(id < firstRequest + 60, "the target was not destroyed");
            var result = await ActAsync(gm, accept, new ShipActionRequest
            {
                RequestId = id, Action = ShipActionType.WeaponFire, ModuleName = "Basic Blaster", TargetEntityId = targetId,
                AimForwardZ = 1f,
            });
            // A cooldown refusal is expected between shots; any other error fails the test with
            // its name.
            Assert.True(result.Success || result.Error == ShipActionError.Cooldown, result.Error.ToString());
            if (result.TargetDestroyed) return;
            // Gives the blaster time off cooldown before the next attempt.
            await Task.Delay(150);
        }
    }

    [Fact]
    public async Task ShipVisualsReachOthers_ActionsRun_AndADestroyedPilotIsReconstructed()
    {
        // Only the warden connects with the admin account; the heron pilot is a fresh account on
        // its first session.
        var (gm, gmAccept) = await ConnectAsync(_f.AdminId, "warden");
        var pilotId = Guid.NewGuid();
        var (pilot, pilotAccept) = await ConnectAsync(pilotId, "heron");
        // Only gm is disposed by using; pilot is reassigned on reconnect and disposed by hand.
        using var _ = gm;

        // Visuals: the renamed ship is saved and reaches the other pilot.
        gm.Send(NetMsgId.UpdateShipVisuals, new UpdateShipVisualsPacket
        {
            EntityId = gmAccept.PlayerId, DnaString = RenamedStartingShip("Kestrel"), Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        });
        await gm.WaitForAsync<ConsoleResponsePacket>(r => r.Message == "Ship configuration saved.");
        // The pilot receives the broadcast of the new DNA, which shows the change reaches other
        // clients and not only the sender.
        await pilot.WaitForAsync<UpdateShipVisualsPacket>(v => v.EntityId == gmAccept.PlayerId && v.DnaString.Contains("~n:Kestrel"));
        // Checks that the renamed DNA was persisted on the admin's PlayerStates row.
        await using (var db = _f.Env.Database.CreateContext())
            Assert.Contains("~n:Kestrel", db.PlayerStates.Single(s => s.AccountId == _f.AdminId).ShipVisualDNA);

        // Barrel exits: stored and passed on to the zone.
        gm.Send(NetMsgId.BarrelExitSyncRequest, new BarrelExitSync
        {
            PlayerId = gmAccept.PlayerId, DnaModuleIndices = [7], OffsetsFromShip = [0f, -0.5f, 2f],
        });
        // Relayed to the other client with the index and the three offset components unchanged.
        var barrels = await pilot.WaitForAsync<BarrelExitSync>(b => b.PlayerId == gmAccept.PlayerId);
        Assert.Equal(new byte[] { 7 }, barrels.DnaModuleIndices);
        Assert.Equal(2f, barrels.OffsetsFromShip[2]);

        // Scan pulse, once the reactor has charged.
        await Task.Delay(1000);
        // RequestId 1 is used only here on gm; the shot ids start at 100 and 200.
        var scan = await ActAsync(gm, gmAccept, new ShipActionRequest { RequestId = 1, Action = ShipActionType.ScanPulse });
        Assert.True(scan.Success, scan.Error.ToString());

        // The pilot's first session flies the starting ship: its blaster and miner answer, but not beside the station
        // (its safe zone) nor out of a rock's range.
        await MoveAsync(gm, gmAccept, pilotAccept.SpawnPosition.Offset(new Vec3d(0, 0, 30)));
        var refused = await ActAsync(pilot, pilotAccept, new ShipActionRequest
        {
            RequestId = 2, Action = ShipActionType.WeaponFire, ModuleName = "Basic Blaster", TargetEntityId = gmAccept.PlayerId, AimForwardZ = 1f,
        });
        // The pilot's first spawn is beside the station, so the shot is refused for the safe zone
        // before anything else.
        Assert.Equal(ShipActionError.InSafeZone, refused.Error);
        ulong universe = RockIdBridge.UniverseSeedFromSectorSeed(1);
        SystemAddress home = RockIdBridge.ResolveHomeSystem(universe);
        // The target is the first rock id of the home system; the pilot is still at its spawn,
        // which the test expects to be out of range.
        var farRock = await ActAsync(pilot, pilotAccept, new ShipActionRequest
        {
            RequestId = 3, Action = ShipActionType.Harvest, ModuleName = "Basic Miner", TargetEntityId = AsteroidEntityIds.ToEntityId(RockIdBridge.IdBaseForSystem(home)),
        });
        Assert.Equal(ShipActionError.OutOfRange, farRock.Error);

        // Kicked, the pilot comes back from its saved state; moved out of the safe zone, it can be fired at.
        gm.Send(NetMsgId.GmUserActionRequest, new GmUserActionRequest { TargetAccountId = pilotId, Action = GmUserActionType.Kick, Reason = "undock" });
        // Waits until the kick reaches the pilot, so its state is saved and can be edited while it
        // is offline.
        await pilot.WaitForAsync<DisconnectNotify>(n => n.Reason == "undock");
        WorldPos outside = Station.Offset(new Vec3d(5000, 0, 0));
        // Moves the saved position 5000 m along x from the station, outside the safe zone, written
        // as cell plus offset.
        await using (var db = _f.Env.Database.CreateContext())
        {
            var state = db.PlayerStates.Single(s => s.AccountId == pilotId);
            (state.CellX, state.CellY, state.CellZ, state.PosX, state.PosY, state.PosZ) = (outside.Cx, outside.Cy, outside.Cz, outside.Ox, outside.Oy, outside.Oz);
            await db.SaveChangesAsync();
        }
        pilot.Dispose();
        (pilot, pilotAccept) = await ConnectAsync(pilotId, "heron");
        // The reconnect spawn matches the edited position within 0.01 m, which shows the session
        // loads from the saved state.
        Assert.True(pilotAccept.SpawnPosition.DistanceTo(outside) < 0.01);

        // Fire at the other pilot until the ship is destroyed, then reconstruct it at the home station.
        await MoveAsync(gm, gmAccept, pilotAccept.SpawnPosition.Offset(new Vec3d(0, 0, -30)));
        await ArmBlasterAsync(gm, _f.AdminId, "warden");
        await FireUntilDestroyedAsync(gm, gmAccept, pilotAccept.PlayerId, 100);
        // The victim's client must receive its own destruction event before it can request
        // reconstruction.
        await pilot.WaitForAsync<PlayerDestructionEvent>(e => e.PlayerId == pilotAccept.PlayerId);

        pilot.Send(NetMsgId.PlayerReconstructRequest, new PlayerReconstructRequest { PlayerId = pilotAccept.PlayerId, RequestId = 5 });
        var ack = await pilot.WaitForAsync<PlayerReconstructAck>(a => a.RequestId == 5);
        // A reconstructed ship comes back with full structure, not just above zero.
        Assert.True(ack.StructureCurrent > 0f && ack.StructureCurrent == ack.StructureMax);
        // Reconstruction happens near the home station, within 1000 m of it.
        Assert.True(ack.SpawnPosition.DistanceTo(Station) < 1000.0);
        await using (var db = _f.Env.Database.CreateContext())
        {
            var saved = db.PlayerStates.Single(s => s.AccountId == pilotId);
            // The reconstruction spawn is also persisted, matching the ack within 1 m.
            Assert.True(WorldPos.FromCell(saved.CellX, saved.CellY, saved.CellZ, saved.PosX, saved.PosY, saved.PosZ).DistanceTo(ack.SpawnPosition) < 1.0);
        }
        pilot.Dispose();
    }

    [Fact]
    public async Task ADestroyedNpcLeavesItsLootInABox_TakenIntoCargo_AndAnAsteroidIsHarvested()
    {
        var (gm, gmAccept) = await ConnectAsync(_f.AdminId, "warden");
        using var _ = gm;
        // Saving the renamed ship again sends no Timestamp, and the server still confirms it.
        gm.Send(NetMsgId.UpdateShipVisuals, new UpdateShipVisualsPacket { EntityId = gmAccept.PlayerId, DnaString = RenamedStartingShip("Kestrel") });
        await gm.WaitForAsync<ConsoleResponsePacket>(r => r.Message == "Ship configuration saved.");
        // 3000 m along x is used as open space away from the station.
        WorldPos here = WorldPos.FromMeters(3000, 0, 0);
        await MoveAsync(gm, gmAccept, here);

        // Spawns the raider 40 m along +z, in the blaster's line of fire.
        gm.Send(NetMsgId.GmEntitySpawnRequest, new GmEntitySpawnRequest { TemplateId = "ENT000001", Position = here.Offset(new Vec3d(0, 0, 40)) });
        var spawned = await gm.WaitForAsync<GmEntitySpawnResponse>();
        Assert.True(spawned.Success, spawned.Error);
        await ArmBlasterAsync(gm, _f.AdminId, "warden");
        await Task.Delay(1000);
        // Shot request ids start at 200 so they stay apart from the first test's range.
        await FireUntilDestroyedAsync(gm, gmAccept, spawned.EntityId, 200);

        // The box is a GmStructure owned by gm and lying within 200 m of the kill site.
        bool IsTheBox(VelteDor.Shared.Protocol.Messages.EntityState e) => e.EntityType == EntityTypes.GmStructure && e.LootBoxOwnerPlayerId == gmAccept.PlayerId
            && e.Position.DistanceTo(here) < 200.0;
        var box = (await gm.WaitForAsync<WorldSnapshot>(s => s.Entities.Any(IsTheBox))).Entities.First(IsTheBox);
        // Moves 10 m short of the box before reading or looting it.
        await MoveAsync(gm, gmAccept, box.Position.Offset(new Vec3d(0, 0, -10)));
        gm.Send(NetMsgId.LootBoxContentsGetRequest, new LootBoxContentsGetRequest { RequestId = 1, LootBoxEntityId = box.EntityId });
        var contents = await gm.WaitForAsync<LootBoxContentsGetResponse>();
        Assert.True(contents.Success, contents.Error);
        // The box holds exactly one stack: three waters, as the drop table sets.
        var water = Assert.Single(contents.Contents);
        Assert.Equal((CombatLootJobsFixture.WaterId, 3), (water.DefinitionId, water.Units));

        gm.Send(NetMsgId.LootBoxInteractRequest, new LootBoxInteractRequest { RequestId = 2, LootBoxEntityId = box.EntityId, LootAll = true });
        var taken = await gm.WaitForAsync<LootBoxInteractResponse>();
        Assert.True(taken.Success, taken.Error);
        var took = Assert.Single(taken.LootedStacks);
        Assert.Equal((CombatLootJobsFixture.WaterId, 3), (took.DefinitionId, took.Units));
        // Looting everything leaves the box empty.
        Assert.Empty(taken.RemainingStacks);
        // This is the same ship-1 cargo that ArmBlasterAsync created, so the looted water must
        // land there.
        Guid cargo = (await new DbInventoryService(_f.Env.Database.Factory).GetShipCargoStorageIdAsync(_f.AdminId, 1))!.Value;
        await using (var db = _f.Env.Database.CreateContext())
            Assert.Equal(3, await db.InventoryStacks.Where(s => s.StorageId == cargo && s.DefinitionId == CombatLootJobsFixture.WaterId).SumAsync(s => s.Units));

        // Harvest a rock of the home system (ids in that system's band, as the server numbers them), 100 m in front of it.
        ulong universe = RockIdBridge.UniverseSeedFromSectorSeed(1);
        SystemAddress home = RockIdBridge.ResolveHomeSystem(universe);
        List<RockRecord> rocks = RockIdBridge.ListRocksForSystem(universe, home);
        // Picks the first rock of size 10 or more. If none exists, FindIndex returns −1 and
        // rocks[index] throws. The index is also the rock's offset from the system's id base.
        int index = rocks.FindIndex(r => r.Size >= 10);
        // Places the ship 100 m along −z from the rock, and the request aims +z toward it.
        await MoveAsync(gm, gmAccept, rocks[index].Position.Offset(new Vec3d(0, 0, -100)));
        var mined = await ActAsync(gm, gmAccept, new ShipActionRequest
        {
            RequestId = 300, Action = ShipActionType.Harvest, ModuleName = "Basic Miner",
            TargetEntityId = AsteroidEntityIds.ToEntityId(RockIdBridge.IdBaseForSystem(home) + index), AimForwardZ = 1f,
        });
        Assert.True(mined.Success, mined.Error.ToString());
        await using (var db = _f.Env.Database.CreateContext())
            Assert.Contains(await db.InventoryStacks.Where(s => s.StorageId == cargo).ToListAsync(),
                s => HarvestConstants.IsBetaAsteroidMaterialId(s.DefinitionId) && s.Units > 0);
    }

    [Fact]
    public async Task TheTriggerCatalogIsForGms_AndAFiredTriggerSpawnsAnNpcThatPatrols()
    {
        var (gm, _) = await ConnectAsync(_f.AdminId, "warden");
        var (pilot, pilotAccept) = await ConnectAsync(Guid.NewGuid(), "scout");
        using var __ = gm;
        using var ___ = pilot;

        gm.Send(NetMsgId.SpawnTriggerCatalogGetRequest, new SpawnTriggerCatalogGetRequest());
        // The GM's catalogue contains the "Shooting" trigger.
        Assert.Contains((await gm.WaitForAsync<SpawnTriggerCatalogGetResponse>()).Triggers, t => t.TriggerId == "Shooting");
        pilot.Send(NetMsgId.SpawnTriggerCatalogGetRequest, new SpawnTriggerCatalogGetRequest());
        // For a non-GM pilot the same request comes back marked Denied, with no catalogue.
        Assert.True((await pilot.WaitForAsync<SpawnTriggerCatalogGetResponse>()).Denied);

        // A non-GM pilot may still fire a trigger; the response carries the id of the spawned NPC.
        pilot.Send(NetMsgId.SpawnTriggerFiredRequest, new SpawnTriggerFiredRequest { TriggerId = "Shooting" });
        var fired = await pilot.WaitForAsync<SpawnTriggerFiredResponse>();
        Assert.True(fired.Success, fired.Error);
        // Records where the spawned NPC first appears in a snapshot.
        var first = (await pilot.WaitForAsync<WorldSnapshot>(s => s.Entities.Any(e => e.EntityId == fired.SpawnedEntityId)))
            .Entities.First(e => e.EntityId == fired.SpawnedEntityId).Position;
        // A later snapshot that shows it more than 1 m away proves the NPC moves by itself.
        await pilot.WaitForAsync<WorldSnapshot>(s => s.Entities.Any(e => e.EntityId == fired.SpawnedEntityId && e.Position.DistanceTo(first) > 1.0));
    }
}
