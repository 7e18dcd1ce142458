/*
 * Exercises the inventory, store, repair, creative-give and rocket-magazine services against a
 * fresh PostgreSQL database per test. Each test creates a TestDatabase, seeds accounts through
 * AddAccountAsync, which also seeds the item definitions, then adds storages and providers. It
 * builds the service over tdb.Factory and checks both the returned response and the units left
 * behind through tdb.UnitsAsync. AddAccountAsync must run before AddStorageAsync whenever stacks
 * are given, because the storage helper looks up each definition's volume. One test round-trips
 * magazine state through JSON with no database at all.
 */
using Microsoft.EntityFrameworkCore;
using VelteDor.Data.Entities;
using VelteDor.Server.Net;
using VelteDor.Server.Services;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol.Messages;
using Xunit;
using ItemDefinition = VelteDor.Data.Entities.ItemDefinition;

namespace VelteDor.Tests;

public class InventoryStoreTests
{
    /// <summary>
    /// Using the service's own credit id means the seeded credit stacks are the ones the store
    /// charges and pays into.
    /// </summary>
    private const int Credits = StorePurchaseService.CreditDefinitionId;
    private const int Ore = 17;
    private const int Module = 67;

    private static async Task<Guid> AddAccountAsync(TestDatabase tdb, int playerId)
    {
        var accountId = await tdb.AddAccountAsync(playerId, $"pilot{playerId}");
        await using var db = tdb.CreateContext();
        // Definitions are seeded only while the table is empty, so a second account in the same
        // database does not insert duplicate keys; credits have volume 0 and take no storage
        // space.
        if (!await db.ItemDefinitions.AnyAsync())
        {
            db.ItemDefinitions.AddRange(
                new ItemDefinition { DefinitionId = Credits, Name = "Galactic Credit", VolumePerUnit = 0 },
                new ItemDefinition { DefinitionId = Ore, Name = "Iron", VolumePerUnit = 1 },
                new ItemDefinition { DefinitionId = Module, Name = "Ship Module 1", VolumePerUnit = 5 });
        }
        // With nothing added this save does nothing, so later calls stay harmless.
        await db.SaveChangesAsync();
        return accountId;
    }

    private static async Task<Guid> AddStorageAsync(TestDatabase tdb, Guid accountId, string provider, double capacity, params (int Def, int Units)[] stacks)
    {
        await using var db = tdb.CreateContext();
        // Only provider "SHIP" gets ShipSlotId 1; every other provider leaves it null.
        var storage = new StorageContainer
        {
            StorageId = Guid.NewGuid(), OwnerAccountId = accountId, ServiceProviderId = provider, Capacity = capacity,
            CreatedAt = DateTime.UtcNow, ShipSlotId = provider == "SHIP" ? 1 : null,
        };
        db.StorageContainers.Add(storage);
        foreach (var (def, units) in stacks)
        {
            db.InventoryStacks.Add(new InventoryStack { StackId = Guid.NewGuid(), StorageId = storage.StorageId, DefinitionId = def, Units = units });
            // UsedVolume is units times VolumePerUnit, e.g. 10 Ore at 1 gives 10; an unseeded
            // definition makes FindAsync return null and this line throw.
            storage.UsedVolume += units * (await db.ItemDefinitions.FindAsync(def))!.VolumePerUnit;
        }
        await db.SaveChangesAsync();
        return storage.StorageId;
    }

    private static async Task AddProviderAsync(TestDatabase tdb, string id, string services = "[]", string catalog = "[]")
    {
        await using var db = tdb.CreateContext();
        // The defaults "[]" give a provider with no services and an empty catalog.
        db.ServiceProviders.Add(new ServiceProvider { ServiceProviderId = id, ServicesJson = services, StoreCatalogJson = catalog, CreatedAt = DateTime.UtcNow });
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task Transfer_MovesUnits_RefusesFullOrForeignDestination()
    {
        using var tdb = TestDatabase.Create();
        var me = await AddAccountAsync(tdb, 101);
        var other = await AddAccountAsync(tdb, 102);
        // The source holds 10 Ore, using 10 of 40; the ship destination holds at most 5.
        var source = await AddStorageAsync(tdb, me, "SP0000001", 40, (Ore, 10));
        var dest = await AddStorageAsync(tdb, me, "SHIP", 5);
        var foreign = await AddStorageAsync(tdb, other, "SP0000001", 40);
        var inventory = new DbInventoryService(tdb.Factory);

        // Four Ore need volume 4, which fits in the destination's 5.
        var moved = await inventory.TransferAsync(me, source, dest, Ore, 4, Guid.NewGuid());
        // A further 2 would bring the destination to 6, past its capacity of 5.
        var full = await inventory.TransferAsync(me, source, dest, Ore, 2, Guid.NewGuid());
        // The foreign storage belongs to the other account, so this is refused even though it has
        // room and the source has units.
        var stolen = await inventory.TransferAsync(me, source, foreign, Ore, 1, Guid.NewGuid());

        Assert.True(moved.Success);
        Assert.Equal((4, 4), (moved.NewUnits, moved.UsedVolume));
        Assert.False(full.Success);
        Assert.False(stolen.Success);
        // Only the first transfer changed anything: 10 - 4 = 6 left in the source.
        Assert.Equal((6, 4, 0), (await tdb.UnitsAsync(source, Ore), await tdb.UnitsAsync(dest, Ore), await tdb.UnitsAsync(foreign, Ore)));
    }

    [Fact]
    public async Task Purchase_ChargesOncePerRequestId_RefusedWithoutCredits()
    {
        using var tdb = TestDatabase.Create();
        var me = await AddAccountAsync(tdb, 101);
        // The catalog lists Module at 3 credits per listing of 2 units.
        await AddProviderAsync(tdb, "SP0000002", catalog: $"[{{\"DefinitionId\":{Module},\"PriceCredits\":3,\"Units\":2}}]");
        var storage = await AddStorageAsync(tdb, me, "SP0000002", 100, (Credits, 10));
        var store = new StorePurchaseService(tdb.Factory);
        var requestId = Guid.NewGuid();

        // Three units of a two-unit listing pay for two batches.
        var first = await store.PurchaseAsync(me, "SP0000002", Module, 3, requestId);
        // Reusing the request id succeeds without charging again, as the final credit count shows.
        var repeat = await store.PurchaseAsync(me, "SP0000002", Module, 3, requestId);
        // After the first purchase 4 credits remain, short of the 6 needed, so this is refused.
        var broke = await store.PurchaseAsync(me, "SP0000002", Module, 3, Guid.NewGuid());

        Assert.True(first.Success);
        Assert.Equal(6, first.CreditsSpent);
        Assert.True(repeat.Success);
        Assert.False(broke.Success);
        // 10 - 6 = 4 credits, and 3 modules arrive: the units asked for, not the 4 of two full
        // listings.
        Assert.Equal((4, 3), (await tdb.UnitsAsync(storage, Credits), await tdb.UnitsAsync(storage, Module)));
    }

    [Fact]
    public async Task Sell_OneStackThenBatch_RefusesExpectedCreditsMismatch()
    {
        using var tdb = TestDatabase.Create();
        var me = await AddAccountAsync(tdb, 101);
        await AddProviderAsync(tdb, "SP0000002");
        // No credit stack exists yet; the sales create it.
        var storage = await AddStorageAsync(tdb, me, "SP0000002", 100, (Ore, 5), (Module, 2));
        var store = new StorePurchaseService(tdb.Factory);
        Guid oreStack, moduleStack;
        // The stack ids are read in their own context so the services see committed rows.
        await using (var db = tdb.CreateContext())
        {
            oreStack = (await db.InventoryStacks.SingleAsync(s => s.DefinitionId == Ore)).StackId;
            moduleStack = (await db.InventoryStacks.SingleAsync(s => s.DefinitionId == Module)).StackId;
        }
        // By the time this runs the single sale leaves 3 Ore, so the batch covers 3 Ore plus 2
        // modules, 5 units; 99 does not match their price, so the first attempt is refused.
        var batch = new SellStoreItemsBatchPacket
        {
            ServiceProviderId = "SP0000002",
            RequestId = Guid.NewGuid().ToString(),
            ExpectedCredits = 99,
            Items =
            [
                new() { SourceStorageId = storage.ToString(), StackInstanceId = oreStack.ToString(), Units = 3 },
                new() { SourceStorageId = storage.ToString(), StackInstanceId = moduleStack.ToString(), Units = 2 },
            ],
        };

        // Selling 2 of the 5 Ore grants 2 credits and leaves 3.
        var single = await store.SellAsync(me, "SP0000002", storage.ToString(), oreStack.ToString(), 2, Guid.NewGuid().ToString());
        var mismatch = await store.SellBatchAsync(me, batch);
        // The expected total now equals the price of the batch's 5 units at the per-unit rate.
        batch.ExpectedCredits = 5 * StorePurchaseService.BetaSellCreditsPerUnit;
        var sold = await store.SellBatchAsync(me, batch);

        Assert.True(single.Success);
        Assert.Equal(2, single.CreditsGranted);
        Assert.False(mismatch.Success);
        Assert.True(sold.Success);
        Assert.Equal(2, sold.StacksSold);
        // 2 credits from the single sale plus the batch's 5 units give 7; the refused batch sold
        // nothing.
        Assert.Equal((0, 0, 7), (await tdb.UnitsAsync(storage, Ore), await tdb.UnitsAsync(storage, Module), await tdb.UnitsAsync(storage, Credits)));
    }

    [Fact]
    public async Task GmCatalog_AddAndRemove_ShowInCatalog()
    {
        using var tdb = TestDatabase.Create();
        await AddAccountAsync(tdb, 101);
        await AddProviderAsync(tdb, "SP0000002");
        var store = new StorePurchaseService(tdb.Factory);

        // Adds Ore at 7 credits for 10 units, read back unchanged below.
        await store.AddListingForGmAsync("SP0000002", Ore, 7, 10);
        var afterAdd = await store.GetCatalogForGmAsync("SP0000002");
        await store.RemoveListingForGmAsync("SP0000002", Ore);
        var afterRemove = await store.GetCatalogForGmAsync("SP0000002");

        var listing = Assert.Single(afterAdd.Listings);
        Assert.Equal((Ore, 7, 10), (listing.DefinitionId, listing.PriceCredits, listing.Units));
        Assert.Empty(afterRemove.Listings);
    }

    [Fact]
    public async Task CreativeGive_LandsInTargetStorage()
    {
        using var tdb = TestDatabase.Create();
        var me = await AddAccountAsync(tdb, 101);
        // This first storage is not the target; the give must land in the storage id passed in.
        await AddStorageAsync(tdb, me, "SP0000001", 40);
        var target = await AddStorageAsync(tdb, me, "SHIP", 40);

        var response = await new GmCreativeGiveService(tdb.Factory).GiveItemAsync(me, Ore, 12, target.ToString(), Guid.NewGuid().ToString());

        Assert.True(response.Success);
        Assert.Equal(target.ToString(), response.StorageId);
        Assert.Equal(12, await tdb.UnitsAsync(target, Ore));
    }

    [Fact]
    public async Task Repair_ChargesForWearAndClearsIt_RefusedWithoutCredits()
    {
        using var tdb = TestDatabase.Create();
        var me = await AddAccountAsync(tdb, 101);
        await AddProviderAsync(tdb, "SP0000002", services: "[\"Repair\"]");
        // Three credits are one short of the repair's price.
        var storage = await AddStorageAsync(tdb, me, "SP0000002", 100, (Credits, 3));
        await using (var db = tdb.CreateContext())
        {
            // Two worn hours at 2 Cr each.
            db.ShipPartWear.AddRange(
                new ShipPartWear { AccountId = me, ShipSlotId = 1, PartKey = "Engine", WornMinutes = 90 },
                new ShipPartWear { AccountId = me, ShipSlotId = 1, PartKey = "Wing", WornMinutes = 30 });
            // 90 + 30 = 120 worn minutes, 2 hours at 2 credits each, so the price is 4.
            await db.SaveChangesAsync();
        }
        var repair = new RepairService(tdb.Factory);

        // With 3 credits the repair is refused and the wear stays.
        var refused = await repair.RepairAsync(me, "SP0000002");
        await using (var db = tdb.CreateContext())
        {
            (await db.InventoryStacks.SingleAsync()).Units = 10;
            // SingleAsync finds the credit stack because it is the only stack in this database; it
            // is raised to 10.
            await db.SaveChangesAsync();
        }
        var repaired = await repair.RepairAsync(me, "SP0000002");

        Assert.False(refused.Success);
        Assert.True(repaired.Success);
        Assert.Equal(4, repaired.CreditsCharged);
        // 10 - 4 = 6 credits remain.
        Assert.Equal(6, await tdb.UnitsAsync(storage, Credits));
        await using var check = tdb.CreateContext();
        // A successful repair deletes every wear row.
        Assert.False(await check.ShipPartWear.AnyAsync());
    }

    [Fact]
    public void RocketMagazines_SurviveSerializeApplyRoundTrip()
    {
        var saved = new PlayerSession();
        saved.RocketsLoadedByModule["Launcher|0,1"] = 12;
        saved.LoadedAmmoByModule["Launcher|0,1"] = 5;
        saved.ReloadReadyTickByModule["Launcher|0,1"] = 1060; // 60 ticks = 2 s left at 30 Hz
        // A module with loaded ammo but no rocket count must round-trip too.
        saved.LoadedAmmoByModule["Blaster"] = 4;

        // At tick 1000 the reload is 60 ticks away.
        string json = RocketMagazinePersistence.Serialize(saved, serverTick: 1000, tickRateHz: 30);
        var restored = new PlayerSession();
        // Restoring at tick 50 places the reload 60 ticks ahead, 50 + 60 = 110, rather than
        // copying the old absolute tick.
        RocketMagazinePersistence.Apply(restored, json, serverTick: 50, tickRateHz: 30);

        Assert.Equal(saved.RocketsLoadedByModule, restored.RocketsLoadedByModule);
        Assert.Equal(saved.LoadedAmmoByModule, restored.LoadedAmmoByModule);
        Assert.Equal(110, restored.ReloadReadyTickByModule["Launcher|0,1"]);
    }

    [Fact]
    public async Task RocketLoad_RefundRefusedByAFullHold_KeepsTheLoadedRounds()
    {
        const int Rocket = 9102;
        using var tdb = TestDatabase.Create();
        var me = await AddAccountAsync(tdb, 101);
        await using (var db = tdb.CreateContext())
        {
            // The storage helper needs this definition's volume to fill the cargo hold.
            db.ItemDefinitions.Add(new ItemDefinition { DefinitionId = Rocket, Name = "Test Rocket", VolumePerUnit = 1 });
            await db.SaveChangesAsync();
        }
        // ItemDatabase is process-wide; this keeps every other entry from GetAll and adds or
        // replaces only the Rocket id, typed as Ammunition.
        ItemDatabase.Initialize(ItemDatabase.GetAll().Where(i => i.Id != Rocket)
            .Append(new VelteDor.Shared.Items.ItemDefinition { Id = Rocket, Name = "Test Rocket", Type = ItemType.Ammunition }).ToList());
        // 20 rockets at volume 1 fill the capacity of 20 exactly.
        var cargo = await AddStorageAsync(tdb, me, "SHIP", 20, (Rocket, 20));
        // The session inventory mirrors the cargo stack so the load can draw from it.
        var session = new PlayerSession { AccountId = me, Inventory = [new ItemInstance { DefinitionId = Rocket, Quantity = 20, StorageId = cargo.ToString() }] };
        session.RocketsLoadedByModule["Launcher"] = 5;
        session.LoadedAmmoByModule["Launcher"] = Rocket;
        // The launcher lists the test rocket as its ammunition, with a 12-round magazine.
        var launcher = new ModuleStats { MagazineSize = 12, ReloadSeconds = 1, AmmunitionNames = "Test Rocket" };

        var loaded = await new RocketMagazineService(new DbInventoryService(tdb.Factory)).LoadAsync(session, launcher, "Launcher", Rocket, cargo, 0, 30);

        // The 5 rounds cannot go back into the full hold, so the load is refused rather than overwriting them.
        Assert.Equal(0, loaded);
        Assert.Equal(5, RocketMagazineService.GetRounds(session, "Launcher"));
        // The cargo still holds all 20, so nothing was taken for the refused load.
        Assert.Equal(20, await tdb.UnitsAsync(cargo, Rocket));
    }
}
