/*
 * Drives storage, inventory, store, ship-module, magazine and repair requests from UDP clients
 * against one seeded server. Before starting the server, the fixture adds a launcher whose module
 * stats name the rocket as its ammunition, and the rocket itself. Each test connects a new
 * account, which starts with 100 credits in its home storage. It places items straight into the
 * database with AddStackAsync, asks for a fresh inventory so the client sees them, then acts and
 * reads the results back through UnitsAsync.
 */
using Microsoft.EntityFrameworkCore;
using VelteDor.Data.Entities;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using Xunit;

namespace VelteDor.Tests;

/// <summary>One started server for <see cref="InventoryStoreJobsTests"/>, with a rocket launcher and its rockets in the catalogue.</summary>
public sealed class InventoryStoreJobsServer : IAsyncLifetime
{
    public const int Launcher = 9001;
    public const int Rocket = 9002;

    public ServerTestEnvironment Env { get; } = new();
    public TestServer Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Cleared before seeding, so the server starts with exactly these extra definitions.
        if (Directory.Exists(TestServer.DataDirectory)) Directory.Delete(TestServer.DataDirectory, recursive: true);
        await using (var db = Env.Database.CreateContext())
        {
            db.ItemDefinitions.AddRange(
                new ItemDefinition
                {
                    DefinitionId = Launcher, Name = "Test Launcher", VolumePerUnit = 5, MaxStackUnits = 1, Category = "Ship Module",
                    ModuleStatsJson = "{\"BaseDamage\":5,\"MagazineSize\":4,\"ReloadSeconds\":1,\"AmmunitionNames\":\"Test Rocket\"}",
                },
                new ItemDefinition { DefinitionId = Rocket, Name = "Test Rocket", VolumePerUnit = 1, MaxStackUnits = 100, Category = "Ammunition" });
            await db.SaveChangesAsync();
        }
        // Started only after the definitions are saved, so they are there from the server's first
        // read.
        Server = await TestServer.StartAsync(Env.Environment(), "--require-auth");
    }

    public Task DisposeAsync()
    {
        Server.Dispose();
        Env.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>Storage, inventory, store, repair and magazine jobs from a UDP client against the started server.</summary>
public sealed class InventoryStoreJobsTests : IClassFixture<InventoryStoreJobsServer>
{
    /// <summary>
    /// Item ids the server already knows. The store test expects Module to be listed at the home
    /// station for 1 credit.
    /// </summary>
    private const int Credits = 1;
    private const int Element = 17;
    private const int Element2 = 18;
    private const int Module = 67;
    private const string Home = "SP0000001";
    private readonly InventoryStoreJobsServer _fx;

    public InventoryStoreJobsTests(InventoryStoreJobsServer fx) => _fx = fx;

    private async Task<(UdpTestClient Client, Guid AccountId, InventoryPacket Inventory)> ConnectAsync(string name)
    {
        var accountId = Guid.NewGuid();
        var (client, _) = await _fx.Env.ConnectAsync(_fx.Server.Port, accountId, name);
        client.Send(NetMsgId.RequestInventory, new RequestInventoryPacket { RequestId = Guid.NewGuid() });
        // Skips any inventory packet without a default storage id, because the storage ids below
        // are parsed from it.
        var inventory = await client.WaitForAsync<InventoryPacket>(p => p.DefaultStorageId != string.Empty);
        return (client, accountId, inventory);
    }

    private Task<int> UnitsAsync(Guid storageId, int definitionId) => _fx.Env.Database.UnitsAsync(storageId, definitionId);

    /// <summary>
    /// Writes a stack behind the server's back. It adds units times VolumePerUnit to the
    /// container's UsedVolume so the volume limits stay consistent: one launcher adds 5, and ten
    /// rockets add 10.
    /// </summary>
    private async Task AddStackAsync(Guid storageId, int definitionId, int units)
    {
        await using var db = _fx.Env.Database.CreateContext();
        db.InventoryStacks.Add(new InventoryStack { StackId = Guid.NewGuid(), StorageId = storageId, DefinitionId = definitionId, Units = units });
        var storage = await db.StorageContainers.SingleAsync(c => c.StorageId == storageId);
        storage.UsedVolume += units * (await db.ItemDefinitions.FindAsync(definitionId))!.VolumePerUnit;
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task StorageAndInventoryJobs()
    {
        var (client, accountId, first) = await ConnectAsync("keeper");
        using var _ = client;
        Guid home = Guid.Parse(first.DefaultStorageId);
        Guid cargo = Guid.Parse(first.ActiveShipCargoStorageId);
        // Each new account starts with 100 credits.
        Assert.Equal(100, first.Items.Where(i => i.DefinitionId == Credits).Sum(i => i.Quantity));

        client.Send(NetMsgId.RequestStorageId, new RequestStorageId { SlotIndex = 3 });
        // Slot 3 is echoed back, which is how this reply is told apart from the storage purchase
        // below.
        Assert.StartsWith("ST-", (await client.WaitForAsync<StorageIdAssigned>(a => a.SlotIndex == 3)).StorageId);

        client.Send(NetMsgId.RequestItemDefinitions, new RequestItemDefinitions());
        var definitions = await client.WaitForAsync<ItemDefinitionsList>();
        await using (var db = _fx.Env.Database.CreateContext())
            Assert.Equal(await db.ItemDefinitions.CountAsync(), definitions.TotalCount);

        client.Send(NetMsgId.PurchaseStorage, new PurchaseStoragePacket { BoxName = "Vault", RequestId = Guid.NewGuid(), ServiceProviderId = Home });
        // A bought storage comes back under slot 999.
        Guid box = Guid.Parse((await client.WaitForAsync<StorageIdAssigned>(a => a.SlotIndex == 999)).StorageId);
        await using (var db = _fx.Env.Database.CreateContext())
        {
            var bought = await db.StorageContainers.SingleAsync(c => c.StorageId == box && c.OwnerAccountId == accountId);
            Assert.Equal(("Vault", Home), (bought.DisplayName, bought.ServiceProviderId));
        }
        // 100 falls to 80, so the box cost 20 credits.
        Assert.Equal(80, await UnitsAsync(home, Credits));

        client.Send(NetMsgId.StorageRenameRequest, new StorageRenameRequestPacket { StorageId = box.ToString(), NewName = "Depot" });
        await client.WaitForAsync<InventoryPacket>(p => p.StorageNames.GetValueOrDefault(box.ToString()) == "Depot");

        // An admin drops 30 units of an element into the home storage; the client asks for a full refresh.
        await AddStackAsync(home, Element, 30);
        client.Send(NetMsgId.RequestInventory, new RequestInventoryPacket { RequestId = Guid.NewGuid() });
        var refreshed = await client.WaitForAsync<InventoryPacket>(p => p.Items.Any(i => i.DefinitionId == Element));
        string elementStack = refreshed.Items.Single(i => i.DefinitionId == Element).InstanceId;

        client.Send(NetMsgId.InventoryMove, new InventoryMovePacket { ItemInstanceId = elementStack, TargetStorageId = box.ToString(), RequestId = Guid.NewGuid(), Units = 20 });
        // Of the 30 units, 20 move to the box and 10 stay home.
        await client.WaitForAsync<InventoryPacket>(p => p.Items.Any(i => i.DefinitionId == Element && i.StorageId == box.ToString()));
        Assert.Equal((10, 20), (await UnitsAsync(home, Element), await UnitsAsync(box, Element)));

        // 45 units do not fit a 40-unit ship hold: refused, nothing moves.
        await AddStackAsync(box, Element2, 45);
        client.Send(NetMsgId.RequestInventory, new RequestInventoryPacket { RequestId = Guid.NewGuid() });
        string bulky = (await client.WaitForAsync<InventoryPacket>(p => p.Items.Any(i => i.DefinitionId == Element2))).Items
            .Single(i => i.DefinitionId == Element2).InstanceId;
        client.Send(NetMsgId.InventoryMove, new InventoryMovePacket { ItemInstanceId = bulky, TargetStorageId = cargo.ToString(), RequestId = Guid.NewGuid(), Units = 45 });
        var refused = await client.WaitForAsync<InventoryMoveResult>();
        // The refusal is all or nothing: no units move, and both containers keep their counts.
        Assert.Equal(0, refused.UnitsMoved);
        Assert.StartsWith("Couldn't move it", refused.Message);
        Assert.Equal((45, 0), (await UnitsAsync(box, Element2), await UnitsAsync(cargo, Element2)));
    }

    [Fact]
    public async Task StoreJobs()
    {
        var (client, _, first) = await ConnectAsync("shopper");
        using var _ = client;
        Guid home = Guid.Parse(first.DefaultStorageId);

        client.Send(NetMsgId.StoreCatalogRequest, new StoreCatalogRequest { ServiceProviderId = Home });
        var catalogue = await client.WaitForAsync<StoreCatalogResponse>();
        Assert.Null(catalogue.Error);
        Assert.Contains(catalogue.Listings, l => l.DefinitionId == Module && l.PriceCredits == 1);

        var purchaseId = Guid.NewGuid();
        client.Send(NetMsgId.PurchaseStoreItem, new PurchaseStoreItemPacket { ServiceProviderId = Home, DefinitionId = Module, Units = 2, RequestId = purchaseId });
        Assert.True((await client.WaitForAsync<PurchaseStoreItemResult>(r => r.RequestId == purchaseId)).Success);
        // Two modules at 1 credit each: 100 − 2 = 98.
        Assert.Equal((98, 2), (await UnitsAsync(home, Credits), await UnitsAsync(home, Module)));

        // The instance id of the bought stack is only known from the inventory packet the purchase
        // triggers.
        var bought = (await client.WaitForAsync<InventoryPacket>(p => p.Items.Any(i => i.DefinitionId == Module))).Items.First(i => i.DefinitionId == Module);
        client.Send(NetMsgId.SellStoreItem, new SellStoreItemPacket
        {
            ServiceProviderId = Home, SourceStorageId = home.ToString(), StackInstanceId = bought.InstanceId, Units = 1, RequestId = "sell-one",
        });
        var sold = await client.WaitForAsync<SellStoreItemResult>(r => r.RequestId == "sell-one");
        Assert.True(sold.Success, sold.Error);
        // Selling one module returns 1 credit: 98 + 1 = 99.
        Assert.Equal((99, 1), (await UnitsAsync(home, Credits), await UnitsAsync(home, Module)));

        // The rest goes in one batch: the remaining module and ten units of an element.
        await AddStackAsync(home, Element, 10);
        await using (var db = _fx.Env.Database.CreateContext())
        {
            var stacks = await db.InventoryStacks.Where(s => s.StorageId == home && (s.DefinitionId == Module || s.DefinitionId == Element)).ToListAsync();
            // The module stack and the element stack are sold together. ExpectedCredits is the
            // total the client expects, here 1 + 10 = 11.
            client.Send(NetMsgId.SellStoreItemsBatch, new SellStoreItemsBatchPacket
            {
                ServiceProviderId = Home, RequestId = "sell-batch", ExpectedCredits = 11,
                Items = stacks.Select(s => new SellStoreItemLineDto { SourceStorageId = home.ToString(), StackInstanceId = s.StackId.ToString(), Units = s.Units }).ToList(),
            });
        }
        var batch = await client.WaitForAsync<SellStoreItemsBatchResult>(r => r.RequestId == "sell-batch");
        Assert.True(batch.Success, batch.Error);
        Assert.Equal((11, 2), (batch.CreditsGranted, batch.StacksSold));
        // 99 + 11 = 110, and both sold stacks are gone.
        Assert.Equal((110, 0, 0), (await UnitsAsync(home, Credits), await UnitsAsync(home, Module), await UnitsAsync(home, Element)));

        // Without credits the store refuses and nothing changes hands.
        await using (var db = _fx.Env.Database.CreateContext())
            await db.InventoryStacks.Where(s => s.StorageId == home && s.DefinitionId == Credits).ExecuteDeleteAsync();
        var brokeId = Guid.NewGuid();
        client.Send(NetMsgId.PurchaseStoreItem, new PurchaseStoreItemPacket { ServiceProviderId = Home, DefinitionId = Module, Units = 1, RequestId = brokeId });
        var broke = await client.WaitForAsync<PurchaseStoreItemResult>(r => r.RequestId == brokeId);
        Assert.False(broke.Success);
        Assert.StartsWith("Not enough credits", broke.Error);
        Assert.Equal(0, await UnitsAsync(home, Module));
    }

    [Fact]
    public async Task ShipJobs_InstallLoadRocketsUninstallAndRepair()
    {
        // These locals shadow the class constants of the same names with the fixture's ids.
        const int Launcher = InventoryStoreJobsServer.Launcher, Rocket = InventoryStoreJobsServer.Rocket;
        const string LauncherKey = "Test Launcher|0";
        var (client, accountId, first) = await ConnectAsync("fitter");
        using var _ = client;
        Guid home = Guid.Parse(first.DefaultStorageId);
        Guid cargo = Guid.Parse(first.ActiveShipCargoStorageId);
        await AddStackAsync(home, Launcher, 1);
        // The rockets go into the ship's cargo, which is where loading the magazine takes them
        // from.
        await AddStackAsync(cargo, Rocket, 10);
        client.Send(NetMsgId.RequestInventory, new RequestInventoryPacket { RequestId = Guid.NewGuid() });
        await client.WaitForAsync<InventoryPacket>(p => p.Items.Any(i => i.DefinitionId == Rocket));

        static bool HasLauncher(UpdateShipVisualsPacket p) => ShipVisualDNA.DecodeModules(p.DnaString).Any(m => m.PrefabName == "Test Launcher");
        // The module count of the default starting ship, used to show installing adds exactly one
        // module.
        int starting = ShipVisualDNA.DecodeModules(ShipVisualDNA.DefaultPlayerStartingDna).Count;
        async Task<string> SavedDnaAsync()
        {
            await using var db = _fx.Env.Database.CreateContext();
            return (await db.PlayerStates.SingleAsync(s => s.AccountId == accountId)).ShipVisualDNA;
        }

        // Consuming the launcher from storage installs it on the starting ship, whose modules stay (a first session).
        client.Send(NetMsgId.ConsumeItem, new ConsumeItemPacket
        {
            DefinitionId = Launcher, Quantity = 1, RequestId = Guid.NewGuid().ToString(), TargetPosition = new Vec3f(1, 0, 0), SourceStorageId = home.ToString(),
        });
        var fitted = await client.WaitForAsync<UpdateShipVisualsPacket>(HasLauncher);
        Assert.Equal(starting + 1, ShipVisualDNA.DecodeModules(fitted.DnaString).Count);
        Assert.Equal(0, await UnitsAsync(home, Launcher));
        // The saved player state's ship DNA must also include the launcher, not only the packet.
        Assert.Contains("Test Launcher", await SavedDnaAsync());

        client.Send(NetMsgId.LoadModuleAmmoRequest, new LoadModuleAmmoRequest { ModuleKey = LauncherKey, AmmoDefinitionId = Rocket });
        var loaded = (await client.WaitForAsync<RocketMagazinesState>(s => s.Magazines.Count > 0)).Magazines.Single();
        // A full magazine is 4 rounds, and a non-zero ReloadEndsUtcMs shows the reload has begun.
        Assert.Equal((LauncherKey, (byte)4, Rocket), (loaded.ModuleKey, loaded.RoundsLoaded, loaded.AmmoDefinitionId));
        Assert.True(loaded.ReloadEndsUtcMs > 0);
        // 10 − 4 = 6 rockets remain in cargo.
        Assert.Equal(6, await UnitsAsync(cargo, Rocket));

        // Once the one-second reload is over, the state the client asks for shows the magazine ready.
        await Task.Delay(1500);
        client.Send(NetMsgId.RequestRocketMagazines, new RequestRocketMagazines());
        var ready = (await client.WaitForAsync<RocketMagazinesState>(s => s.Magazines.Count > 0 && s.Magazines[0].ReloadEndsUtcMs == 0)).Magazines.Single();
        Assert.Equal((LauncherKey, (byte)4), (ready.ModuleKey, ready.RoundsLoaded));

        // Uninstalling returns the launcher to a storage at the station; the starting ship keeps the rest.
        client.Send(NetMsgId.UninstallModule, new UninstallModulePacket { PrefabName = "Test Launcher", TargetPosition = new Vec3f(1, 0, 0), ServiceProviderId = Home });
        // Polls the saved DNA up to 100 times, 50 ms apart (about 5 seconds), until the launcher
        // is gone.
        for (int i = 0; i < 100 && (await SavedDnaAsync()).Contains("Test Launcher"); i++)
            await Task.Delay(50);
        Assert.Equal(starting, ShipVisualDNA.DecodeModules(await SavedDnaAsync()).Count);
        // The launcher may come back to either home storage or cargo; together they must hold
        // exactly one.
        Assert.Equal(1, await UnitsAsync(home, Launcher) + await UnitsAsync(cargo, Launcher));

        // Two worn parts (two hours of wear) at a station that repairs: 4 Cr, and the wear is cleared.
        await using (var db = _fx.Env.Database.CreateContext())
        {
            (await db.ServiceProviders.SingleAsync(p => p.ServiceProviderId == Home)).ServicesJson = "[\"Crafting\",\"Trading\",\"Repair\"]";
            db.ShipPartWear.AddRange(
                new ShipPartWear { AccountId = accountId, ShipSlotId = 1, PartKey = "hull", WornMinutes = 90 },
                new ShipPartWear { AccountId = accountId, ShipSlotId = 1, PartKey = "engine", WornMinutes = 30 });
            await db.SaveChangesAsync();
        }
        client.Send(NetMsgId.RepairRequest, new RepairRequestPacket { ServiceProviderId = Home });
        var repair = await client.WaitForAsync<RepairResponsePacket>();
        Assert.True(repair.Success, repair.Error);
        Assert.Equal(4, repair.CreditsCharged);
        // No credits were spent earlier in this test, so 100 − 4 = 96.
        Assert.Equal(96, await UnitsAsync(home, Credits));
        await using (var db = _fx.Env.Database.CreateContext())
            Assert.False(await db.ShipPartWear.AnyAsync(w => w.AccountId == accountId));
    }
}
