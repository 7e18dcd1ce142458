/*
 * Starts the game server, runs its two long-lived loops, and answers a few client requests about
 * inventory, storage names and sector service areas. RunAsync loads the GM registries, the
 * world-change store and the drop tables before it starts the loops, so the first tick and the
 * first packet see loaded state. The receive loop hands each datagram to its own thread-pool task
 * without waiting for it, so packet handlers run alongside each other and alongside the tick loop,
 * and all of them share the session table and the UdpClient. The tick loop runs at a fixed rate:
 * per-tick steps, steps every N ticks, and wall-clock jobs that each keep their own last-run time.
 * A successful storage rename sends the whole inventory again through SendInventoryUpdateNew.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using VelteDor.Data;
using VelteDor.Server.Services;
using VelteDor.Server.World;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.World;
using VelteDor.Shared.Gameplay;
using Microsoft.EntityFrameworkCore;
using VelteDor.Shared.Items;

namespace VelteDor.Server.Net
{
    public partial class UdpGameServer : IDisposable
    {
        /// <summary>
        /// Sends the whole inventory as one Inventory packet and overwrites session.Inventory, plus
        /// session.ActiveStorageId when a default can be found. Any exception from the database,
        /// the inventory service or the send is logged by message and swallowed, so callers get no
        /// signal that it failed and the client may keep its older inventory.
        /// </summary>
        private async Task SendInventoryUpdateNew(PlayerSession session, IPEndPoint remoteEndPoint)
        {
            try
            {
                // Returns without sending anything when there is no session or no inventory
                // service.
                if (session == null || _inventoryService == null) return;
            var shipDna = VelteDor.Shared.Gameplay.ShipVisualDNA.ResolveStartingDna(session.ShipVisualDNA);
            var cargoDisplayName = VelteDor.Shared.Gameplay.ShipVisualDNA.GetDisplayName(shipDna);
            // Cargo capacity is 40 when there is no database factory or the account has no
            // ShipStats row.
            int shipCargoCapacity = 40;
            if (_dbFactory != null)
            {
                using var db = await _dbFactory.CreateDbContextAsync();
                var ss = await db.ShipStats.AsNoTracking().FirstOrDefaultAsync(s => s.AccountId == session.AccountId);
                // StorageCapacity is rounded up and kept at 1 or more, so 12.2 becomes 13 and 0 or
                // -3.5 becomes 1.
                if (ss != null)
                    shipCargoCapacity = Math.Max(1, (int)Math.Ceiling(ss.StorageCapacity));
            }
            // An ActiveShipId of 0 or below falls back to ship slot 1.
            int activeShipSlotId = session.ActiveShipId > 0 ? session.ActiveShipId : 1;
            // The cargo storage is ensured before the id lookup and the storage list are read, so
            // the active ship's cargo can already appear in both; if the lookup still returns
            // null, the packet carries an empty string.
            await _inventoryService.EnsureShipCargoAsync(session.AccountId, activeShipSlotId, cargoDisplayName, shipCargoCapacity);
            var activeShipCargoId = await _inventoryService.GetShipCargoStorageIdAsync(session.AccountId, activeShipSlotId);
            var stacks = await _inventoryService.GetInventoryAsync(session.AccountId);
                var storages = await _inventoryService.GetStoragesAsync(session.AccountId);
                
                var items = stacks.Select(ToItemInstance).ToList();
            session.Inventory = items;
            // Prefers the storage flagged IsDefault and otherwise takes the first one listed. With
            // no storages at all, ActiveStorageId keeps its old value and DefaultStorageId goes
            // out empty.
            var defaultStorage = storages.FirstOrDefault(s => s.IsDefault) ?? storages.FirstOrDefault();
            if (defaultStorage != null)
                session.ActiveStorageId = defaultStorage.StorageId.ToString();
            
            // Grouping by StorageId keeps ToDictionary from failing on a repeated id; the first
            // row for each id supplies the name and the provider.
            var storageNames = storages.GroupBy(s => s.StorageId).ToDictionary(g => g.Key.ToString(), g => g.First().DisplayName);
            var storageProviders = storages.GroupBy(s => s.StorageId).ToDictionary(g => g.Key.ToString(), g => g.First().ServiceProviderId);
            
            // Only storages whose provider is "SHIP" get a slot entry, and a null ShipSlotId is
            // sent as 0.
            var shipSlotIds = storages
                .Where(s => s.ServiceProviderId == "SHIP")
                .GroupBy(s => s.StorageId)
                .ToDictionary(g => g.Key.ToString(), g => g.First().ShipSlotId ?? 0);
            
            // Every map is keyed by the StorageId Guid's string form, matching DefaultStorageId
            // and ActiveShipCargoStorageId, so the client can join them; ServerTimeMsUtc is Unix
            // milliseconds at the time the packet is built.
            var invPacket = new InventoryPacket { 
                Items = items, 
                ServerTimeMsUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 
                StorageNames = storageNames,
                StorageProviders = storageProviders,
                DefaultStorageId = defaultStorage != null ? defaultStorage.StorageId.ToString() : string.Empty,
                StorageCapacities = storages.ToDictionary(s => s.StorageId.ToString(), s => (float)s.Capacity),
                StorageUsedVolumes = storages.ToDictionary(s => s.StorageId.ToString(), s => (float)s.UsedVolume),
                ActiveShipSlotId = activeShipSlotId,
                ActiveShipCargoStorageId = activeShipCargoId?.ToString() ?? string.Empty,
                StorageShipSlotIds = shipSlotIds
            };
            // The packet is encoded once and sent synchronously as a single datagram on the shared
            // client.
            var invBytes = PacketCodec.Encode(NetMsgId.Inventory, invPacket);
            _udpClient.Send(invBytes, invBytes.Length, remoteEndPoint);

                // The verbose log is written only after the send, so it describes what was
                // actually sent.
                if (_verbose)
                {
                    Console.WriteLine($"[Inventory-New] Sending {items.Count} items to {session.PlayerName}.");
                    Console.WriteLine($"[Inventory-New] Storages ({storages.Count}):");
                    foreach (var s in storages) Console.WriteLine($"   - ID: {s.StorageId}, Name: {s.DisplayName}, Default: {s.IsDefault}, Provider: {s.ServiceProviderId}");
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; the stack trace and the inner exception are dropped.
                Console.WriteLine("[Inventory-New] ERROR sending update: " + ex.Message);
            }
        }

        /// <summary>
        /// Ignores senders without an authenticated session and silently drops a StorageId that
        /// does not parse as a Guid. On success the full inventory is sent again so the client
        /// picks up the new name; on failure the client gets nothing, and the error is logged only
        /// in verbose mode.
        /// </summary>
        private async Task HandleStorageRenameRequest(StorageRenameRequestPacket packet, IPEndPoint remoteEndPoint)
        {
            var session = _sessions.GetSession(remoteEndPoint);
            if (session == null || !session.IsAuthenticated) return;
            if (_inventoryService == null) return;

            if (Guid.TryParse(packet.StorageId, out var storageId))
            {
                var res = await _inventoryService.RenameStorageAsync(session.AccountId, storageId, packet.NewName);
                if (res.Success)
                {
                    await SendInventoryUpdateNew(session, remoteEndPoint);
                    if (_verbose) Console.WriteLine($"[Storage] Renamed {storageId} to '{packet.NewName}' for {session.PlayerName}");
                }
                else if (_verbose)
                {
                    Console.WriteLine($"[Storage] Rename Failed: {res.Error}");
                }
            }
        }

        /// <summary>
        /// Loading finishes before either loop starts, so ticks and packet handlers never see
        /// half-loaded registries. Returns only once both loops have ended, which happens when
        /// _isRunning is cleared or _cts is cancelled.
        /// </summary>
        public async Task RunAsync()
        {
            _isRunning = true;
            await _gmStructureRegistry.LoadFromDatabaseAsync();
            await _gmSpawnedEntityRegistry.LoadFromDatabaseAsync();
            if (_worldChangeStore != null)
            {
                // A failed world-change load does not stop startup: it is logged, and the run goes
                // on with no recorded changes.
                try { await _worldChangeStore.LoadAsync(); }
                catch (Exception ex)
                {
                    Console.WriteLine(
                        $"[WorldChangeStore] LOAD FAILED - world treated as unchanged this run: {ex.Message}");
                }
            }
            // Runs after the world-change load attempt, whether or not that load succeeded.
            RecordBaseSitesAsPlaced(FormationGenerator.HomeSystem);

            if (_dropTableManager != null)
                await _dropTableManager.LoadAsync();

            // Each loop runs on the thread pool; WhenAll completes once both have returned.
            var receiveTask = Task.Run(ReceiveLoop);
            var tickTask = Task.Run(TickLoop);
            await Task.WhenAll(receiveTask, tickTask);
        }

        /// <summary>
        /// Cancelling _cts ends the loop; any other receive error is logged and receiving
        /// continues. Handler tasks are fire-and-forget, so their exceptions are not seen here, and
        /// a slow handler never holds up the next receive.
        /// </summary>
        private async Task ReceiveLoop()
        {
            while (_isRunning && !_cts.Token.IsCancellationRequested)
            {
                try
                {
                    var result = await _udpClient.ReceiveAsync(_cts.Token);
                    // Passes the buffer, its length and the sender to the handler, which runs on
                    // its own task.
                    _ = Task.Run(async () => await ProcessPacketAsync(result.Buffer, result.Buffer.Length, result.RemoteEndPoint));
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error receiving packet: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Schedules ticks against an absolute deadline, nextTickTime, which moves forward by
        /// TickIntervalMs each iteration, so lateness does not build up as drift. For example, with
        /// a 33 ms interval and a tick that ends at 40 ms against a 33 ms deadline, there is no
        /// delay and the next deadline is 66 ms. A run of overlong ticks then runs back to back
        /// until the schedule catches up.
        /// </summary>
        private async Task TickLoop()
        {
            var sw = Stopwatch.StartNew();
            long nextTickTime = sw.ElapsedMilliseconds + TickIntervalMs;

            var tp = _tickProfiler;

            while (_isRunning && !_cts.Token.IsCancellationRequested)
            {
                try
                {
                    _serverTick++;
                    // Lag is how far this tick started after its scheduled start; scheduled at 66
                    // ms and started at 70 ms gives a lag of 4.
                    var lag = sw.ElapsedMilliseconds - (nextTickTime - TickIntervalMs);
                    tp.Begin(lag);

                    // Movement runs first in every tick, so later steps in the same tick work with
                    // positions that have already moved.
                    SimulateAllMovement();
                    TickMovement();
                    tp.Mark("movement");

                    // _serverTick is incremented before this check, so with an interval of 30 the
                    // energy steps run on ticks 30, 60 and so on, not on tick 0.
                    if (_serverTick % EnergyDrainIntervalTicks == 0)
                    {
                        SampleIntervalBurn();
                        SimulateAllEnergy();
                        SimulateAllThermodynamics();
                    }
                    tp.Mark("energy");

                    TryPeriodicEnergySave();
                    tp.Mark("energySave");

                    HandleTimeouts();
                    TickTutorialAsteroidExpiries();
                    tp.Mark("timeouts");

                    _gmStructureRegistry.Tick(DateTime.UtcNow);
                    _gmSpawnedEntityRegistry.Tick(DateTime.UtcNow);
                    tp.Mark("registries");

                    // These services get a fixed step of 1/TickRateHz, so a late tick does not
                    // move them further along.
                    _spawnTriggerService?.Tick(1f / TickRateHz);
                    tp.Mark("spawnTriggers");

                    _npcAiService?.Tick(1f / TickRateHz);
                    tp.Mark("npcAi");

                    _rocketProjectileService?.Tick(1f / TickRateHz);
                    tp.Mark("rockets");

                    // Each wall-clock job stamps its last-run time before doing its work, so if
                    // the job throws it still waits the full interval before the next try.
                    if (_destructionHandler != null && (DateTime.UtcNow - _lastLootBoxCleanupUtc).TotalSeconds >= 8)
                    {
                        _lastLootBoxCleanupUtc = DateTime.UtcNow;
                        _destructionHandler.TickCleanup(DateTime.UtcNow);
                    }
                    tp.Mark("lootCleanup");

                    if (_playerCityService != null && (DateTime.UtcNow - _lastCityProximityUtc).TotalSeconds >= 2)
                    {
                        _lastCityProximityUtc = DateTime.UtcNow;
                        // Awaited jobs hold up the rest of the tick; a slow call makes this tick
                        // late and shows up as lag at the start of the next one.
                        await TickNearbyCityPresenceAsync();
                    }
                    tp.Mark("cities");

                    if (_gameEventService != null && (DateTime.UtcNow - _lastGameEventTickUtc).TotalSeconds >= 5)
                    {
                        _lastGameEventTickUtc = DateTime.UtcNow;
                        await _gameEventService.TickAsync(DateTime.UtcNow);
                    }
                    tp.Mark("gameEvents");

                    if ((DateTime.UtcNow - _lastDynamicAsteroidTickUtc).TotalSeconds >= 2)
                    {
                        _lastDynamicAsteroidTickUtc = DateTime.UtcNow;
                        await UpdateDynamicAsteroidsAsync();
                        await TickAsteroidSpins();
                    }
                    tp.Mark("asteroids");

                    // The pirate seeder sits inside this block, so it shares the one-second
                    // cadence of system seeding.
                    if ((DateTime.UtcNow - _lastNearestSystemTickUtc).TotalSeconds >= 1)
                    {
                        _lastNearestSystemTickUtc = DateTime.UtcNow;
                        TickNearestSystems();
                        await SeedPendingSystemsAsync();
                        tp.Mark("systemSeeding");

                        if (_formationPirateSeeder != null)
                            await _formationPirateSeeder.TickAsync(DateTime.UtcNow);
                        tp.Mark("pirates");
                    }

                    // Eviction is skipped while _sectorSeed is 0; otherwise it runs every 60
                    // seconds with a five-minute staleness window.
                    if (_sectorSeed != 0 && (DateTime.UtcNow - _lastSystemEvictionTickUtc).TotalSeconds >= 60)
                    {
                        _lastSystemEvictionTickUtc = DateTime.UtcNow;
                        ulong universeSeed = RockIdBridge.UniverseSeedFromSectorSeed(_sectorSeed);
                        WorldService.For(universeSeed).EvictStaleSystems(
                            DateTime.UtcNow, TimeSpan.FromMinutes(5), RockIdBridge.ResolveHomeSystem(universeSeed));
                    }

                    if (_worldChangeStore != null && (DateTime.UtcNow - _lastWorldChangeExpiryUtc).TotalSeconds >= 1)
                    {
                        _lastWorldChangeExpiryUtc = DateTime.UtcNow;
                        // At most 20 changes expire per check, so a backlog drains over several
                        // seconds instead of stalling one tick; 50 due changes go 20, 20, 10.
                        var victims = _worldChangeStore.ExpireDue(DateTime.UtcNow, maxPerTick: 20);
                        if (victims > 0 && _verbose) Console.WriteLine($"[WorldChangeStore] Expired {victims} change(s)");
                    }
                    // Flush persistent world changes on a slow timer.
                    if (_worldChangeStore != null && (DateTime.UtcNow - _lastWorldChangeFlushUtc).TotalSeconds >= 5)
                    {
                        _lastWorldChangeFlushUtc = DateTime.UtcNow;
                        // The call is not awaited, so the tick moves on without waiting for the
                        // flush to finish.
                        FlushWorldChangesPeriodicAsync();
                    }
                    tp.Mark("worldHousekeeping");

                    if (_craftingResearchService != null && (DateTime.UtcNow - _lastCraftingTickUtc).TotalSeconds >= 8)
                    {
                        _lastCraftingTickUtc = DateTime.UtcNow;
                        await _craftingResearchService.TickAsync(DateTime.UtcNow);
                    }
                    tp.Mark("crafting");

                    if (_gmUserAdminService != null && (DateTime.UtcNow - _lastRoleExpiryCheck).TotalSeconds >= 60)
                    {
                        _lastRoleExpiryCheck = DateTime.UtcNow;
                        await _gmUserAdminService.ProcessExpiredRolesAsync();
                    }
                    tp.Mark("roles");

                    // Snapshots go out only on ticks that are multiples of SnapshotInterval.
                    if (_serverTick % SnapshotInterval == 0)
                    {
                        BroadcastSnapshot();
                    }
                    tp.Mark("snapshot");

                    if (_serverTick % _metricsInterval == 0)
                    {
                        var sessions = _sessions.GetAll().ToList();
                        int playerCount = sessions.Count;
                        // Treats 30 ticks as one second: 100 snapshots over a 300-tick interval
                        // gives 100 / 10 = 10 per second.
                        float snapshotsPerSecond = _snapshotsThisInterval / (_metricsInterval / 30.0f);
                        float avgEntities = _snapshotsThisInterval > 0 
                            ? (float)_totalEntitiesSentThisInterval / _snapshotsThisInterval 
                            : 0;
                        // Item2 is the session in each pair returned by GetAll.
                        var sectorCounts = sessions.GroupBy(s => s.Item2.CurrentSectorId)
                            .ToDictionary(g => g.Key, g => g.Count());
                        var sectorStr = sectorCounts.Any() 
                            ? string.Join(", ", sectorCounts.Select(kvp => $"S{kvp.Key}:{kvp.Value}")) 
                            : "none";

                        // int.MaxValue means no snapshot was recorded this interval, so it is
                        // reported as 0.
                        int minEntities = _minEntitiesThisInterval == int.MaxValue ? 0 : _minEntitiesThisInterval;

                        // Always drain the tick profiler each interval, even when non-verbose.
                        tp.TakeInterval(out int tickCount, out double tickAvgMs, out double tickMaxMs, out double lateMaxMs, out int slowTicks);

                        if (_verbose)
                        {
                            float avgBytes = _snapshotsThisInterval > 0 
                                ? (float)_snapshotBytesThisInterval / _snapshotsThisInterval 
                                : 0;

                            // Only ready sessions that have sent at least one input count, since a
                            // default LastInputTime means no input yet.
                            double projInputAgeMax = 0;
                            var now = DateTime.UtcNow;
                            foreach (var (_, projSession) in sessions)
                            {
                                if (!projSession.IsReady) continue;
                                if (projSession.LastInputTime == default) continue;
                                var age = now - projSession.LastInputTime;
                                var ageMs = age.TotalMilliseconds;
                                if (ageMs > projInputAgeMax) projInputAgeMax = ageMs;
                            }

                            Console.WriteLine(
                                $"[Metrics] Seq={_nextSequenceNumber} Tick={_serverTick} Players={playerCount} SnapshotsPerSec={snapshotsPerSecond:F1} " +
                                $"AvgEntities={avgEntities:F1} Min={minEntities} Max={_maxEntitiesThisInterval} " +
                                $"AvgBytes={avgBytes:F0} MaxBytes={_snapshotMaxBytesThisInterval} Trims={_snapshotTrimsThisInterval} " +
                                $"SendFails={_snapshotSendFailuresThisInterval} NpcCulled={_npcCulledThisInterval} " +
                                $"CapHits={_snapshotCapHits} TickAvg={tickAvgMs:F1}ms TickMax={tickMaxMs:F0}ms LateMax={lateMaxMs:F0}ms SlowTicks={slowTicks} " +
                                $"InputAgeMax={projInputAgeMax:F0}ms Sectors=[{sectorStr}]");
                        }

                        // The counters are reset after the report so each report covers exactly
                        // one interval; the minimum goes back to int.MaxValue so the next snapshot
                        // sets it.
                        _totalEntitiesSentThisInterval = 0;
                        _snapshotsThisInterval = 0;
                        _minEntitiesThisInterval = int.MaxValue;
                        _maxEntitiesThisInterval = 0;
                        _snapshotBytesThisInterval = 0;
                        _snapshotMaxBytesThisInterval = 0;
                        _snapshotTrimsThisInterval = 0;
                        _snapshotSendFailuresThisInterval = 0;
                        _npcCulledThisInterval = 0;
                        _lastMetricsLog = DateTime.UtcNow;
                    }
                    tp.Mark("metrics");

                    // End returns a line to print, or null when there is nothing to report.
                    var perfLine = tp.End(_serverTick);
                    if (perfLine != null)
                        Console.WriteLine(perfLine);

                    // The wait is measured against the absolute deadline, not against when this
                    // tick started.
                    var tickEndTime = sw.ElapsedMilliseconds;
                    var delay = (int)(nextTickTime - tickEndTime);
                    if (delay > 0)
                    {
                        // Cancelling during the wait throws OperationCanceledException, which ends
                        // the loop below.
                        await Task.Delay(delay, _cts.Token);
                    }

                    nextTickTime += TickIntervalMs;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // After an error the loop still waits for the deadline and moves it forward,
                    // so a fault that repeats every tick does not spin; the steps after the
                    // failing one are skipped for that tick.
                    Console.WriteLine($"Error in tick loop: {ex.Message}");
                    var tickEndTime = sw.ElapsedMilliseconds;
                    var delay = (int)(nextTickTime - tickEndTime);
                    if (delay > 0)
                    {
                        try
                        {
                            await Task.Delay(delay, _cts.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }
                    }
                    nextTickTime += TickIntervalMs;
                }
            }
        }

        /// <summary>
        /// Reads every service provider in the requested sector, turns each into a DTO with its
        /// parsed service list and a world position, and sends them all back in one response
        /// packet.
        /// </summary>
        private async Task HandleSectorServiceAreasRequest(SectorServiceAreasRequest packet, IPEndPoint remoteEndPoint)
        {
            try
            {
                if (_dbFactory == null) return;
                // Only a connected session is answered, so a stranger's datagram costs no query
                // and no reply.
                if (_sessions.GetSession(remoteEndPoint) == null) return;
                using var db = await _dbFactory.CreateDbContextAsync();
                // Lists every provider in the requested sector.
                var providers = await db.ServiceProviders.Where(p => p.SectorId == packet.SectorId).ToListAsync();
                
                // Derive Galaxy Center World Position for station resolution
                ulong seed = RockIdBridge.UniverseSeedFromSectorSeed(_sectorSeed);

                var dtoList = new List<ServiceAreaDto>();
                foreach (var p in providers)
                {
                    var svcs = new List<string>();
                    // A missing or malformed ServicesJson gives that provider an empty service
                    // list instead of failing the whole reply.
                    try { if (!string.IsNullOrEmpty(p.ServicesJson)) svcs = JsonSerializer.Deserialize<List<string>>(p.ServicesJson) ?? new(); } catch { }

                    // RESOLVE POSITION
                    // For Station 1 (Spawn), use the actual derived galactic location
                    var pos = (p.ServiceProviderId == "SP0000001") 
                        ? UniverseGenerator.GetStationLocation(seed)
                        : WorldPos.FromCell(p.CellX, p.CellY, p.CellZ, p.PosX, p.PosY, p.PosZ);

                    // Radius and display name are copied as stored, with no check.
                    dtoList.Add(new ServiceAreaDto {
                        ServiceProviderId = p.ServiceProviderId,
                        DisplayName = p.DisplayName,
                        Pos = pos,
                        Radius = p.ServiceRadius,
                        Services = svcs
                    });
                }

                var packetObj = new SectorServiceAreasPacket { Areas = dtoList };
                var bytes = PacketCodec.Encode(NetMsgId.SectorServiceAreasResponse, packetObj);
                // Unlike the inventory send, this one is awaited asynchronously.
                await _udpClient.SendAsync(bytes, bytes.Length, remoteEndPoint);
                if (_verbose) Console.WriteLine($"[ServiceArea] Sent {dtoList.Count} areas to {remoteEndPoint} for Sector {packet.SectorId}");
            }
            catch (Exception ex)
            {
                // On any error the client receives no reply.
                Console.WriteLine($"[ServiceArea] Error handling request: {ex.Message}");
            }
        }
    }
}
