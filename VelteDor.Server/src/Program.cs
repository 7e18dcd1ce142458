/*
 * Starts the program in one of two modes: the keygen verb writes a JWT key pair, and anything else
 * runs the UDP game server until it is told to stop. The command line is split into a verb and an
 * option map, and typed getters read each setting with a fallback. Server mode prepares the
 * database schema, seeds the essential items and fills the process-wide item catalogue before the
 * server is built. It then wires up capacity, the rendezvous registrar, a restart watcher and stop
 * signals, and tears everything down once the run loop returns.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.EntityFrameworkCore;
using VelteDor.Auth.Configuration;
using VelteDor.Auth.Security;
using VelteDor.Data;
using VelteDor.Data.Services;
using VelteDor.Server.Net;
using VelteDor.Server.Services;
using VelteDor.Shared.Items;
using VelteDor.Shared.World;

namespace VelteDor.Server;

/// <summary>
/// The server's start. <c>keygen</c> writes a JWT key pair; anything else runs the game server.
/// Arguments are <c>--key value</c> or <c>key=value</c>; a flag without a value reads as true.
/// </summary>
public static class Program
{
    /// <summary>
    /// Returns the process exit code: the keygen result, 0 after a normal stop, or 1 when required
    /// configuration is missing. Any other exception is not caught here.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // Only the first bare argument becomes the verb, and it is compared without regard to
        // case.
        var (verb, options) = ParseArguments(args);
        if (string.Equals(verb, "keygen", StringComparison.OrdinalIgnoreCase))
            return KeyGenerationMode.Run(options);

        try
        {
            return await RunGameServerAsync(options);
        }
        catch (ConfigurationMissingException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    private static async Task<int> RunGameServerAsync(Dictionary<string, string> options)
    {
        // Each setting falls back to its default when it is absent, blank or does not parse, so
        // "--port abc" still gives 25312.
        string bind = Get(options, "bind", "127.0.0.1");
        int port = GetInt(options, "port", 25312);
        int sectorId = GetInt(options, "sector", 1);
        int seed = GetInt(options, "seed", 1);
        int timeoutSec = GetInt(options, "timeout", 30);
        float interestRadius = GetFloat(options, "interest-radius", 5000f);
        float cellSize = GetFloat(options, "cell-size", 1000f);
        int maxEntities = GetInt(options, "max-entities", 128);
        bool verbose = GetBool(options, "verbose");
        bool requireAuth = GetBool(options, "require-auth");

        TokenService tokens = TokenService.FromConfiguration();

        var dbOptions = new DbContextOptionsBuilder<GameAuthDbContext>()
            .UseNpgsql(DeploymentConfig.RequireConnectionString())
            .Options;
        var dbFactory = new GameAuthDbContextFactory(dbOptions);
        await using (GameAuthDbContext db = await dbFactory.CreateDbContextAsync())
        {
            // A fresh database gets the schema from the model; an existing one is left as it is.
            if (await db.Database.EnsureCreatedAsync())
                Console.WriteLine("[DB] Created the schema on a fresh database.");
        }

        // The remembered seed wins, so a restart keeps the same universe.
        if (SeedPersistence.TryLoad(out int savedSeed))
            seed = savedSeed;

        // The home station is placed, or moved from an older seed's spot, where this universe puts it.
        await ItemDefinitionSeeder.SeedEssentialsAsync(dbFactory,
            UniverseGenerator.GetStationLocation(RockIdBridge.UniverseSeedFromSectorSeed(seed)));
        // This runs after the seeder, so rows the seeder has just written are part of the
        // catalogue.
        await LoadItemDatabaseAsync(dbFactory);

        // The install root is the parent of the binary folder; settings and state live in its data folder.
        string dataDirectory = Path.Combine(AppContext.BaseDirectory, "..", "data");
        ServerIdentitySettings settings = ServerIdentitySettings.Load(dataDirectory);

        var server = new UdpGameServer(bind, port, sectorId, seed, timeoutSec,
            spawnSpacing: 0f, interestRadius, cellSize, maxEntities, verbose, tokens, requireAuth, dbFactory);
        server.IdentitySettings = settings;
        server.Capacity = ServerCapacity.FromEnvironment(tokens, settings);

        RendezvousState state = RendezvousState.Load(dataDirectory);
        // The provider is read on each call, so it reports live player counts; the advertised
        // maximum is 0 while no capacity is set.
        var registrar = new RendezvousRegistrar(
            RendezvousRegistrarOptions.FromEnvironment(port, settings), settings, state, server.EnableDirectRendezvous)
        {
            PlayerCountProvider = () => (server.CurrentPlayerCount, server.Capacity?.AdvertisedMax ?? 0)
        };
        server.AttachServerAdministration(settings, state, registrar);
        registrar.Start();

        using var watcherStop = new CancellationTokenSource();
        // The watcher task is not awaited; it can end the run through server.Stop, and it is
        // cancelled after the run loop returns.
        _ = ScheduledRestart.WatchAsync(settings, server.Stop, watcherStop.Token);

        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the default termination keeps the process alive, so RunAsync can return
            // and the cleanup below still runs.
            e.Cancel = true;
            server.Stop();
        };
        using PosixSignalRegistration sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            // This does the same for SIGTERM: the process is not killed at once, and shutdown goes
            // through server.Stop.
            context.Cancel = true;
            server.Stop();
        });

        // Returns only after Stop is called by Ctrl+C, SIGTERM or the scheduled restart.
        await server.RunAsync();

        // The watcher is stopped first, so it cannot call Stop on a server that is being disposed.
        watcherStop.Cancel();
        registrar.Dispose();
        server.Dispose();
        return 0;
    }

    /// <summary>Fills the process-wide item catalogue from the item definitions table.</summary>
    private static async Task LoadItemDatabaseAsync(GameAuthDbContextFactory dbFactory)
    {
        await using GameAuthDbContext db = await dbFactory.CreateDbContextAsync();
        // The rows are only read to build the catalogue, so change tracking is turned off.
        List<Data.Entities.ItemDefinition> rows = await db.ItemDefinitions.AsNoTracking().ToListAsync();
        // A null stack limit means unlimited (int.MaxValue), and volume is rounded up, so 0.2 per
        // unit becomes 1. Module stats are kept only when the row has stats JSON.
        ItemDatabase.Initialize(rows.Select(row => new ItemDefinition
        {
            Id = row.DefinitionId,
            Name = row.Name,
            Type = ItemTypeOf(row),
            Subtypes = ItemSubtypeParser.ParseAll(row.Subtype),
            MaxStack = row.MaxStackUnits ?? int.MaxValue,
            VolumePerUnit = (int)Math.Ceiling(row.VolumePerUnit),
            Description = row.Description ?? string.Empty,
            ModuleStats = row.ModuleStatsJson is null ? null : row.ModuleStats,
        }));
        Console.WriteLine($"[Items] Loaded {rows.Count} item definitions.");
    }

    /// <summary>The row's Type when it names one, else what its category (as the seeder writes it) stands for.</summary>
    private static ItemType ItemTypeOf(Data.Entities.ItemDefinition row)
    {
        // Enum.TryParse also accepts numeric text, so a Type of "2" is taken as the enum value 2.
        if (Enum.TryParse(row.Type, ignoreCase: true, out ItemType type))
            return type;
        // A null or unknown category becomes Resource.
        return row.Category switch
        {
            "Currency" => ItemType.Currency,
            "Ammunition" => ItemType.Ammunition,
            "Ship Module" => ItemType.Module,
            "Prop" => ItemType.Prop,
            "Blueprint" => ItemType.Blueprint,
            _ => ItemType.Resource,
        };
    }

    /// <summary>
    /// Splits the command line into an optional verb and a case-insensitive option map whose keys
    /// have their leading dashes stripped.
    /// </summary>
    internal static (string? Verb, Dictionary<string, string> Options) ParseArguments(string[] args)
    {
        string? verb = null;
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            // Only an '=' after the first character splits the argument; "--sector=4" gives
            // sector=4, and any later '=' stays in the value.
            int equals = arg.IndexOf('=');
            if (equals > 0)
            {
                options[arg[..equals].TrimStart('-')] = arg[(equals + 1)..];
            }
            else if (arg.StartsWith('-'))
            {
                // The next token is taken as the value unless it begins with "--". So "--seed -5"
                // gives -5, while "--verbose --port 9" sets verbose to "true".
                bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal);
                options[arg.TrimStart('-')] = hasValue ? args[++i] : "true";
            }
            else
            {
                // Any later bare arguments are ignored.
                verb ??= arg;
            }
        }
        return (verb, options);
    }

    /// <summary>
    /// A value that is only whitespace counts as missing.
    /// </summary>
    private static string Get(Dictionary<string, string> options, string key, string fallback)
        => options.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;

    private static int GetInt(Dictionary<string, string> options, string key, int fallback)
        => int.TryParse(Get(options, key, string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : fallback;

    private static float GetFloat(Dictionary<string, string> options, string key, float fallback)
        => float.TryParse(Get(options, key, string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : fallback;

    /// <summary>
    /// Only true, 1, yes or on (in any case) read as true; a bare flag is stored as "true", and
    /// everything else is false.
    /// </summary>
    private static bool GetBool(Dictionary<string, string> options, string key)
        => Get(options, key, "false").ToLowerInvariant() is "true" or "1" or "yes" or "on";
}
