/*
 * Sets up a UDP game server and answers two client requests: storage-slot id assignment and the
 * item definition catalogue. The constructor always builds the socket, session registry, spatial
 * hash, movement director, storage repository and structure/spawned-entity registries. Only when a
 * database context factory is supplied does it build the wider service graph, which it links
 * together through Bind calls and delegates. Those delegates either send through the one socket or
 * broadcast to a zone. Both handlers look up the sender's session by remote endpoint, drop
 * requests from unknown endpoints, and reply with PacketCodec-encoded datagrams sent to that same
 * endpoint.
 */
using System.Net;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.World;
using VelteDor.Shared.Items;
using VelteDor.Server.Zone;
using VelteDor.Server.Services;
using VelteDor.Server.Services.Events;
using VelteDor.Server.World;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Auth.Configuration;
using VelteDor.Auth.Security;

namespace VelteDor.Server.Net;

public partial class UdpGameServer : IDisposable
{
    /// <summary>
    /// Single socket behind every send in this file, including the send delegates handed to
    /// services, which all pass the full buffer length and the target endpoint.
    /// </summary>
    private readonly GameUdpSocket _udpClient;
    private readonly CancellationTokenSource _cts;
    /// <summary>
    /// Shared with most services through Bind calls, so the services and the handlers see the same
    /// set of sessions; the handlers key their lookups on the sender's endpoint.
    /// </summary>
    private readonly SessionRegistry _sessions;
    private readonly int _sectorId;
    /// <summary>
    /// Not readonly, and the lambdas below read it at call time rather than capturing its
    /// constructor value, so the movement director and the home-station callback derive the
    /// universe seed from whatever value it holds when they run.
    /// </summary>
    private int _sectorSeed;
    private readonly TimeSpan _sessionTimeout;
    private readonly float _spawnSpacing;
    private readonly float _interestRadius;
    private readonly float _cellSize;
    private readonly int _maxEntitiesPerSnapshot;
    private readonly bool _verbose;
    private readonly SpatialHash _spatialHash;
    private readonly MovementDirector _movement;
    private readonly ServerMods _mods;
    // Spectator position broadcast cadence — once per player per this interval.
    private const float SpectatorPositionIntervalSeconds = 0.4f;
    private const double NpcInterestRadiusMeters = 120000.0;
    private const double NpcFullFidelityRadiusMeters = 3000.0;
    private const int NpcDnaSendCount = 3;
    private const double NpcDnaRangeMeters = 95000.0;
    private const double NpcReappearGapSeconds = 1.0;
    private const double NpcDnaRefreshSeconds = 10.0;
    private const int SnapshotByteBudget = 48000;
    private readonly VelteDor.Auth.Security.TokenService? _tokenService;
    private readonly bool _requireAuth;
    private readonly IDbContextFactory<GameAuthDbContext>? _dbFactory;
    private readonly WorldChangeStore? _worldChangeStore;
    private DateTime _lastWorldChangeExpiryUtc = DateTime.MinValue;
    private DateTime _lastWorldChangeFlushUtc = DateTime.MinValue;
    private DateTime _lastUnknownMessageLog = DateTime.MinValue;
    private readonly Random _tutorialSpawnRng = new();
    private int _worldChangeFlushInFlight;
    private SpawnPointService? _spawnPoints;
    private DateTime _lastInputLog = DateTime.MinValue;
    private DateTime _lastSummaryLog = DateTime.MinValue;
    private DateTime _lastRoleExpiryCheck = DateTime.MinValue;
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _shipDnaSaveLocks = new();
    private int _metricsInterval = 30;
    private int _minEntitiesThisInterval = int.MaxValue;
    private DateTime _lastMetricsLog = DateTime.MinValue;
    private bool _isRunning;
    private int _serverTick;
    private int _snapshotsSent;
    private int _totalSnapshotEntities;
    private int _snapshotCapHits;
    private int _nextSequenceNumber = 0;
    private int _totalEntitiesSentThisInterval = 0;
    private int _snapshotsThisInterval = 0;
    private int _maxEntitiesThisInterval = 0;
    private long _snapshotBytesThisInterval = 0;
    private int _snapshotMaxBytesThisInterval = 0;
    private int _snapshotTrimsThisInterval = 0;
    private int _snapshotSendFailuresThisInterval = 0;
    private int _npcCulledThisInterval = 0;
    private DateTime _lastSnapshotFailureLogUtc = DateTime.MinValue;
    private readonly TickProfiler _tickProfiler = new();
    private readonly EntityDeathFeed _entityDeathFeed = new();
    private const int TickRateHz = 30;
    private const int SnapshotRateHz = 15;
    /// <summary>
    /// Integer division truncates 1000/30 = 33.33 to 33, so a loop that waits this long between
    /// ticks runs slightly faster than 30 Hz (about 30.3 Hz).
    /// </summary>
    private const int TickIntervalMs = 1000 / TickRateHz;  // 33ms
    /// <summary>
    /// 30/15 = 2, so one snapshot goes out every second tick; a snapshot rate that does not divide
    /// 30 would truncate, for example 30/20 = 1.
    /// </summary>
    private const int SnapshotInterval = TickRateHz / SnapshotRateHz;  // 2 ticks
    private const int EnergySaveIntervalTicks = 300;
    private readonly StorageRepository _storageRepository;
    private readonly PlayerStateRepository? _playerStateRepository;
    private readonly IInventoryService? _inventoryService;
    private readonly ShipStatsService? _shipStatsService;
    private readonly ShipActionService? _shipActionService;
    private readonly AsteroidHarvestService _asteroidHarvestService;
    private readonly StorePurchaseService _storePurchaseService;
    private readonly GmCreativeGiveService _gmCreativeGiveService;
    private readonly RepairService _repairService;
    private readonly ServerUpdateStatusService _updateStatus = new();
    private readonly PlayerCityService _playerCityService;
    private readonly CraftingResearchService _craftingResearchService;
    private readonly GmUserAdminService _gmUserAdminService;
    private readonly GmDropDestructionAdminService _gmDropDestructionAdminService;
    private readonly BlueprintRegistryService _blueprintRegistryService;
    private readonly ShipBlueprintBuildService _shipBlueprintBuildService;
    private readonly AccountShipService _accountShipService;
    private readonly TradeService _tradeService;
    private readonly GmStructureRegistry _gmStructureRegistry;
    private readonly GmSpawnedEntityRegistry _gmSpawnedEntityRegistry;
    private readonly SpawnManagerService _spawnManager;
    private readonly SpawnTriggerService _spawnTriggerService;
    private readonly GameEventService _gameEventService;
    private readonly NpcAiService _npcAiService;
    private readonly DropTableManager _dropTableManager;
    private readonly DestructionHandler _destructionHandler;
    private readonly LootBoxInteractionService _lootBoxInteractionService;
    private readonly PlayerDestructionService _playerDestructionService;
    private readonly CombatNotifyService _combatNotifyService;
    private readonly CombatDamageService _combatDamageService;
    private readonly RocketProjectileService _rocketProjectileService;
    private readonly WeaponShotBroadcastService _weaponShotBroadcastService;
    private readonly ProjectileCongestionTracker _projectileCongestionTracker;
    private readonly BarrelExitSyncService _barrelExitSyncService;
    private readonly DynamicAsteroidRegistry _dynamicAsteroids = new();
    private readonly AsteroidSpinRegistry _asteroidSpins = new();
    private DateTime _lastGameEventTickUtc = DateTime.MinValue;
    private DateTime _lastDynamicAsteroidTickUtc = DateTime.MinValue;
    private DateTime _lastLootBoxCleanupUtc = DateTime.MinValue;
    private DateTime _lastCraftingTickUtc = DateTime.MinValue;
    private List<StarSystemRecord>? _nearestSystemCandidates;
    private FormationPirateSeeder? _formationPirateSeeder;
    private ulong _nearestSystemCandidatesForSeed;
    private const float CityVisibilityRadiusMeters = 5000.0f;
    private const float CityForgetRadiusMeters = 6000.0f;
    private DateTime _lastCityProximityUtc = DateTime.MinValue;
    private const float DynamicAsteroidVisibilityRadiusMeters = 1500.0f;
    private const float DynamicAsteroidForgetRadiusMeters = 1800.0f;
    private const int MaxSubscribedCellsPerSession = 512;
    private const float DockLeashMeters = 2000.0f;
    private const float DockAsteroidMaxCenterDistanceMeters = 1000.0f;
    private DateTime _lastNearestSystemTickUtc = DateTime.MinValue;
    private DateTime _lastSystemEvictionTickUtc = DateTime.MinValue;
    private readonly HashSet<string> _seededSystemKeys = new();
    private readonly Queue<(ulong SectorSeed, SystemAddress Address)> _pendingSystemSeeds = new();
    private readonly Stopwatch _snapshotClock = new();
    // Aggregate snapshot-build timing (avg over _snapshotBuildSamples ticks).
    private double _snapshotBuildTotalMs;
    private int _snapshotBuildSamples;
    private int _snapshotPeakSessions;
    private const float ProximityRadiusForActivityState = 5000.0f;
    private const double PvpCombatWindowSeconds = 15.0;
    /// <summary>
    /// Public so code outside this class can compare against the same reason strings.
    /// </summary>
    public const string SessionExpiredReason = "SESSION_EXPIRED";
    public const string GatesClosedReason = "GATES_CLOSED";
    public const string ServerFullReason = "SERVER_FULL";
    public const string TokenExpiredReason = "TOKEN_EXPIRED";
    public const string TokenInvalidReason = "TOKEN_INVALID";
    public const string ProtocolMismatchReason = "PROTOCOL_MISMATCH";
    public const string ServerRestartingReason = "SERVER_RESTARTING";
    private const double SessionExpiredNotifyIntervalSeconds = 2.0;
    private const double TokenRejectNotifyIntervalSeconds = 2.0;
    private readonly Dictionary<IPEndPoint, DateTime> _sessionExpiredNotifyUtc = new();
    private readonly Dictionary<IPEndPoint, DateTime> _tokenRejectNotifyUtc = new();
    private List<AsteroidData> _asteroids = new();
    private const int ASTEROID_COUNT = 500;
    private const float ASTEROID_MIN_DIST = 100f;
    private const float ASTEROID_MAX_DIST = 500f;
    private const float ASTEROID_WORLD_RADIUS = 4000f;
    private string? _rendezvousServerId;
    private AchievementReporter? _achievementReporter;
    private int _stopRequested;
    private readonly object _reseedLock = new();
    /// <summary>
    /// Parameters are stored as given, with timeoutSec converted to a TimeSpan; without dbFactory
    /// the database-backed service fields keep their default null values.
    /// </summary>
    public UdpGameServer(string bindAddress, int port, int sectorId, int sectorSeed,
                         int timeoutSec,
                         float spawnSpacing, float interestRadius, float cellSize, int maxEntitiesPerSnapshot,
                         bool verbose = false,
                         VelteDor.Auth.Security.TokenService? tokenService = null,
                         bool requireAuth = false,
                         Microsoft.EntityFrameworkCore.IDbContextFactory<VelteDor.Data.GameAuthDbContext>? dbFactory = null)
    {
        // IPAddress.Parse throws on malformed text, so a bad bind address fails construction
        // before any socket is created.
        var endpoint = new IPEndPoint(IPAddress.Parse(bindAddress), port);
        _udpClient = new GameUdpSocket(endpoint) { Verbose = verbose };
        _cts = new CancellationTokenSource();
        _sessions = new SessionRegistry();
        _sectorId = sectorId;
        _sectorSeed = sectorSeed;
        _sessionTimeout = TimeSpan.FromSeconds(timeoutSec);
        _spawnSpacing = spawnSpacing;
        _interestRadius = interestRadius;
        _cellSize = cellSize;
        _maxEntitiesPerSnapshot = maxEntitiesPerSnapshot;
        _verbose = verbose;
        // The hash uses the same cell size that is kept in _cellSize.
        _spatialHash = new SpatialHash(cellSize);

        _tokenService = tokenService;
        _requireAuth = requireAuth;
        _dbFactory = dbFactory;
        // The lambda reads IdentitySettings each time it is invoked, so ServerMods sees the
        // current settings rather than a copy taken here.
        _mods = new ServerMods(() => IdentitySettings);
        // The seed delegate recomputes the universe seed from the current _sectorSeed on each
        // call; the damage callback uses ?. and does nothing when _shipActionService is null,
        // which is the case without a database.
        _movement = new MovementDirector(
            () => RockIdBridge.UniverseSeedFromSectorSeed(_sectorSeed),
            IsGameMasterOrAbove,
            SendMovementGrant,
            (s, amount) => _shipActionService?.ApplyDamage(s, amount),
            DestroyPlayerNow,
            _mods.IsEnabled,
            verbose);
        Console.WriteLine($"Listening UDP on {bindAddress}:{port}");
        Console.WriteLine($"SectorId={sectorId} Seed={sectorSeed} Timeout={timeoutSec}s");
        Console.WriteLine($"SpawnSpacing={spawnSpacing} (IGNORED since P1-1.3-T21) InterestRadius={interestRadius} CellSize={cellSize} MaxEntities={maxEntitiesPerSnapshot}");
        Console.WriteLine($"Verbose={verbose} RequireAuth={requireAuth}");
        
        // Asteroids and spawn points are built whether or not a database is present; spawn points
        // use the seed as it stands at construction.
        GenerateAsteroids();
        _spawnPoints = BuildSpawnPointService(_sectorSeed);
        // Created without the database, so HandleRequestStorageId can assign ids on a server with
        // no factory.
        _storageRepository = new StorageRepository();
        // The repositories stay null without a factory; the registries are still constructed and
        // receive the null repository.
        WorldStructureRepository? gmStructureRepo = null;
        WorldSpawnedEntityRepository? gmSpawnedRepo = null;
        if (_dbFactory != null)
        {
            gmStructureRepo = new WorldStructureRepository(_dbFactory);
            gmSpawnedRepo = new WorldSpawnedEntityRepository(_dbFactory);
        }
        _gmStructureRegistry = new GmStructureRegistry(gmStructureRepo);
        _gmSpawnedEntityRegistry = new GmSpawnedEntityRegistry(gmSpawnedRepo);
        _spawnManager = new SpawnManagerService(_gmSpawnedEntityRegistry, _gmStructureRegistry);
        // Everything inside this block depends on the factory; on a database-less run none of
        // these services exist.
        if (_dbFactory != null)
        {
            _playerStateRepository = new PlayerStateRepository(_dbFactory);
            _inventoryService = new DbInventoryService(_dbFactory);
            _dropTableManager = new DropTableManager(_dbFactory);
            _destructionHandler = new DestructionHandler(_dbFactory, _dropTableManager, _spawnManager);
            // The loot-box service is given the destruction handler's own LootBoxes instance, so
            // both work on the same boxes.
            _lootBoxInteractionService = new LootBoxInteractionService(
                _destructionHandler.LootBoxes,
                _inventoryService,
                _destructionHandler);
            _shipStatsService = new ShipStatsService(_dbFactory);
            _shipActionService = new ShipActionService(_dbFactory);
            _asteroidHarvestService = new AsteroidHarvestService();
            if (_dbFactory != null)
            {
                _worldChangeStore = new WorldChangeStore(_dbFactory);
                _asteroidHarvestService.BindChangeStore(_worldChangeStore);
                // Every Changed or CellReset raised by the store is pushed straight to clients
                // through these broadcast handlers.
                _worldChangeStore.Changed += BroadcastWorldChange;
                _worldChangeStore.CellReset += BroadcastWorldCellReset;
            }
            else
            {
                Console.WriteLine("[WorldChangeStore] No database factory - world changes are in memory only for this run.");
            }
            // Warm deterministic world authority before clients can scan/mine.
            WorldService.For(RockIdBridge.UniverseSeedFromSectorSeed(_sectorSeed));
            // The checksum result is not kept here; only the call's side effects matter at this
            // point.
            GeneratorVersion.Checksum();
            // The home station is a safe zone: no weapon fires near it.
            VelteDor.Shared.Combat.CombatSafeZone.AddCenter(UniverseGenerator.GetStationLocation(RockIdBridge.UniverseSeedFromSectorSeed(_sectorSeed)));
            if (_inventoryService != null)
            {
                _shipActionService.BindInventory(_inventoryService);
            }
            _shipActionService.BindAsteroidHarvest(_asteroidHarvestService);
            // The ship action, combat damage and rocket services are all given the same three
            // registries, so players, structures and spawned entities are resolved from the same
            // sets across these services.
            _shipActionService.BindCombatRegistries(_sessions, _gmStructureRegistry, _gmSpawnedEntityRegistry);
            _playerDestructionService = new PlayerDestructionService(_dbFactory);
            _playerDestructionService.BindSessions(_sessions);
            _playerDestructionService.BindShipStats(_shipStatsService);
            // Lets the destruction service send directly to one endpoint without holding the
            // socket.
            _playerDestructionService.BindSend((ep, data) => { _udpClient.Send(data, data.Length, ep); });
            // Recomputed on each call from the current seed, so it follows any later change to
            // _sectorSeed.
            _playerDestructionService.BindHomeStationLocation(() =>
                UniverseGenerator.GetStationLocation(RockIdBridge.UniverseSeedFromSectorSeed(_sectorSeed)));
            // Bound only after the destruction service has its sessions, stats, send and station
            // callbacks.
            _shipActionService.BindDestruction(_playerDestructionService);

            if (_destructionHandler != null)
            {
                _destructionHandler.BindInventory(_inventoryService);
                _destructionHandler.BindStructures(_gmStructureRegistry);
                _destructionHandler.BindSpawnedEntities(_gmSpawnedEntityRegistry);
                _destructionHandler.BindPlayerDestruction(_playerDestructionService);
                _destructionHandler.BindSessions(_sessions);
                _destructionHandler.BindDeathFeed(_entityDeathFeed);
                // Structure deaths are forwarded to the destruction handler with the killer id and
                // the extra argument passed through unchanged.
                _gmStructureRegistry.BindDestructionHandler(
                    (structure, killerId, d) => _destructionHandler.OnStructureDeath(structure, killerId, d));
                // Same forwarding for spawned-entity deaths, so both registries route deaths
                // through one handler.
                _gmSpawnedEntityRegistry.BindDestructionHandler(
                    (entity, killerId, g) => _destructionHandler.OnGmSpawnedEntityDeath(entity, killerId, g));
                _shipActionService.BindDestructionHandler(_destructionHandler);
            }

            // The notify service gets its own sessions and send delegate; the action and damage
            // services then share this single instance.
            _combatNotifyService = new CombatNotifyService();
            _combatNotifyService.BindSessions(_sessions);
            _combatNotifyService.BindSend((ep, data) => { _udpClient.Send(data, data.Length, ep); });
            _shipActionService.BindCombatNotify(_combatNotifyService);

            // Damage resolution is bound to the same registries, the player destruction service,
            // the destruction handler and the notify service.
            _combatDamageService = new CombatDamageService();
            _combatDamageService.BindCombatRegistries(_sessions, _gmStructureRegistry, _gmSpawnedEntityRegistry);
            _combatDamageService.BindDestruction(_playerDestructionService);
            if (_destructionHandler != null)
            {
                _combatDamageService.BindDestructionHandler(_destructionHandler);
            }
            _combatDamageService.BindCombatNotify(_combatNotifyService);
            _shipActionService.BindCombatDamage(_combatDamageService);

            // Rockets apply hits through the shared combat damage service and broadcast to a zone
            // through BroadcastToZone.
            _rocketProjectileService = new RocketProjectileService();
            _rocketProjectileService.BindCombatRegistries(_sessions, _gmStructureRegistry, _gmSpawnedEntityRegistry);
            _rocketProjectileService.BindCombatDamage(_combatDamageService);
            _rocketProjectileService.BindSectorBroadcast((i, data) => BroadcastToZone(i, data));
            _shipActionService.BindRockets(_rocketProjectileService);

            _weaponShotBroadcastService = new WeaponShotBroadcastService();
            _weaponShotBroadcastService.BindSessions(_sessions);
            _weaponShotBroadcastService.BindTargets(_gmStructureRegistry, _gmSpawnedEntityRegistry);
            // Both broadcast delegates resolve to BroadcastToZone; only the first argument passed
            // in differs.
            _weaponShotBroadcastService.BindBroadcast((origin, data) => BroadcastToZone(origin, data));
            _weaponShotBroadcastService.BindSectorBroadcast((k, data) => BroadcastToZone(k, data));
            _shipActionService.BindShotBroadcast(_weaponShotBroadcastService);

            _projectileCongestionTracker = new ProjectileCongestionTracker();
            _shipActionService.BindCongestion(_projectileCongestionTracker);

            // Only a broadcast delegate is bound here, and the service is not handed to any other
            // service in this constructor.
            _barrelExitSyncService = new BarrelExitSyncService();
            _barrelExitSyncService.BindBroadcast((origin, data) => BroadcastToZone(origin, data));

            _storePurchaseService = new VelteDor.Server.Services.StorePurchaseService(_dbFactory);
            _gmCreativeGiveService = new VelteDor.Server.Services.GmCreativeGiveService(_dbFactory);
            _repairService = new VelteDor.Server.Services.RepairService(_dbFactory);
            _craftingResearchService = new VelteDor.Server.Services.CraftingResearchService(_dbFactory, _inventoryService);
            _playerCityService = new VelteDor.Server.Services.PlayerCityService(_dbFactory, _inventoryService);
            // KickPlayer is passed as a method group, so the admin service can disconnect players
            // through this server.
            _gmUserAdminService = new VelteDor.Server.Services.GmUserAdminService(_dbFactory, _sessions, KickPlayer);
            _gmDropDestructionAdminService = new VelteDor.Server.Services.GmDropDestructionAdminService(_dbFactory);
            _npcAiService = new VelteDor.Server.Services.NpcAiService(_gmSpawnedEntityRegistry, _sessions);
            _npcAiService.BindCombat(_combatNotifyService, _weaponShotBroadcastService, _destructionHandler);
            // Damage reported by the spawned-entity registry is forwarded to the NPC AI, passing
            // the attacker id along.
            _gmSpawnedEntityRegistry.BindDamageHandler((entityId, attackerId) => _npcAiService.NotifyDamaged(entityId, attackerId));
            _spawnManager.BindNpcAi(_npcAiService);
            _spawnManager.BindDynamicAsteroids(_dynamicAsteroids);
            _spawnTriggerService = new VelteDor.Server.Services.SpawnTriggerService(
                _gmSpawnedEntityRegistry, _sessions, _npcAiService, _spawnManager);
            // Both lambdas are evaluated when called, so a name or rendezvous id set after
            // construction is still reported.
            _achievementReporter = VelteDor.Server.Services.AchievementReporter.FromEnvironment(
                () => AdminSettings?.Name,
                () => _rendezvousServerId);
            // The synchronous visual broadcast is wrapped to return Task.CompletedTask, matching
            // the asynchronous callback shape the registry expects.
            _gameEventService = new VelteDor.Server.Services.Events.GameEventService(
                GameEventRegistry.Build(_sessions, _gmSpawnedEntityRegistry, _gmDropDestructionAdminService,
                    _spawnManager, _spawnTriggerService, _playerCityService, _asteroidHarvestService, _entityDeathFeed,
                    (l, entityId, dna) => { BroadcastShipVisualsInSector(l, entityId, dna); return Task.CompletedTask; },
                    BroadcastDynamicAsteroidsInZoneAsync,
                    _achievementReporter));
            // Uses the same synchronous-broadcast wrapper as the event registry above.
            _formationPirateSeeder = new VelteDor.Server.Services.FormationPirateSeeder(
                _gmSpawnedEntityRegistry, _spawnManager, _spawnTriggerService, _gmDropDestructionAdminService,
                (m, entityId, dna) => { BroadcastShipVisualsInSector(m, entityId, dna); return Task.CompletedTask; });
            _blueprintRegistryService = new VelteDor.Server.Services.BlueprintRegistryService(_dbFactory);
            // The account-ship and blueprint-build services need both inventory and player state;
            // if either were missing they would stay null, and the destruction handler would not
            // be bound to them.
            if (_inventoryService != null && _playerStateRepository != null)
            {
                _accountShipService = new VelteDor.Server.Services.AccountShipService(_playerStateRepository, _inventoryService);
                _shipBlueprintBuildService = new VelteDor.Server.Services.ShipBlueprintBuildService(
                    _dbFactory, _inventoryService, _blueprintRegistryService, _playerStateRepository, _accountShipService, _storePurchaseService);
                _destructionHandler?.BindAccountShipService(_accountShipService);
                _destructionHandler?.BindShipStats(_shipStatsService);
            }
            _tradeService = new VelteDor.Server.Services.TradeService(_dbFactory);
            _tradeService.BindSessions(_sessions);
            _tradeService.BindSend((ep, data) => { _udpClient.Send(data, data.Length, ep); });
            // The delegate awaits SendInventoryUpdateNew, so the trade service can push a fresh
            // inventory to a given session and endpoint.
            _tradeService.BindSendInventory(async (sess, ep) => await SendInventoryUpdateNew(sess, ep));
        }
    }

    /// <summary>
    /// Looks up the session, checks the slot, creates a storage keyed to the player, records the
    /// new id on the session and replies with the slot and id, so the client can match the reply to
    /// its request.
    /// </summary>
    private void HandleRequestStorageId(RequestStorageId request, IPEndPoint remoteEndPoint)
    {
        var session = _sessions.GetSession(remoteEndPoint);
        if (session == null) return;

        // Slots 0 through 50 are accepted, which makes 51 slots; -1 or 51 is rejected, and the
        // client gets no reply, only a log line when verbose is on.
        if (request.SlotIndex < 0 || request.SlotIndex > 50)
        {
            if (_verbose)
            {
                Console.WriteLine($"[Storage] REJECTED {session.PlayerName}: Invalid SlotIndex {request.SlotIndex}");
            }
            return;
        }

        // Authenticated sessions key storage by account id, so it is tied to the account; other
        // sessions fall back to the per-session player id.
        string partialId = session.IsAuthenticated ? session.AccountId.ToString() : session.PlayerId.ToString();
        // Each accepted request calls CreateNewStorage; nothing here reuses an id already issued
        // for the same slot.
        string assignedId = _storageRepository.CreateNewStorage(partialId);
        
        // Track that this player knows this storage ID
        if (session != null)
        {
            // Records the id on the session so later checks can see the player was given this
            // storage.
            session.KnownStorageIds.Add(assignedId);
        }

        var reply = new StorageIdAssigned
        {
            SlotIndex = request.SlotIndex,
            StorageId = assignedId,
            ServerTimeMsUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        // One datagram with no retry; a lost reply is not re-sent by this method.
        byte[] bytes = PacketCodec.Encode(NetMsgId.StorageIdAssigned, reply);
        _udpClient.Send(bytes, bytes.Length, remoteEndPoint);
        
        if (_verbose)
        {
            Console.WriteLine($"[Storage] Assigned {assignedId} to Player {session?.PlayerId} Slot {request.SlotIndex}");
        }
    }

    // ============================================================
    // Item Definitions Protocol
    // ============================================================
    private void HandleRequestItemDefinitions(RequestItemDefinitions request, IPEndPoint remoteEndPoint)
    {
        var session = _sessions.GetSession(remoteEndPoint);
        if (session == null)
        {
            Console.WriteLine($"[Items] WARN: RequestItemDefinitions from unknown session: {remoteEndPoint}");
            return;
        }

        Console.WriteLine($"[Items] Received RequestItemDefinitions from {session.PlayerName}");

        // ToList takes one snapshot, so the count and every chunk come from the same set of items.
        var allDefinitions = ItemDatabase.GetAll().ToList();
        Console.WriteLine($"[Items] ItemDatabase has {allDefinitions.Count} items loaded");
        
        if (allDefinitions.Count == 0)
        {
            Console.WriteLine($"[Items] ERROR: ItemDatabase is empty! Items were not loaded from DB.");
            return;
        }

        // Send in chunks
        int chunkSize = 50;
        int totalCount = allDefinitions.Count;
        int sent = 0;
        // With 120 items the loop sends chunks of 50, 50 and 20; Take returns whatever remains on
        // the last pass.
        while (sent < totalCount)
        {
            var chunk = allDefinitions.Skip(sent).Take(chunkSize).ToList();
            // Each packet repeats TotalCount, so the receiver can tell when it holds every item
            // without relying on packet order.
            var response = new ItemDefinitionsList
            {
                TotalCount = totalCount,
                Items = chunk
            };

            byte[] bytes = PacketCodec.Encode(VelteDor.Shared.Protocol.NetMsgId.ItemDefinitionsList, response);
            _udpClient.Send(bytes, bytes.Length, remoteEndPoint);
            // Blocks the calling thread for 5 ms after each packet, spacing out the burst; 120
            // items add about 15 ms.
            System.Threading.Thread.Sleep(5);
            // Grows by the full chunk size even after a short last chunk, so it can pass
            // totalCount (150 for 120 items), which ends the loop.
            sent += chunkSize;
        }
        // Ceiling division: (120 + 49) / 50 = 3 chunks, matching the loop's passes.
        Console.WriteLine($"[Items] Sent {totalCount} items to {session.PlayerName} in {(totalCount + chunkSize - 1) / chunkSize} chunks.");
    }
}
