using System.Security.Cryptography;
using VelteDor.Auth.Security;
using VelteDor.Data.Entities;
using VelteDor.Server;
using VelteDor.Server.Net;
using VelteDor.Server.Services;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.World;
using VelteDor.Stubs;
using Xunit;

namespace VelteDor.Tests;

/// <summary>One database and one signing key pair for the server runs of <see cref="ServerTests"/>.</summary>
public sealed class ServerTestEnvironment : IDisposable
{
    /// <summary>
    /// A 2048-bit pair: the private half stays in memory inside Issuer, and only the public half is
    /// written to a file.
    /// </summary>
    private readonly RSA _rsa = RSA.Create(2048);
    /// <summary>
    /// A fresh temporary directory for each environment, deleted with all its contents on dispose.
    /// </summary>
    private readonly string _keyDirectory = Directory.CreateTempSubdirectory("veltedor-keys-").FullName;

    public TestDatabase Database { get; } = TestDatabase.Create();

    /// <summary>Signs player tokens the way the account service does; the server gets only the public half.</summary>
    public TokenService Issuer { get; }

    /// <summary>
    /// The public key file is written in the constructor, so it exists before any server is started
    /// with settings that point at it.
    /// </summary>
    public ServerTestEnvironment()
    {
        string publicPem = _rsa.ExportSubjectPublicKeyInfoPem();
        File.WriteAllText(PublicKeyFile, publicPem);
        Issuer = TokenService.ForKeyPair(publicPem, _rsa.ExportPkcs8PrivateKeyPem());
    }

    public string PublicKeyFile => Path.Combine(_keyDirectory, "jwt-public.pem");

    public string TokenFor(Guid accountId, string name) => Issuer.IssueAccessToken(accountId, name, UserRole.Player, 0L);

    /// <summary>A client on <paramref name="port"/> connected with this account's token, and the server's accept.</summary>
    public async Task<(UdpTestClient Client, ConnectAccept Accept)> ConnectAsync(int port, Guid accountId, string name)
    {
        var client = new UdpTestClient(port);
        var accept = Assert.IsType<ConnectAccept>(await client.ConnectAsync(TokenFor(accountId, name), name));
        return (client, accept);
    }

    /// <summary>The settings the server reads for a run against this database and key.</summary>
    public Dictionary<string, string> Environment(params (string Key, string Value)[] extra)
    {
        // Database connection values come from the process environment when set, falling back to
        // localhost, port 5432, and an empty user and password. The database name is always this
        // environment's test database, and achievements are switched off for server runs.
        var environment = new Dictionary<string, string>
        {
            ["DB_HOST"] = System.Environment.GetEnvironmentVariable("DB_HOST") ?? "localhost",
            ["DB_PORT"] = System.Environment.GetEnvironmentVariable("DB_PORT") ?? "5432",
            ["DB_USER"] = System.Environment.GetEnvironmentVariable("DB_USER") ?? string.Empty,
            ["DB_PASS"] = System.Environment.GetEnvironmentVariable("DB_PASS") ?? string.Empty,
            ["DB_NAME"] = Database.Name,
            ["JWT_PUBLIC_KEY_FILE"] = PublicKeyFile,
            ["ACHIEVEMENTS_ENABLED"] = "false",
        };
        // Extra pairs are applied last, so they override or add to the defaults.
        foreach (var (key, value) in extra) environment[key] = value;
        return environment;
    }

    /// <summary>
    /// Disposes the database, then the key, then removes the key directory.
    /// </summary>
    public void Dispose()
    {
        Database.Dispose();
        _rsa.Dispose();
        Directory.Delete(_keyDirectory, recursive: true);
    }
}

/// <summary>The server through its real start and its UDP socket on loopback.</summary>
public sealed class ServerTests : IClassFixture<ServerTestEnvironment>
{
    private readonly ServerTestEnvironment _env;

    public ServerTests(ServerTestEnvironment env)
    {
        _env = env;
        // Each run starts from the settings the environment seeds, not from a previous run's.
        if (Directory.Exists(TestServer.DataDirectory)) Directory.Delete(TestServer.DataDirectory, recursive: true);
    }

    /// <summary>
    /// Every server started through this helper is passed --require-auth, so clients must present a
    /// signed token.
    /// </summary>
    private Task<TestServer> StartServerAsync(params (string Key, string Value)[] extra)
        => TestServer.StartAsync(_env.Environment(extra), "--require-auth");

    [Fact]
    public async Task Keygen_WritesAPairThatRoundTrips_AndRefusesToOverwriteIt()
    {
        string directory = Directory.CreateTempSubdirectory("veltedor-keygen-").FullName;
        try
        {
            Assert.Equal(0, await Program.Main(["keygen", "--out", directory]));

            string publicPem = File.ReadAllText(Path.Combine(directory, "jwt-public.pem"));
            var signer = TokenService.ForKeyPair(publicPem, File.ReadAllText(Path.Combine(directory, "jwt-private.pem")));
            var accountId = Guid.NewGuid();
            var verified = TokenService.ForKeyPair(publicPem).ValidateAccessToken(signer.IssueAccessToken(accountId, "kg", UserRole.Player, 0L));
            Assert.Equal(accountId, verified?.AccountId);

            // This run passes the directory in the out= form rather than as --out.
            Assert.Equal(1, await Program.Main(["keygen", $"out={directory}"]));
            Assert.Equal(publicPem, File.ReadAllText(Path.Combine(directory, "jwt-public.pem")));
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public async Task Connect_WithAValidToken_IsAcceptedWithItsPlayerId_AndBadHellosAreRefused()
    {
        using TestServer server = await StartServerAsync();
        var accountId = Guid.NewGuid();

        using var client = new UdpTestClient(server.Port);
        var accept = Assert.IsType<ConnectAccept>(await client.ConnectAsync(_env.TokenFor(accountId, "acceptme")));
        await using (var db = _env.Database.CreateContext())
        {
            Assert.Equal(db.Accounts.Single(a => a.AccountId == accountId).PlayerId, accept.PlayerId);
            // A new player's first session: a saved state row at once, placed by the home station, in the starting ship.
            var saved = db.PlayerStates.Single(s => s.AccountId == accountId);
            Assert.Equal(ShipVisualDNA.DefaultPlayerStartingDna, saved.ShipVisualDNA);
            Assert.True(WorldPos.FromCell(saved.CellX, saved.CellY, saved.CellZ, saved.PosX, saved.PosY, saved.PosZ).DistanceTo(accept.SpawnPosition) < 0.01);
        }
        Assert.True(accept.PlayerId > 0);
        // The spawn must lie within 1000 m of the station for the universe seed derived from
        // sector 1.
        Assert.True(accept.SpawnPosition.DistanceTo(UniverseGenerator.GetStationLocation(RockIdBridge.UniverseSeedFromSectorSeed(1))) < 1000.0);
        Assert.Equal(ShipVisualDNA.DefaultPlayerStartingDna, accept.ShipVisualDNA);
        // The starting ship's storage capacity must be exactly 40, with a positive structure
        // maximum.
        Assert.True(accept.ShipStats is { MaxStructure: > 0f, StorageCapacity: 40f });

        using var oldClient = new UdpTestClient(server.Port);
        // A hello with protocol version 2 gets a disconnect with the mismatch reason instead of an
        // accept.
        var mismatch = Assert.IsType<DisconnectNotify>(await oldClient.ConnectAsync(_env.TokenFor(Guid.NewGuid(), "old"), protocolVersion: 2));
        Assert.Equal(UdpGameServer.ProtocolMismatchReason, mismatch.Reason);

        // A token signed by an unrelated key pair is refused as invalid, because the server holds
        // only this environment's public key.
        using var foreignKey = RSA.Create(2048);
        string forged = TokenService.ForKeyPair(foreignKey.ExportSubjectPublicKeyInfoPem(), foreignKey.ExportPkcs8PrivateKeyPem())
            .IssueAccessToken(Guid.NewGuid(), "forger", UserRole.Player, 0L);
        using var forger = new UdpTestClient(server.Port);
        var refused = Assert.IsType<DisconnectNotify>(await forger.ConnectAsync(forged));
        Assert.Equal(UdpGameServer.TokenInvalidReason, refused.Reason);

        // Without --require-auth a guest plays with no token: it moves, pings and is not destroyed.
        using TestServer open = await TestServer.StartAsync(_env.Environment());
        using var guest = new UdpTestClient(open.Port);
        var guestAccept = Assert.IsType<ConnectAccept>(await guest.ConnectAsync(null, "guest"));
        WorldPos ahead = guestAccept.SpawnPosition.Offset(new Vec3d(3, 0, 0));
        guest.Send(NetMsgId.InputCmd, new InputCmd { PlayerId = guestAccept.PlayerId, CmdId = 1, Position = ahead, Rotation = new Quatf(0, 0, 0, 1) });
        await guest.WaitForAsync<WorldSnapshot>(s => s.Entities.Any(e => e.EntityId == guestAccept.PlayerId && e.Position.DistanceTo(ahead) < 0.01));
        guest.Send(NetMsgId.Ping, new Ping { Seq = 1 });
        await guest.WaitForAsync<Pong>();
        // Waiting 200 ms for a destruction event must time out.
        await Assert.ThrowsAsync<TimeoutException>(() => guest.WaitForAsync<PlayerDestructionEvent>(timeout: TimeSpan.FromMilliseconds(200)));
    }

    [Fact]
    public async Task TwoPlayers_SeeEachOtherMove_AndADisconnectEndsTheSessionAndSavesIt()
    {
        using TestServer server = await StartServerAsync();
        // A pilot whose saved state maps a ship to its storage; another pilot's save must not take that entry.
        var ownerId = await _env.Database.AddAccountAsync(9301, "shipowner");
        await using (var setup = _env.Database.CreateContext())
        {
            setup.PlayerStates.Add(new PlayerState
            {
                AccountId = ownerId, SectorId = 1, LastSavedAt = DateTime.UtcNow,
                DataJson = """{"ShipStorageMapping":{"ship-of-owner":["ST-OWNER"]}}""",
            });
            await setup.SaveChangesAsync();
        }
        using var owner = new UdpTestClient(server.Port);
        Assert.IsType<ConnectAccept>(await owner.ConnectAsync(_env.TokenFor(ownerId, "shipowner"), "shipowner"));
        using var mover = new UdpTestClient(server.Port);
        using var watcher = new UdpTestClient(server.Port);
        var moverId = Guid.NewGuid();
        var moverAccept = Assert.IsType<ConnectAccept>(await mover.ConnectAsync(_env.TokenFor(moverId, "mover")));
        Assert.IsType<ConnectAccept>(await watcher.ConnectAsync(_env.TokenFor(Guid.NewGuid(), "watcher")));

        WorldPos target = moverAccept.SpawnPosition.Offset(new Vec3d(3, 0, 0));
        for (int cmd = 1; cmd <= 5; cmd++)
        {
            mover.Send(NetMsgId.InputCmd, new InputCmd
            {
                PlayerId = moverAccept.PlayerId, CmdId = cmd, Position = target, Rotation = new Quatf(0, 0, 0, 1),
            });
            await Task.Delay(30);
        }
        await watcher.WaitForAsync<WorldSnapshot>(s => s.Entities.Any(e =>
            e.EntityId == moverAccept.PlayerId && e.Position.DistanceTo(target) < 0.01));

        mover.Send(NetMsgId.Ping, new Ping { Seq = 7 });
        // The pong must echo the ping's sequence number.
        Assert.Equal(7, (await mover.WaitForAsync<Pong>()).Seq);

        // After the mover says goodbye and 500 ms pass, a further ping is answered with a
        // session-expired disconnect, which shows the session was ended.
        mover.Send(NetMsgId.DisconnectNotify, new DisconnectNotify { PlayerId = moverAccept.PlayerId, Reason = "bye" });
        await Task.Delay(500);
        mover.Send(NetMsgId.Ping, new Ping { Seq = 8 });
        var expired = await mover.WaitForAsync<DisconnectNotify>();
        Assert.Equal(UdpGameServer.SessionExpiredReason, expired.Reason);

        await using var db = _env.Database.CreateContext();
        // The mover's saved position must be the last commanded one, and its saved data must not
        // contain the owner's ship key.
        var saved = db.PlayerStates.Single(s => s.AccountId == moverId);
        Assert.True(WorldPos.FromCell(saved.CellX, saved.CellY, saved.CellZ, saved.PosX, saved.PosY, saved.PosZ).DistanceTo(target) < 0.01);
        Assert.DoesNotContain("ship-of-owner", saved.DataJson);
    }

    [Fact]
    public async Task TheEleventhPlayer_IsRefusedAsFull()
    {
        using TestServer server = await StartServerAsync();
        var clients = new List<UdpTestClient>();
        try
        {
            for (int i = 0; i < ServerCapacity.FreeLimit; i++)
            {
                var client = new UdpTestClient(server.Port);
                clients.Add(client);
                Assert.IsType<ConnectAccept>(await client.ConnectAsync(_env.TokenFor(Guid.NewGuid(), $"p{i}")));
            }

            using var eleventh = new UdpTestClient(server.Port);
            var refused = Assert.IsType<DisconnectNotify>(await eleventh.ConnectAsync(_env.TokenFor(Guid.NewGuid(), "p10")));
            Assert.Equal(UdpGameServer.ServerFullReason, refused.Reason);
        }
        finally
        {
            clients.ForEach(c => c.Dispose());
        }
    }

    [Fact]
    public async Task TheNamedAdmin_ADeveloperHere_KeepsTheDeveloperRole()
    {
        var developerId = Guid.NewGuid();
        await using (var db = _env.Database.CreateContext())
        {
            db.Accounts.Add(new VelteDor.Data.Entities.Account
            {
                AccountId = developerId, PlayerId = 7301, Username = "devon", NormalizedUsername = "devon",
                Email = "7301@example.invalid", NormalizedEmail = "7301@example.invalid",
                CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, Role = UserRole.Developer,
            });
            await db.SaveChangesAsync();
        }
        using TestServer server = await StartServerAsync(("SERVER_ADMIN_ACCOUNT_ID", developerId.ToString()));

        using var client = new UdpTestClient(server.Port);
        Assert.IsType<ConnectAccept>(await client.ConnectAsync(_env.TokenFor(developerId, "devon")));
        await using (var db = _env.Database.CreateContext())
            Assert.Equal(UserRole.Developer, db.Accounts.Single(a => a.AccountId == developerId).Role);
    }

    [Fact]
    public async Task Stopping_TellsConnectedPlayersTheServerIsRestarting()
    {
        using TestServer server = await StartServerAsync();
        using var client = new UdpTestClient(server.Port);
        Assert.IsType<ConnectAccept>(await client.ConnectAsync(_env.TokenFor(Guid.NewGuid(), "stayer")));

        // Stop must return exit code 0, and the still-connected client must receive a disconnect
        // with the restarting reason.
        Assert.Equal(0, server.Stop());
        var notice = await client.WaitForAsync<DisconnectNotify>();
        Assert.Equal(UdpGameServer.ServerRestartingReason, notice.Reason);
    }

    [Fact]
    public async Task WithRegistrationOn_TheServerRegistersBindsAndHeartbeats()
    {
        using var rendezvous = RendezvousStandIn.Start();
        (string, string)[] listing =
        [
            ("BRADAZO_REGISTER", "true"),
            ("BRADAZO_RENDEZVOUS_URL", rendezvous.BaseUrl),
            ("BRADAZO_RENDEZVOUS_UDP_PORT", rendezvous.UdpPort.ToString()),
        ];

        using (TestServer first = await StartServerAsync(listing))
        {
            await rendezvous.WaitForAsync("/api/listing", TimeSpan.FromSeconds(20));
            var registered = Assert.Single(rendezvous.Servers.Values);
            // The bind arrives as a line rather than an awaited request, so the test polls until
            // one starts with the registered id and secret.
            await WaitUntilAsync(() => rendezvous.Binds.Any(b => b.StartsWith($"BIND {registered.ServerId} {registered.Secret}")));
            // A crash leaves the listing in place; the restart must resume it, not register again.
            first.Kill();
        }

        using TestServer second = await StartServerAsync(listing);
        await rendezvous.WaitForAsync("/api/heartbeat", TimeSpan.FromSeconds(20));
        Assert.Equal(1, Assert.Single(rendezvous.Servers.Values).Heartbeats);
        Assert.Single(rendezvous.Received, r => r.Path == "/api/register");
    }

    [Fact]
    public async Task AnUnlockedAchievement_ReachesThePanel()
    {
        using var panel = AchievementsPanelStandIn.Start();
        System.Environment.SetEnvironmentVariable("ACHIEVEMENTS_URL", panel.BaseUrl);
        using AchievementReporter reporter = AchievementReporter.FromEnvironment(() => "Test Server", () => "server-1");
        var session = new PlayerSession { AccountId = Guid.NewGuid(), PlayerName = "ace", AccessToken = "player-token" };

        reporter.Report(session, "first_kill");

        await panel.WaitForAsync("/api/achievements/unlock", TimeSpan.FromSeconds(10));
        var unlock = Assert.Single(panel.Unlocks);
        Assert.Equal(("player-token", "FIRST_KILL", "server-1", "Test Server"), (unlock.Token, unlock.ApiName, unlock.ServerId, unlock.ServerName));
    }

    /// <summary>
    /// Polls the condition every 50 ms and throws TimeoutException once 20 s have passed with it
    /// still false.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition did not hold in time.");
            await Task.Delay(50);
        }
    }
}
