/*
 * Tests one started game server through UDP test clients: world cell subscriptions and a GM reset,
 * service-provider lookups by position and sector, console commands that need admin rights, and a
 * two-player trade. WorldTradeJobsServer is the class fixture. It starts the server with
 * authentication required, a fixed admin account id and auto claim off. It also hands out
 * connected clients that have already received their first InventoryPacket. Each test connects its
 * own named accounts, sends protocol messages and waits for replies that match a predicate. Some
 * tests also read or write the shared database through Env.Database, so every test uses different
 * account names on the one server.
 */
using Microsoft.EntityFrameworkCore;
using VelteDor.Data.Entities;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.World;
using Xunit;

namespace VelteDor.Tests;

/// <summary>One started server for <see cref="WorldTradeJobsTests"/>; the account named in SERVER_ADMIN_ACCOUNT_ID is its Admin.</summary>
public sealed class WorldTradeJobsServer : IAsyncLifetime
{
    /// <summary>
    /// Supplies the process environment, the database and client connections; DisposeAsync disposes
    /// it after the server.
    /// </summary>
    public ServerTestEnvironment Env { get; } = new();
    public TestServer Server { get; private set; } = null!;
    /// <summary>
    /// A fresh id per fixture, passed as SERVER_ADMIN_ACCOUNT_ID; a client that connects with this
    /// id is the Admin.
    /// </summary>
    public Guid AdminId { get; } = Guid.NewGuid();

    public async Task InitializeAsync()
    {
        // Clears the install folder's data directory so that state left by an earlier started
        // server does not carry into this one.
        if (Directory.Exists(TestServer.DataDirectory)) Directory.Delete(TestServer.DataDirectory, recursive: true);
        Server = await TestServer.StartAsync(
            Env.Environment(("SERVER_ADMIN_ACCOUNT_ID", AdminId.ToString()), ("SERVER_AUTO_CLAIM", "false")),
            "--require-auth");
    }

    /// <summary>A connected client for a new account of the given name, with its ConnectAccept.</summary>
    public async Task<(UdpTestClient Client, ConnectAccept Accept, Guid AccountId)> ConnectAsync(string name, Guid? accountId = null)
    {
        // Without an explicit id each call makes a new account; pass AdminId to connect as the
        // Admin.
        Guid id = accountId ?? Guid.NewGuid();
        var (client, accept) = await Env.ConnectAsync(Server.Port, id, name);
        // Returns only after the first InventoryPacket has arrived, so callers begin once login
        // has reached the inventory.
        await client.WaitForAsync<InventoryPacket>();
        return (client, accept, id);
    }

    public Task DisposeAsync()
    {
        // The server is stopped before the environment that holds its database is disposed.
        Server.Dispose();
        Env.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>World cells, service providers, console commands and trade, each from UDP clients against the started server.</summary>
public sealed class WorldTradeJobsTests : IClassFixture<WorldTradeJobsServer>
{
    private readonly WorldTradeJobsServer _fx;

    public WorldTradeJobsTests(WorldTradeJobsServer fx) => _fx = fx;

    [Fact]
    public async Task WorldCells_SubscribedGetTheCellAndItsReset_UnsubscribedDoNot_AndResyncResends()
    {
        // Connects as the Admin because the GmResetWorldRequest sent later needs that account.
        var (admin, accept, _) = await _fx.ConnectAsync("cellgm", _fx.AdminId);
        var (watcher, _, _) = await _fx.ConnectAsync("cellwatch");
        using var _a = admin;
        using var _w = watcher;

        // A cell the start records the home system's base sites in.
        var sites = new List<BaseSiteRecord>();
        // Derives the universe seed from the sector seed and lists the home system's base sites.
        // The test watches the cell of the first site, so it relies on at least one site existing.
        ulong universeSeed = RockIdBridge.UniverseSeedFromSectorSeed(accept.SectorSeed);
        BaseSiteGenerator.ListForSystem(universeSeed, FormationGenerator.HomeSystem, sites);
        string cell = WorldCellKey.For(sites[0].Position);

        // A known revision of 0 means the client holds nothing yet, so the server answers with the
        // cell's current state.
        admin.Send(NetMsgId.WorldCellSubscribe, new WorldCellSubscribe { CellKeys = [cell], KnownRevisions = [0L] });
        watcher.Send(NetMsgId.WorldCellSubscribe, new WorldCellSubscribe { CellKeys = [cell], KnownRevisions = [0L] });
        var state = await admin.WaitForAsync<WorldCellState>(s => s.CellKey == cell);
        // A revision above 0 that includes the first site's address shows that the start recorded
        // the base sites in this cell.
        Assert.True(state.Revision > 0);
        Assert.Contains(state.Changes, c => c.AddressKey == sites[0].Address.ToKey());
        await watcher.WaitForAsync<WorldCellState>(s => s.CellKey == cell && s.Revision == state.Revision);
        // The watcher leaves the cell, and the 300 ms pause gives the server time to apply that
        // before the reset.
        watcher.Send(NetMsgId.WorldCellUnsubscribe, new WorldCellUnsubscribe { CellKeys = [cell] });
        await Task.Delay(300);

        // The change: a GM reset empties every cell and sends the cell again to its subscribers only.
        admin.Send(NetMsgId.GmResetWorldRequest, new GmResetWorldRequest());
        Assert.True((await admin.WaitForAsync<GmResetWorldResult>()).Success);
        // After the reset the cell comes back at revision 0 with no changes, and only the admin
        // still subscribes to it.
        var reset = await admin.WaitForAsync<WorldCellState>(s => s.CellKey == cell && s.Revision == 0);
        Assert.Empty(reset.Changes);
        // After a 500 ms pause, a zero timeout checks the messages already received; a
        // TimeoutException shows the unsubscribed watcher got no reset state.
        await Task.Delay(500);
        await Assert.ThrowsAsync<TimeoutException>(() =>
            watcher.WaitForAsync<WorldCellState>(s => s.Revision == 0, TimeSpan.Zero));

        // The watcher asks again with its old revision and receives the emptied cell at revision
        // 0, even without a subscription.
        watcher.Send(NetMsgId.WorldCellResyncRequest, new WorldCellResyncRequest { CellKey = cell, HaveRevision = state.Revision });
        Assert.Empty((await watcher.WaitForAsync<WorldCellState>(s => s.CellKey == cell && s.Revision == 0)).Changes);
    }

    [Fact]
    public async Task ServiceProviders_TheHomeStationAnswersInItsRadius_AndAreasListOnlyTheirSector()
    {
        // Adds a provider in sector 2 so that the sector 1 areas list checked below has to leave
        // it out.
        await using (var db = _fx.Env.Database.CreateContext())
        {
            db.ServiceProviders.Add(new ServiceProvider
            {
                ServiceProviderId = "SP_FAR", DisplayName = "Far Depot", SectorId = 2, CreatedAt = DateTime.UtcNow,
            });
            await db.SaveChangesAsync();
        }
        var (pilot, accept, _) = await _fx.ConnectAsync("spseeker");
        using var _p = pilot;
        WorldPos station = UniverseGenerator.GetStationLocation(RockIdBridge.UniverseSeedFromSectorSeed(accept.SectorSeed));

        // The "far" request is 500 m from the station and the "near" one 10 m. Only "near" is
        // answered, and the check for "far" comes later.
        pilot.Send(NetMsgId.ServiceProviderRequest, new ServiceProviderRequest { RequestId = "far", Pos = station.Offset(new Vec3d(500, 0, 0)) });
        pilot.Send(NetMsgId.ServiceProviderRequest, new ServiceProviderRequest { RequestId = "near", Pos = station.Offset(new Vec3d(10, 0, 0)) });
        var info = await pilot.WaitForAsync<ServiceProviderInfo>(i => i.RequestId == "near");
        // The home station's provider is "SP0000001" and it offers crafting and trading in that
        // order.
        Assert.Equal(("SP0000001", "Home Station"), (info.ServiceProviderId, info.DisplayName));
        Assert.Equal(["Crafting", "Trading"], info.Services);

        // A sender with no session gets no reply.
        using var stranger = new UdpTestClient(_fx.Server.Port);
        // This client never connected, so it has no session; it waits a full second later to show
        // that no areas packet arrives.
        stranger.Send(NetMsgId.SectorServiceAreasRequest, new SectorServiceAreasRequest { SectorId = 1 });
        pilot.Send(NetMsgId.SectorServiceAreasRequest, new SectorServiceAreasRequest { SectorId = 1 });
        var areas = (await pilot.WaitForAsync<SectorServiceAreasPacket>()).Areas;
        // Exactly one area is listed: the home station, placed at the station position, while
        // SP_FAR in sector 2 is left out.
        var home = Assert.Single(areas);
        Assert.Equal("SP0000001", home.ServiceProviderId);
        Assert.True(home.Pos.DistanceTo(station) < 0.01);
        await Assert.ThrowsAsync<TimeoutException>(() => pilot.WaitForAsync<ServiceProviderInfo>(i => i.RequestId == "far", TimeSpan.Zero));
        await Assert.ThrowsAsync<TimeoutException>(() => stranger.WaitForAsync<SectorServiceAreasPacket>(timeout: TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public async Task ConsoleCommands_AreRefusedToAPlayer_AndRunForTheAdmin()
    {
        var (player, _, playerId) = await _fx.ConnectAsync("cmdplayer");
        var (admin, _, adminId) = await _fx.ConnectAsync("cmdadmin", _fx.AdminId);
        using var _p = player;
        using var _a = admin;

        // An ordinary player's "/help" gets an unsuccessful response.
        player.Send(NetMsgId.ConsoleCommand, new ConsoleCommandPacket { Command = "/help" });
        Assert.False((await player.WaitForAsync<ConsoleResponsePacket>()).Success);

        admin.Send(NetMsgId.ConsoleCommand, new ConsoleCommandPacket { Command = "/help" });
        Assert.Contains("/give", (await admin.WaitForAsync<ConsoleResponsePacket>(r => r.Success)).Message);

        // "/give cmdplayer 17 5" names the target by username and grants 5 units of definition 17.
        // It is checked in the player's InventoryPacket and in the sum over all of that player's
        // storages.
        admin.Send(NetMsgId.ConsoleCommand, new ConsoleCommandPacket { Command = "/give cmdplayer 17 5" });
        Assert.True((await admin.WaitForAsync<ConsoleResponsePacket>(r => r.Message.Contains("cmdplayer"))).Success);
        await player.WaitForAsync<InventoryPacket>(p => p.Items.Any(i => i.DefinitionId == 17 && i.Quantity == 5));
        await using (var db = _fx.Env.Database.CreateContext())
            Assert.Equal(5, db.InventoryStacks.Where(s => s.Storage.OwnerAccountId == playerId && s.DefinitionId == 17).Sum(s => s.Units));

        // "/tp" is answered with a SectorJumpAck whose spawn position is the given metre
        // coordinates.
        admin.Send(NetMsgId.ConsoleCommand, new ConsoleCommandPacket { Command = "/tp 100 200 300" });
        var jump = await admin.WaitForAsync<SectorJumpAck>();
        Assert.True(jump.SpawnPosition.DistanceTo(WorldPos.FromMeters(100, 200, 300)) < 0.01);

        // The stored energy is spent; /stat_full fills it to the starting ship's capacity (hull 1000 MJ and reactor 500 MJ).
        await using (var db = _fx.Env.Database.CreateContext())
            await db.ShipStats.Where(s => s.AccountId == adminId).ExecuteUpdateAsync(s => s.SetProperty(x => x.CurrentEnergy, 0f));
        admin.Send(NetMsgId.ConsoleCommand, new ConsoleCommandPacket { Command = "/stat_full energy" });
        Assert.True((await admin.WaitForAsync<ConsoleResponsePacket>(r => r.Message.StartsWith("energy"))).Success);
        // The refill is checked twice, in the ShipStatsSnapshot sent to the admin and in the
        // stored ShipStats row.
        Assert.Equal(1500f, (await admin.WaitForAsync<ShipStatsSnapshot>(s => s.EnergyCapacity > 0)).CurrentEnergy);
        await using (var db = _fx.Env.Database.CreateContext())
            Assert.Equal(1500f, db.ShipStats.Single(s => s.AccountId == adminId).CurrentEnergy);
    }

    [Fact]
    public async Task Trade_TwoPlayersSwapOfferedStacksOnBothConfirms_AndACancelEndsItForBoth()
    {
        var (ann, annAccept, annId) = await _fx.ConnectAsync("tradeann");
        var (bo, boAccept, boId) = await _fx.ConnectAsync("tradebo");
        using var _a = ann;
        using var _b = bo;
        // Ann holds 4 units of definition 17 and Bo 6 units of definition 18, so after the swap
        // the owners of each definition can be told apart.
        Guid annStack = await PutStackAsync(annId, 17, 4);
        Guid boStack = await PutStackAsync(boId, 18, 6);

        // Bo flies up to Ann.
        WorldPos beside = annAccept.SpawnPosition.Offset(new Vec3d(5, 0, 0));
        // Five InputCmds with rising CmdId, 30 ms apart, all place Bo 5 m from Ann's spawn. Ann's
        // snapshots then show him there.
        for (int cmd = 1; cmd <= 5; cmd++)
        {
            bo.Send(NetMsgId.InputCmd, new InputCmd { PlayerId = boAccept.PlayerId, CmdId = cmd, Position = beside, Rotation = new Quatf(0, 0, 0, 1) });
            await Task.Delay(30);
        }
        await ann.WaitForAsync<WorldSnapshot>(s => s.Entities.Any(e => e.EntityId == boAccept.PlayerId && e.Position.DistanceTo(beside) < 0.01));

        ann.Send(NetMsgId.TradeNearbyPlayersRequest, new TradeNearbyPlayersRequest());
        // The test expects this request to return an Error, while the invite by player id below
        // still opens a trade.
        Assert.NotNull((await ann.WaitForAsync<TradeNearbyPlayersResponse>()).Error);

        var first = await OpenTradeAsync(ann, bo, boAccept.PlayerId);
        Guid session = first.Session;
        ann.Send(NetMsgId.TradeOfferUpdate, new TradeOfferUpdatePacket { SessionId = session, StackId = annStack.ToString(), Add = true });
        bo.Send(NetMsgId.TradeOfferUpdate, new TradeOfferUpdatePacket { SessionId = session, StackId = boStack.ToString(), Add = true });
        // Waiting until Bo's own offer holds one stack makes sure both offers are in before anyone
        // locks.
        await bo.WaitForAsync<TradeSessionStatePacket>(s => s.SelfOffer.Count == 1);
        ann.Send(NetMsgId.TradeLockToggle, new TradeLockTogglePacket { SessionId = session, Locked = true });
        bo.Send(NetMsgId.TradeLockToggle, new TradeLockTogglePacket { SessionId = session, Locked = true });
        // With both sides locked, Ann sees Bo's single offered stack, definition 18.
        var locked = await ann.WaitForAsync<TradeSessionStatePacket>(s => s.SelfLocked && s.PartnerLocked);
        Assert.Equal(18, Assert.Single(locked.PartnerOffer).DefinitionId);
        // Ann confirms first, and Bo waits to see PartnerConfirmed before he confirms; the second
        // confirmation completes the trade.
        ann.Send(NetMsgId.TradeConfirm, new TradeConfirmPacket { SessionId = session });
        await bo.WaitForAsync<TradeSessionStatePacket>(s => s.PartnerConfirmed);
        bo.Send(NetMsgId.TradeConfirm, new TradeConfirmPacket { SessionId = session });

        Assert.Equal("Trade completed.", (await ann.WaitForAsync<TradeSessionStatePacket>(s => !s.Active)).EndReason);
        await bo.WaitForAsync<InventoryPacket>(p => p.Items.Any(i => i.DefinitionId == 17 && i.Quantity == 4));
        await using (var db = _fx.Env.Database.CreateContext())
        {
            // Stacks of definitions 17 and 18 are listed with their owners. Bo must hold 17 ×4,
            // Ann must hold 18 ×6, and Ann must hold no 17 at all.
            var owned = db.InventoryStacks.Where(s => s.DefinitionId == 17 || s.DefinitionId == 18)
                .Select(s => new { s.Storage.OwnerAccountId, s.DefinitionId, s.Units }).ToList();
            Assert.Contains(owned, s => s.OwnerAccountId == boId && s.DefinitionId == 17 && s.Units == 4);
            Assert.Contains(owned, s => s.OwnerAccountId == annId && s.DefinitionId == 18 && s.Units == 6);
            Assert.DoesNotContain(owned, s => s.OwnerAccountId == annId && s.DefinitionId == 17);
        }

        // Passing the first trade's ids keeps the waits from matching the earlier invite or
        // session.
        Guid second = (await OpenTradeAsync(ann, bo, boAccept.PlayerId, first)).Session;
        ann.Send(NetMsgId.TradeCancel, new TradeCancelPacket { SessionId = second });
        // The end reason differs by side: the partner is told who cancelled, while the canceller
        // gets its own wording.
        Assert.Equal("tradeann cancelled the trade.", (await bo.WaitForAsync<TradeSessionStatePacket>(s => s.SessionId == second && !s.Active)).EndReason);
        Assert.Equal("You have canceled the trade.", (await ann.WaitForAsync<TradeSessionStatePacket>(s => s.SessionId == second && !s.Active)).EndReason);
    }

    /// <summary>Ann invites Bo and Bo accepts; returns the invite and the trade session both were sent (other than <paramref name="previous"/>).</summary>
    private static async Task<(Guid Invite, Guid Session)> OpenTradeAsync(UdpTestClient ann, UdpTestClient bo, int boPlayerId,
        (Guid Invite, Guid Session) previous = default)
    {
        ann.Send(NetMsgId.TradeInviteRequest, new TradeInviteRequest { TargetPlayerId = boPlayerId });
        // Filtering on the previous ids keeps a second call from matching packets of an earlier
        // trade.
        var invite = await bo.WaitForAsync<TradeInviteNotify>(i => i.InviteId != previous.Invite);
        bo.Send(NetMsgId.TradeInviteReply, new TradeInviteReply { InviteId = invite.InviteId, Accept = true });
        var opened = await ann.WaitForAsync<TradeSessionStatePacket>(s => s.Active && s.SessionId != previous.Session);
        return (invite.InviteId, opened.SessionId);
    }

    /// <summary>A stack placed in the account's default storage, as a grant would leave it.</summary>
    private async Task<Guid> PutStackAsync(Guid accountId, int definitionId, int units)
    {
        await using var db = _fx.Env.Database.CreateContext();
        // Prefers the default storage by ordering on IsDefault and otherwise takes any storage the
        // account owns. FirstAsync throws if the account owns none.
        var storage = await db.StorageContainers.Where(c => c.OwnerAccountId == accountId).OrderByDescending(c => c.IsDefault).FirstAsync();
        var stack = new InventoryStack { StackId = Guid.NewGuid(), StorageId = storage.StorageId, DefinitionId = definitionId, Units = units, MetaTag = string.Empty };
        db.InventoryStacks.Add(stack);
        // Raises the storage's used volume by one per unit, matching what a grant leaves in that
        // storage.
        storage.UsedVolume += units;
        await db.SaveChangesAsync();
        return stack.StackId;
    }
}
