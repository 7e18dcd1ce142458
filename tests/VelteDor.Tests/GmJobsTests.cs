/*
 * Runs every game-master tool and the request action against one live server, over UDP, as both an
 * ordinary player and an admin. GmJobsServer clears the data folder and writes version.txt as
 * 1.0.0 while its update service reports 1.1.0. It then starts the server with auth required and
 * connects OwnerId first, so that account holds Admin. Each test opens its own clients through
 * ConnectAsync and sends requests through Ask, whose shared reply set stops a later wait from
 * picking up a reply an earlier one took. The tests share this one server, so anything one test
 * writes is still there for the next.
 */
using Microsoft.EntityFrameworkCore;
using VelteDor.Auth.Configuration;
using VelteDor.Data.Entities;
using VelteDor.Server.Services;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.World;
using VelteDor.Stubs;
using Xunit;

namespace VelteDor.Tests;

/// <summary>
/// One started server for <see cref="GmJobsTests"/>, pointed at the update stand-in. Its owner connects first and
/// so claims Admin the way a fresh server hands it out.
/// </summary>
public sealed class GmJobsServer : IAsyncLifetime
{
    public ServerTestEnvironment Env { get; } = new();
    /// <summary>
    /// Started when the fixture is built, so its BaseUrl exists before InitializeAsync hands it to
    /// the server.
    /// </summary>
    public UpdateServiceStandIn Updates { get; } = UpdateServiceStandIn.Start();
    public TestServer Server { get; private set; } = null!;
    /// <summary>
    /// A new id for each fixture. It is the first account on the wiped server, and the tests
    /// reconnect with it to act as the GM.
    /// </summary>
    public Guid OwnerId { get; } = Guid.NewGuid();

    /// <summary>The install folder the server reads version.txt from and writes current-seed.txt to.</summary>
    public static string InstallRoot => Path.GetFullPath(Path.Combine(TestServer.DataDirectory, ".."));

    /// <summary>
    /// The order matters: the wipe and the version file must come before the server starts, because
    /// the server reads version.txt from the install folder. The owner must also connect before any
    /// other client does.
    /// </summary>
    public async Task InitializeAsync()
    {
        // A leftover data folder would carry accounts from earlier runs, and then the owner would
        // not be the first to connect.
        if (Directory.Exists(TestServer.DataDirectory)) Directory.Delete(TestServer.DataDirectory, recursive: true);
        // The server reads 1.0.0 from here. With Updates.Version at 1.1.0, the admin test expects
        // UpdateAvailable to be true.
        File.WriteAllText(Path.Combine(InstallRoot, "version.txt"), "version=1.0.0\nbuilt=2026-01-01\n");
        Updates.Version = "1.1.0";
        // The update service is passed in through the BRADAZO_UPDATE_URL variable, and
        // --require-auth makes every client present a token.
        Server = await TestServer.StartAsync(Env.Environment(("BRADAZO_UPDATE_URL", Updates.BaseUrl)), "--require-auth");
        // The client is disposed once connected. The role stays with the account, so later
        // connections as OwnerId still pass the GM checks.
        using var owner = new UdpTestClient(Server.Port);
        Assert.IsType<ConnectAccept>(await owner.ConnectAsync(Env.TokenFor(OwnerId, "owner")));
    }

    /// <summary>
    /// Shuts down the server before the update service and environment it depends on.
    /// </summary>
    public Task DisposeAsync()
    {
        Server.Dispose();
        Updates.Dispose();
        Env.Dispose();
        // Other test classes start servers from the same install folder.
        File.Delete(Path.Combine(InstallRoot, "version.txt"));
        // Written by the set-seed test; deleted even if that test never ran.
        File.Delete(Path.Combine(InstallRoot, "current-seed.txt"));
        return Task.CompletedTask;
    }
}

/// <summary>The GM tools and request action, from UDP clients against the started server.</summary>
public sealed class GmJobsTests : IClassFixture<GmJobsServer>, IDisposable
{
    /// <summary>
    /// The home station id. The tests use it for catalogue edits, the stored catalogue row and the
    /// service-provider lookup.
    /// </summary>
    private const string Station = "SP0000001";
    private readonly GmJobsServer _fx;
    private readonly List<UdpTestClient> _clients = new();
    /// <summary>
    /// Compares by reference, so two replies with identical contents still count as separate
    /// replies.
    /// </summary>
    private readonly HashSet<object> _answered = new(ReferenceEqualityComparer.Instance);

    public GmJobsTests(GmJobsServer fx) => _fx = fx;

    /// <summary>
    /// xUnit builds a new instance of this class for each test, so each test's clients are disposed
    /// when that test ends.
    /// </summary>
    public void Dispose() => _clients.ForEach(c => c.Dispose());

    /// <summary>
    /// Keeps every client it opens in _clients so Dispose can close it.
    /// </summary>
    private async Task<(UdpTestClient Client, ConnectAccept Accept)> ConnectAsync(Guid accountId, string name)
    {
        var (client, accept) = await _fx.Env.ConnectAsync(_fx.Server.Port, accountId, name);
        _clients.Add(client);
        return (client, accept);
    }

    /// <summary>Sends a request and returns the first reply of its type not yet taken by an earlier call.</summary>
    private async Task<TReply> Ask<TRequest, TReply>(UdpTestClient client, NetMsgId id, TRequest request, Func<TReply, bool>? match = null)
    {
        client.Send(id, request);
        // The reply is added to _answered only after match accepts it. If WaitForAsync offers a
        // reply an earlier Ask already took, Add returns false and that reply is skipped.
        return await client.WaitForAsync<TReply>(r => (match == null || match(r)) && _answered.Add(r!));
    }

    /// <summary>The home station's catalogue as stored in its row.</summary>
    private List<StoreCatalogEntry> StoredCatalogue()
    {
        using var db = _fx.Env.Database.CreateContext();
        string? json = db.ServiceProviders.Single(p => p.ServiceProviderId == Station).StoreCatalogJson;
        return string.IsNullOrWhiteSpace(json) ? new()
            : System.Text.Json.JsonSerializer.Deserialize<List<StoreCatalogEntry>>(json, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))!;
    }

    /// <summary>
    /// Checks the condition before the deadline, so one that already holds returns at once.
    /// Otherwise it polls every 50 ms and throws after about 15 seconds.
    /// </summary>
    private static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(15);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition did not hold in time.");
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task APlainPlayer_IsRefusedEveryGmTool_AndNothingChanges()
    {
        // A fresh account that is not the first to connect, so it has no GM rights.
        var (player, _) = await ConnectAsync(Guid.NewGuid(), "plain");
        var table = new DropTableDto { DropTableId = "DTPLAIN", Description = "x", Entries = { new DropTableEntryDto { ItemId = 17, DropChance = 50 } } };
        // Reset world, set seed and drop-table reload report refusal through Success being false
        // rather than Denied, which is why those three are negated.
        var refusals = new (string Job, Func<Task<bool>> Refused)[]
        {
            ("store catalogue get", async () => (await Ask<GmStoreCatalogGetRequest, GmStoreCatalogGetResponse>(player, NetMsgId.GmStoreCatalogGetRequest, new() { ServiceProviderId = Station })).Denied),
            ("store catalogue add", async () => (await Ask<GmStoreCatalogAddRequest, GmStoreCatalogMutateResponse>(player, NetMsgId.GmStoreCatalogAddRequest, new() { ServiceProviderId = Station, DefinitionId = 19, PriceCredits = 1 })).Denied),
            ("store catalogue remove", async () => (await Ask<GmStoreCatalogRemoveRequest, GmStoreCatalogMutateResponse>(player, NetMsgId.GmStoreCatalogRemoveRequest, new() { ServiceProviderId = Station, DefinitionId = 3 })).Denied),
            ("creative give", async () => (await Ask<GmCreativeGiveItemRequest, GmCreativeGiveItemResponse>(player, NetMsgId.GmCreativeGiveItemRequest, new() { DefinitionId = 19, Units = 5 })).Denied),
            ("structure spawn", async () => (await Ask<GmStructureSpawnRequest, GmStructureSpawnResponse>(player, NetMsgId.GmStructureSpawnRequest, new() { PrefabName = "Beacon", StructureHp = 100 })).Denied),
            ("structure despawn", async () => (await Ask<GmStructureDespawnRequest, GmStructureDespawnResponse>(player, NetMsgId.GmStructureDespawnRequest, new() { EntityId = 1 })).Denied),
            ("cheats get", async () => (await Ask<GmCheatsGetRequest, GmCheatsResponse>(player, NetMsgId.GmCheatsGetRequest, new())).Denied),
            ("cheats set", async () => (await Ask<GmCheatsSetRequest, GmCheatsResponse>(player, NetMsgId.GmCheatsSetRequest, new() { EnabledFlags = GmCheatFlags.CreditsExempt })).Denied),
            ("update status", async () => (await Ask<GmUpdateStatusRequest, GmUpdateStatusResponse>(player, NetMsgId.GmUpdateStatusRequest, new())).Denied),
            ("reset world", async () => !(await Ask<GmResetWorldRequest, GmResetWorldResult>(player, NetMsgId.GmResetWorldRequest, new())).Success),
            ("set seed", async () => !(await Ask<GmSetSeedRequest, GmSetSeedResult>(player, NetMsgId.GmSetSeedRequest, new() { NewUniverseSeed = 99 })).Success),
            ("server settings", async () => (await Ask<GmServerSettingsRequest, GmServerSettingsResponse>(player, NetMsgId.GmServerSettingsRequest, new() { Apply = true, Name = "taken" })).Denied),
            ("server mods", async () => (await Ask<GmServerModsRequest, GmServerModsResponse>(player, NetMsgId.GmServerModsRequest, new() { ModId = ServerMods.EinsteinRosenBridge, Enabled = true })).Denied),
            ("user search", async () => (await Ask<GmUserSearchRequest, GmUserSearchResponse>(player, NetMsgId.GmUserSearchRequest, new() { Query = "owner" })).Denied),
            ("user action", async () => (await Ask<GmUserActionRequest, GmUserActionResponse>(player, NetMsgId.GmUserActionRequest, new() { TargetAccountId = _fx.OwnerId, Action = GmUserActionType.Ban })).Denied),
            ("drop tables reload", async () => !(await Ask<DropTablesReloadRequest, DropTablesReloadResponse>(player, NetMsgId.DropTablesReloadRequest, new() { RequestId = 1 })).Success),
            ("drop tables get", async () => (await Ask<GmDropTablesGetRequest, GmDropTablesGetResponse>(player, NetMsgId.GmDropTablesGetRequest, new())).Denied),
            ("drop table save", async () => (await Ask<GmDropTableSaveRequest, GmDropTableSaveResponse>(player, NetMsgId.GmDropTableSaveRequest, new() { Table = table })).Denied),
            ("drop table delete", async () => (await Ask<GmDropTableDeleteRequest, GmDropTableDeleteResponse>(player, NetMsgId.GmDropTableDeleteRequest, new() { DropTableId = "DTPLAIN" })).Denied),
            ("entity templates get", async () => (await Ask<GmEntityTemplatesGetRequest, GmEntityTemplatesGetResponse>(player, NetMsgId.GmEntityTemplatesGetRequest, new())).Denied),
            ("entity template save", async () => (await Ask<GmEntityTemplateSaveRequest, GmEntityTemplateSaveResponse>(player, NetMsgId.GmEntityTemplateSaveRequest, new() { Template = new() { EntityId = "ENTPLAIN", Name = "x" } })).Denied),
            ("entity template delete", async () => (await Ask<GmEntityTemplateDeleteRequest, GmEntityTemplateDeleteResponse>(player, NetMsgId.GmEntityTemplateDeleteRequest, new() { EntityId = "ENTPLAIN" })).Denied),
            ("entity spawn", async () => (await Ask<GmEntitySpawnRequest, GmEntitySpawnResponse>(player, NetMsgId.GmEntitySpawnRequest, new() { TemplateId = "ENTPLAIN" })).Denied),
        };
        // The jobs run one at a time, and the job name becomes the assertion message, so a failure
        // names the tool that was let through.
        foreach (var (job, refused) in refusals)
            Assert.True(await refused(), job);

        await using var db = _fx.Env.Database.CreateContext();
        // Every refused request must leave no trace: item 19 is not listed, DTPLAIN is not saved,
        // no structure exists, and the owner is still Active rather than banned.
        Assert.DoesNotContain(StoredCatalogue(), e => e.DefinitionId == 19);
        Assert.False(db.DropTables.Any(t => t.DropTableId == "DTPLAIN"));
        Assert.False(db.WorldStructures.Any());
        Assert.Equal(AccountStatus.Active, db.Accounts.Single(a => a.AccountId == _fx.OwnerId).Status);
    }

    [Fact]
    public async Task Gm_EditsTheStoreCatalogue_AndGivesAnItem()
    {
        var (gm, _) = await ConnectAsync(_fx.OwnerId, "owner");

        // Units = 10 is sent here but not in the plain-player request, and both the stored row and
        // the listing must keep all three values.
        var added = await Ask<GmStoreCatalogAddRequest, GmStoreCatalogMutateResponse>(gm, NetMsgId.GmStoreCatalogAddRequest,
            new() { ServiceProviderId = Station, DefinitionId = 19, PriceCredits = 7, Units = 10 });
        Assert.True(added.Success, added.Error);
        Assert.Contains(StoredCatalogue(), e => e is { DefinitionId: 19, PriceCredits: 7, Units: 10 });
        var listed = await Ask<GmStoreCatalogGetRequest, GmStoreCatalogGetResponse>(gm, NetMsgId.GmStoreCatalogGetRequest, new() { ServiceProviderId = Station });
        Assert.Contains(listed.Listings, l => l is { DefinitionId: 19, PriceCredits: 7, Units: 10 });
        var removed = await Ask<GmStoreCatalogRemoveRequest, GmStoreCatalogMutateResponse>(gm, NetMsgId.GmStoreCatalogRemoveRequest,
            new() { ServiceProviderId = Station, DefinitionId = 19 });
        Assert.True(removed.Success, removed.Error);
        // The remove reply carries the catalogue as it stands after removal, and the database row
        // must agree with it.
        Assert.DoesNotContain(removed.Listings, l => l.DefinitionId == 19);
        Assert.DoesNotContain(StoredCatalogue(), e => e.DefinitionId == 19);

        var given = await Ask<GmCreativeGiveItemRequest, GmCreativeGiveItemResponse>(gm, NetMsgId.GmCreativeGiveItemRequest,
            new() { DefinitionId = 19, Units = 25, RequestId = Guid.NewGuid().ToString() });
        Assert.True(given.Success, given.Error);

        await using var db = _fx.Env.Database.CreateContext();
        // StorageId comes back as a string. The sum below covers the case where the 25 units are
        // split across several stacks.
        var storage = Guid.Parse(given.StorageId);
        Assert.Equal(_fx.OwnerId, db.StorageContainers.Single(c => c.StorageId == storage).OwnerAccountId);
        Assert.Equal(25, db.InventoryStacks.Where(s => s.StorageId == storage && s.DefinitionId == 19).Sum(s => s.Units));
    }

    [Fact]
    public async Task Gm_KeepsDropTablesAndTemplates_AndSpawnsEntitiesAndStructures()
    {
        var (gm, accept) = await ConnectAsync(_fx.OwnerId, "owner");
        // 200 units along x from the GM's spawn, close enough for the spawned entity to appear in
        // the GM's snapshots.
        WorldPos near = accept.SpawnPosition.Offset(new Vec3d(200, 0, 0));

        var table = new DropTableDto { DropTableId = "DTGM1", Description = "pirate loot", Entries = { new DropTableEntryDto { ItemId = 17, DropChance = 50, MinQuantity = 1, MaxQuantity = 3 } } };
        var saved = await Ask<GmDropTableSaveRequest, GmDropTableSaveResponse>(gm, NetMsgId.GmDropTableSaveRequest, new() { Table = table });
        Assert.True(saved.Success, saved.Error);
        var tables = await Ask<GmDropTablesGetRequest, GmDropTablesGetResponse>(gm, NetMsgId.GmDropTablesGetRequest, new());
        Assert.Contains(tables.Tables, t => t.DropTableId == "DTGM1" && t.Entries.Single().ItemId == 17);
        var reloaded = await Ask<DropTablesReloadRequest, DropTablesReloadResponse>(gm, NetMsgId.DropTablesReloadRequest, new() { RequestId = 5 });
        // TableCount only needs to be at least 1 because other tables may already exist. RequestId
        // 5 must come back unchanged in the reply.
        Assert.True(reloaded.Success && reloaded.RequestId == 5 && reloaded.TableCount >= 1, reloaded.Message);

        var template = new EntityTemplateDto { EntityId = "ENTGM1", Name = "Raider", DropTableId = "DTGM1", OverriddenStatsJson = "{\"StructureMax\":500}" };
        var templateSaved = await Ask<GmEntityTemplateSaveRequest, GmEntityTemplateSaveResponse>(gm, NetMsgId.GmEntityTemplateSaveRequest, new() { Template = template });
        Assert.True(templateSaved.Success, templateSaved.Error);
        var templates = await Ask<GmEntityTemplatesGetRequest, GmEntityTemplatesGetResponse>(gm, NetMsgId.GmEntityTemplatesGetRequest, new());
        Assert.Contains(templates.Templates, t => t is { EntityId: "ENTGM1", Name: "Raider", DropTableId: "DTGM1" });

        var spawned = await Ask<GmEntitySpawnRequest, GmEntitySpawnResponse>(gm, NetMsgId.GmEntitySpawnRequest, new() { TemplateId = "ENTGM1", Position = near });
        Assert.True(spawned.Success, spawned.Error);
        // A snapshot listing the new id shows the entity is live in the world, not only stored.
        await gm.WaitForAsync<WorldSnapshot>(s => s.Entities.Any(e => e.EntityId == spawned.EntityId));

        var structure = await Ask<GmStructureSpawnRequest, GmStructureSpawnResponse>(gm, NetMsgId.GmStructureSpawnRequest,
            new() { PrefabName = "Beacon", Position = near.Offset(new Vec3d(0, 50, 0)), StructureHp = 300, DropTableId = "DTGM1" });
        Assert.True(structure.Success, structure.Error);
        await using (var db = _fx.Env.Database.CreateContext())
        {
            // The rows are written asynchronously after the reply arrives, hence the polling.
            await WaitUntilAsync(() => db.WorldStructures.AnyAsync(s => s.EntityId == structure.EntityId && s.PrefabName == "Beacon"));
            await WaitUntilAsync(() => db.WorldSpawnedEntities.AnyAsync(e => e.EntityId == spawned.EntityId && e.TemplateId == "ENTGM1"));
            Assert.Equal("DTGM1", db.StructureDropBindings.Single(b => b.PrefabName == "Beacon").DropTableId);
        }

        var despawned = await Ask<GmStructureDespawnRequest, GmStructureDespawnResponse>(gm, NetMsgId.GmStructureDespawnRequest, new() { EntityId = structure.EntityId });
        Assert.True(despawned.Success, despawned.Error);
        // The first despawn removed the entity, so the same id must now fail.
        var again = await Ask<GmStructureDespawnRequest, GmStructureDespawnResponse>(gm, NetMsgId.GmStructureDespawnRequest, new() { EntityId = structure.EntityId });
        Assert.False(again.Success);

        // The template that refers to DTGM1 is deleted before DTGM1 itself.
        var templateDeleted = await Ask<GmEntityTemplateDeleteRequest, GmEntityTemplateDeleteResponse>(gm, NetMsgId.GmEntityTemplateDeleteRequest, new() { EntityId = "ENTGM1" });
        Assert.True(templateDeleted.Success, templateDeleted.Error);
        var tableDeleted = await Ask<GmDropTableDeleteRequest, GmDropTableDeleteResponse>(gm, NetMsgId.GmDropTableDeleteRequest, new() { DropTableId = "DTGM1" });
        Assert.True(tableDeleted.Success, tableDeleted.Error);

        await using (var db = _fx.Env.Database.CreateContext())
        {
            // The structure row is also removed asynchronously, so its absence is polled for
            // rather than checked once.
            await WaitUntilAsync(async () => !await db.WorldStructures.AnyAsync(s => s.EntityId == structure.EntityId));
            Assert.False(db.EntityTemplates.Any(t => t.EntityId == "ENTGM1"));
            Assert.False(db.DropTables.Any(t => t.DropTableId == "DTGM1"));
        }
    }

    [Fact]
    public async Task Admin_RunsTheServerTools_FromCheatsToANewSeed()
    {
        var (gm, _) = await ConnectAsync(_fx.OwnerId, "owner");
        Guid kickedId = Guid.NewGuid(), bannedId = Guid.NewGuid(), stayerId = Guid.NewGuid(), leaverId = Guid.NewGuid();
        // Both clients stay connected, so the kick and ban below must reach them as
        // DisconnectNotify.
        var (kicked, _) = await ConnectAsync(kickedId, "kickme");
        var (banned, _) = await ConnectAsync(bannedId, "banme");

        var flags = GmCheatFlags.UnlimitedAmmunition | GmCheatFlags.CreditsExempt;
        // The set reply echoes the flags, and the later get shows they were kept.
        Assert.Equal(flags, (await Ask<GmCheatsSetRequest, GmCheatsResponse>(gm, NetMsgId.GmCheatsSetRequest, new() { EnabledFlags = flags })).EnabledFlags);
        Assert.Equal(flags, (await Ask<GmCheatsGetRequest, GmCheatsResponse>(gm, NetMsgId.GmCheatsGetRequest, new())).EnabledFlags);

        var update = await Ask<GmUpdateStatusRequest, GmUpdateStatusResponse>(gm, NetMsgId.GmUpdateStatusRequest, new());
        // The current version comes from version.txt, the latest from the update service, and the
        // empty error shows the check succeeded.
        Assert.Equal(("1.0.0", "1.1.0", true, ""), (update.Version, update.LatestVersion, update.UpdateAvailable, update.UpdateCheckError));
        // The update service records every request it receives. This shows the server fetched the
        // manifest for the channel it reports.
        Assert.Contains(_fx.Updates.Received, r => r.Path == $"/{update.Channel}/manifest.json");

        var settings = await Ask<GmServerSettingsRequest, GmServerSettingsResponse>(gm, NetMsgId.GmServerSettingsRequest,
            new() { Apply = true, Name = "GM Test Server", Tags = "pve, test", GatesOpen = true });
        Assert.True(settings is { Denied: false, Available: true, Name: "GM Test Server" }, settings.Error);
        // Loading from the data directory shows the name was written to disk, not only returned.
        Assert.Equal("GM Test Server", ServerIdentitySettings.Load(TestServer.DataDirectory).Name);
        var refused = await Ask<GmServerSettingsRequest, GmServerSettingsResponse>(gm, NetMsgId.GmServerSettingsRequest,
            new() { Apply = true, Name = "GM Test Server", RestartTimeLocal = "25:99" });
        Assert.StartsWith("Restart time must be", refused.Error);

        var mods = await Ask<GmServerModsRequest, GmServerModsResponse>(gm, NetMsgId.GmServerModsRequest, new() { ModId = ServerMods.EinsteinRosenBridge, Enabled = true });
        Assert.True(mods.Mods.Single(m => m.Id == ServerMods.EinsteinRosenBridge).Enabled, mods.Error);

        // A partial name, so the search must match on part of the name and still find kickme.
        var found = await Ask<GmUserSearchRequest, GmUserSearchResponse>(gm, NetMsgId.GmUserSearchRequest, new() { Query = "kickm" });
        Assert.True(Assert.Single(found.Results, r => r.AccountId == kickedId).IsOnline);

        var kick = await Ask<GmUserActionRequest, GmUserActionResponse>(gm, NetMsgId.GmUserActionRequest,
            new() { TargetAccountId = kickedId, Action = GmUserActionType.Kick, Reason = "afk" });
        Assert.True(kick.Success, kick.Error);
        // A kick passes the reason through exactly, while a ban's reason only has to contain the
        // text.
        Assert.Equal("afk", (await kicked.WaitForAsync<DisconnectNotify>()).Reason);

        var ban = await Ask<GmUserActionRequest, GmUserActionResponse>(gm, NetMsgId.GmUserActionRequest,
            new() { TargetAccountId = bannedId, Action = GmUserActionType.Ban, Reason = "griefing" });
        Assert.True(ban.Success, ban.Error);
        Assert.Contains("griefing", (await banned.WaitForAsync<DisconnectNotify>()).Reason);
        await using (var db = _fx.Env.Database.CreateContext())
        {
            Assert.Equal(AccountStatus.Banned, db.Accounts.Single(a => a.AccountId == bannedId).Status);
            // The ban record names the owner as the moderator who issued it.
            Assert.Equal(_fx.OwnerId, db.BanRecords.Single(b => b.TargetAccountId == bannedId).ModeratorAccountId);
            // Entering a system records its base sites as world changes.
            await WaitUntilAsync(() => db.WorldChanges.AnyAsync());
        }

        var reset = await Ask<GmResetWorldRequest, GmResetWorldResult>(gm, NetMsgId.GmResetWorldRequest, new());
        // CellsReset can only be 1 or more if there were changes to reset, which the wait above
        // made sure of.
        Assert.True(reset.Success && reset.CellsReset >= 1, reset.Message);
        await using (var db = _fx.Env.Database.CreateContext())
            await WaitUntilAsync(async () => !await db.WorldChanges.AnyAsync());

        // A player who left has a save; one still flying is disconnected by the wipe.
        var (leaver, leaverAccept) = await ConnectAsync(leaverId, "leaver");
        // The leaver disconnects itself so the server saves its state; the next wait checks that
        // save exists.
        leaver.Send(NetMsgId.DisconnectNotify, new DisconnectNotify { PlayerId = leaverAccept.PlayerId, Reason = "bye" });
        await using (var db = _fx.Env.Database.CreateContext())
            await WaitUntilAsync(() => db.PlayerStates.AnyAsync(s => s.AccountId == leaverId));
        // The stayer is still connected when the seed changes, so it is the player the wipe must
        // kick.
        var (stayer, _) = await ConnectAsync(stayerId, "bystander");
        var seeded = await Ask<GmSetSeedRequest, GmSetSeedResult>(gm, NetMsgId.GmSetSeedRequest, new() { NewUniverseSeed = 4242 });
        // SavesDeleted counts at least the leaver's save, and PlayersKicked at least the stayer.
        Assert.True(seeded is { Success: true, SavesDeleted: >= 1, PlayersKicked: >= 1 }, seeded.Message);
        Assert.Equal("Server wipe", (await stayer.WaitForAsync<DisconnectNotify>()).Reason);
        Assert.Equal("4242", File.ReadAllText(Path.Combine(GmJobsServer.InstallRoot, "current-seed.txt")));
        // The expected station is worked out from seed 4242 with the same shared functions the
        // server uses. The reply and the stored home row must both match it.
        var station = UniverseGenerator.GetStationLocation(RockIdBridge.UniverseSeedFromSectorSeed(4242));
        Assert.Equal((station.Cx, station.Cy, station.Cz), (seeded.StationCx, seeded.StationCy, seeded.StationCz));
        await using (var db = _fx.Env.Database.CreateContext())
        {
            // Only the owner's player state may survive the wipe.
            Assert.False(db.PlayerStates.Any(s => s.AccountId != _fx.OwnerId));
            var home = db.ServiceProviders.Single(p => p.ServiceProviderId == Station);
            Assert.Equal(station, WorldPos.FromCell(home.CellX, home.CellY, home.CellZ, home.PosX, home.PosY, home.PosZ));
        }
        // Asking at the new station position must find the same home station id, showing the
        // station row was moved rather than replaced.
        var services = await Ask<ServiceProviderRequest, ServiceProviderInfo>(gm, NetMsgId.ServiceProviderRequest, new() { RequestId = "home", Pos = station });
        Assert.Equal(Station, services.ServiceProviderId);
    }

    [Fact]
    public async Task RequestAction_GrantsTeleportOnlyToAGm_AndAnswersADriveRequest()
    {
        var (player, playerAccept) = await ConnectAsync(Guid.NewGuid(), "driver");
        var (gm, gmAccept) = await ConnectAsync(_fx.OwnerId, "owner");
        WorldPos far = gmAccept.SpawnPosition.Offset(new Vec3d(5000, 0, 0));

        // This teleport is sent without waiting for a reply. The player is not a GM, and the last
        // line checks that no grant arrived for it.
        player.Send(NetMsgId.RequestAction, new RequestAction { PlayerId = playerAccept.PlayerId, ActionType = "teleport", TargetPosition = far });
        var drop = await Ask<RequestAction, ActionGranted>(player, NetMsgId.RequestAction,
            new() { PlayerId = playerAccept.PlayerId, ActionType = "drive_drop" }, g => g.ActionType == "drive_drop");
        Assert.NotNull(drop);
        var transit = await Ask<RequestAction, ActionGranted>(player, NetMsgId.RequestAction,
            new() { PlayerId = playerAccept.PlayerId, ActionType = "drive_transit" }, g => g.ActionType.EndsWith("drive_transit"));
        Assert.Equal("drive_transit", transit.ActionType);
        Assert.True(transit.Value > 0);

        var teleport = await Ask<RequestAction, ActionGranted>(gm, NetMsgId.RequestAction,
            new() { PlayerId = gmAccept.PlayerId, ActionType = "teleport", TargetPosition = far }, g => g.ActionType == "teleport");
        // The GM's teleport is granted with a 5-second duration.
        Assert.Equal(5f, teleport.Duration);
        // A zero timeout only considers replies already received. The player's teleport went out
        // before both drive requests that have since been answered.
        await Assert.ThrowsAsync<TimeoutException>(() => player.WaitForAsync<ActionGranted>(g => g.ActionType == "teleport", TimeSpan.Zero));
    }
}
