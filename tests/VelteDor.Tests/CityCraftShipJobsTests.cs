using Microsoft.EntityFrameworkCore;
using VelteDor.Server.Services;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using Xunit;

namespace VelteDor.Tests;

/// <summary>One started server (and its database) for the city, crafting and ship jobs.</summary>
public sealed class CityCraftShipServer : IAsyncLifetime
{
    public ServerTestEnvironment Env { get; } = new();
    public TestServer Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        if (Directory.Exists(TestServer.DataDirectory)) Directory.Delete(TestServer.DataDirectory, recursive: true);
        Server = await TestServer.StartAsync(Env.Environment(), "--require-auth");
    }

    public Task DisposeAsync()
    {
        Server.Dispose();
        Env.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>Cities, research and crafting, blueprints and account ships, each from a UDP client through the started server.</summary>
public sealed class CityCraftShipJobsTests : IClassFixture<CityCraftShipServer>
{
    private const int Iron = 20, Titanium = 21, Silicon = 22, Aluminum = 23, Copper = 24, Carbon = 25, Module = 67;
    private const string Station = "SP0000001";
    private readonly CityCraftShipServer _fx;

    public CityCraftShipJobsTests(CityCraftShipServer fx) => _fx = fx;

    private async Task<(UdpTestClient Client, Guid AccountId)> ConnectAsync(string name, Guid? account = null)
    {
        var accountId = account ?? Guid.NewGuid();
        var client = new UdpTestClient(_fx.Server.Port);
        Assert.IsType<ConnectAccept>(await client.ConnectAsync(_fx.Env.TokenFor(accountId, name), name));
        return (client, accountId);
    }

    /// <summary>Gives items as a GM's creative give does, into the given storage.</summary>
    private async Task GiveAsync(Guid accountId, Guid storageId, params (int Definition, int Units)[] items)
    {
        var give = new GmCreativeGiveService(_fx.Env.Database.Factory);
        foreach (var (definition, units) in items)
        {
            var result = await give.GiveItemAsync(accountId, definition, units, storageId.ToString(), string.Empty);
            Assert.True(result.Success, result.Error);
        }
    }

    /// <summary>
    /// The active ship's cargo hold, made roomy: on a fresh database the starter ship's modules are not in the
    /// item catalogue, so its stats give a 1 m³ hold. The stats row is set as a ship with cargo modules has it,
    /// and an inventory request lets the server size the hold from it.
    /// </summary>
    private async Task<Guid> RoomyHoldAsync(UdpTestClient client, Guid accountId)
    {
        await using (var db = _fx.Env.Database.CreateContext())
        {
            var stats = await db.ShipStats.SingleAsync(s => s.AccountId == accountId);
            stats.StorageCapacity = 1000;
            await db.SaveChangesAsync();
        }
        client.Send(NetMsgId.RequestInventory, new RequestInventoryPacket { RequestId = Guid.NewGuid() });
        var inventory = await client.WaitForAsync<InventoryPacket>(p =>
            p.StorageCapacities.TryGetValue(p.ActiveShipCargoStorageId, out var capacity) && capacity == 1000);
        return Guid.Parse(inventory.ActiveShipCargoStorageId);
    }

    private async Task<int> UnitsAsync(Guid storageId, int definitionId)
    {
        await using var db = _fx.Env.Database.CreateContext();
        return await db.InventoryStacks.Where(s => s.StorageId == storageId && s.DefinitionId == definitionId).SumAsync(s => s.Units);
    }

    [Fact]
    public async Task City_DeployStateRenameAndSaveDna_AndAVisitorNearbyReceivesIt()
    {
        var (owner, ownerId) = await ConnectAsync("Mayor");
        var (visitor, _) = await ConnectAsync("Tourist");
        using var _o = owner;
        using var _v = visitor;
        var cargo = await RoomyHoldAsync(owner, ownerId);
        await GiveAsync(ownerId, cargo, (Iron, 300), (Titanium, 40), (Silicon, 40), (Aluminum, 40), (Copper, 40));

        owner.Send(NetMsgId.DeployCityAnchorRequest, new DeployCityAnchorRequest { RequestId = Guid.NewGuid().ToString() });
        var deployed = await owner.WaitForAsync<CityStateResponse>();
        Assert.True(deployed.Success && deployed.HasCity, deployed.Error);
        Assert.Equal(300 - 100, await UnitsAsync(cargo, Iron));
        Assert.Equal(0, await UnitsAsync(cargo, Titanium));

        var nearby = await visitor.WaitForAsync<CityStateResponse>(c => c.CityId == deployed.CityId);
        Assert.Equal("Mayor", nearby.OwnerName);

        owner.Send(NetMsgId.RenameCityRequest, new RenameCityRequest { RequestId = Guid.NewGuid().ToString(), NewName = "Harbor" });
        Assert.Equal(deployed.CityId, (await owner.WaitForAsync<CityStateResponse>(c => c.CityName == "Harbor")).CityId);
        await visitor.WaitForAsync<CityStateResponse>(c => c.CityName == "Harbor");

        string layout = PlayerCityService.FoundingDna + "|Workbench,5,0,0,0,0,0";
        owner.Send(NetMsgId.SaveCityDnaRequest, new SaveCityDnaRequest { RequestId = Guid.NewGuid().ToString(), CityDna = layout });
        var saved = await owner.WaitForAsync<CityStateResponse>(c => c.CityDna.Contains("Workbench") || !c.Success);
        Assert.True(saved.Success, saved.Error);
        Assert.Equal(200 - 70, await UnitsAsync(cargo, Iron));
        await visitor.WaitForAsync<CityStateResponse>(c => c.CityDna.Contains("Workbench"));

        // The state a returning owner asks for is the saved one.
        var (back, _) = await ConnectAsync("Mayor", ownerId);
        using var _b = back;
        back.Send(NetMsgId.GetCityStateRequest, new GetCityStateRequest());
        var state = await back.WaitForAsync<CityStateResponse>();
        Assert.Equal((deployed.CityId, "Harbor"), (state.CityId, state.CityName));
        Assert.Contains("Workbench", state.CityDna);
        await using var db = _fx.Env.Database.CreateContext();
        var city = await db.PlayerCities.SingleAsync(c => c.AccountId == ownerId);
        Assert.Equal(("Harbor", deployed.CityId), (city.CityName, city.Id));
        Assert.Contains("Workbench", city.CityDna);
    }
}
