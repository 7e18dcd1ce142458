/*
 * Loads a connecting player's saved state into their session, and keeps each client's view of
 * time-limited asteroids up to date. LoadPlayerStateAsync takes one of two paths. When a state row
 * exists, it restores position, rotation, sector, ship, home provider and storages, then repairs
 * the starter-package flag. When no row exists, it spawns the player, sets up a default storage
 * with a starter package and saves a new row. Both paths then move tutorial players into the
 * tutorial region. UpdateDynamicAsteroidsAsync drops expired asteroids, then sends spawn or
 * removal messages per session, using DynamicAsteroidsSent as the record of what each client was
 * sent.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using VelteDor.Auth;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Server.Services;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Tutorial;
using VelteDor.Shared.World;

namespace VelteDor.Server.Net;

public partial class UdpGameServer : IDisposable
{
    /// <summary>
    /// Does nothing without a database factory or with an empty account id. Any exception is caught
    /// and logged, so the session keeps whatever fields were set before the failure.
    /// </summary>
    private async Task LoadPlayerStateAsync(PlayerSession session)
    {
        if (_dbFactory == null || session.AccountId == Guid.Empty) return;
        try
        {
            var repo = new PlayerStateRepository(_dbFactory);
            PlayerState? state = await repo.LoadAsync(session.AccountId);
            if (state != null)
            {
                // Stored ship DNA for the account is normalized only when a state row was found.
                await repo.NormalizeAllStoredDnaAsync(session.AccountId);
            }
            // All-zero cell and offset count as no stored position. For example, cell (0,0,0) with
            // offset (0,0,0) gives false, so a player saved exactly at the origin is re-spawned
            // and placed in sector 1.
            var hasStoredPos = state != null && (state.CellX != 0 || state.CellY != 0 || state.CellZ != 0
                                                || state.PosX != 0 || state.PosY != 0 || state.PosZ != 0);
            var tutorialSpawnApplied = false;
            if (state != null)
            {
                // Magazine state is restored against the current server tick and tick rate.
                RocketMagazinePersistence.Apply(session, state.RocketMagazinesJson, _serverTick, TickRateHz);

                if (hasStoredPos)
                {
                    session.WorldPosition = WorldPos.FromCell(state.CellX, state.CellY, state.CellZ, state.PosX, state.PosY, state.PosZ);
                    if (_verbose)
                        Console.WriteLine($"[DB] Loaded position for {session.PlayerName}: Pos={session.WorldPosition}");
                }
                else
                {
                    // A spawn value is assigned even when TryFindSpawn fails, so the player is
                    // still placed.
                    if (!_spawnPoints.TryFindSpawn(out var spawn))
                        Console.WriteLine($"[Spawn] No clear spawn for {session.PlayerName}; using the last candidate.");
                    session.WorldPosition = spawn;
                    if (_verbose)
                        Console.WriteLine($"[Spawn] {session.PlayerName} placed on the shell at {session.WorldPosition}");
                }
                session.Rotation = new Quatf(state.RotX, state.RotY, state.RotZ, state.RotW);
                // A stored SectorId of 0 or less falls back to 1. For example, a stored position
                // with SectorId 0 gives sector 1, and a fresh spawn is always sector 1.
                session.CurrentSectorId = hasStoredPos
                    ? (state.SectorId > 0 ? state.SectorId : 1)
                    : 1;
                // An ActiveShipId of 0 or less falls back to ship 1.
                session.ActiveShipId = state.ActiveShipId > 0 ? state.ActiveShipId : 1;
                if (_accountShipService != null)
                {
                    // The roster is migrated before the DNA is resolved, and the stored DNA (or
                    // "") is passed along. Without the ship service, the stored DNA is used as it
                    // is.
                    await _accountShipService.EnsureRosterMigratedAsync(session.AccountId);
                    session.ShipVisualDNA = await _accountShipService.ResolveSessionDnaForActiveShipAsync(
                        session.AccountId, session.ActiveShipId, state.ShipVisualDNA ?? "");
                }
                else
                    session.ShipVisualDNA = state.ShipVisualDNA ?? "";
                // A blank or whitespace-only provider id gets the default id; any other value is
                // trimmed.
                session.HomeServiceProviderId = string.IsNullOrWhiteSpace(state.HomeServiceProviderId)
                    ? "SP0000001"
                    : state.HomeServiceProviderId.Trim();
                
                // Load Inventory/Storages
                var (items, activeStorage, storages, storageNames, claimed) = repo.GetStorageState(state);
                // The shared storage repository is filled under the account id as a string, with
                // the active storage, the per-ship storage lists and the items.
                _storageRepository.SetStateFromPersistence(session.AccountId.ToString(), activeStorage, storages, items);
                // The account's ship storages are its own, so its saves keep their ship entries.
                foreach (var shipStorages in storages.Values) session.KnownStorageIds.UnionWith(shipStorages);
                if (storageNames != null)
                {
                    // Stored names overwrite any name already held for that storage id, and each
                    // named storage becomes known to the session.
                    foreach (var kvp in storageNames)
                    {
                        _storageRepository.StorageNames[kvp.Key] = kvp.Value;
                        session.KnownStorageIds.Add(kvp.Key);
                    }
                }
                
                // Ensure active storage name is set if missing
                if (!string.IsNullOrEmpty(activeStorage))
                {
                     session.KnownStorageIds.Add(activeStorage);
                     // A name is only filled in when none exists, so a stored name is never
                     // replaced.
                     if (!_storageRepository.StorageNames.ContainsKey(activeStorage))
                     {
                          _storageRepository.StorageNames[activeStorage] = "Storage";
                          if (_verbose)
                               Console.WriteLine($"[DB] Auto-named storage {activeStorage} as 'Storage'");
                     }
                }

                 // Storages referenced only by items also become known, even when they have no
                 // stored name.
                 foreach (var item in items)
                 {
                     if (!string.IsNullOrEmpty(item.StorageId)) session.KnownStorageIds.Add(item.StorageId);
                 }

                if (_verbose)
                    Console.WriteLine($"[DB] Loaded Inventory: {items.Count} items. ActiveStorage={activeStorage}");

                // The value from GetStorageState is replaced by the state's own
                // StarterPackageClaimed column.
                claimed = state.StarterPackageClaimed;
                session.StarterPackageClaimed = claimed;
                // An unclaimed flag alongside an active storage or items is repaired to claimed
                // and saved at once. For example, a false flag with 3 items becomes true, so the
                // starter package is not awarded again.
                if (!claimed && (!string.IsNullOrEmpty(activeStorage) || items.Count > 0))
                {
                    claimed = session.StarterPackageClaimed = true;
                    // Save immediately to persist the 'claimed' status
                    await repo.SaveInventoryAsync(
                        session.AccountId,
                        items,
                        activeStorage,
                        storages,
                        storageNames ?? [],
                        claimed);
                }


                // Only reached when the flag is unclaimed and there is neither an active storage
                // nor any item; the repair above makes this case exclusive of that one.
                if (!claimed && string.IsNullOrEmpty(activeStorage) && items.Count == 0)
                {
                    if (_verbose)
                        Console.WriteLine($"[DB] State found but empty/unclaimed for {session.PlayerName}. Checking for existing default storage...");

                    string activeStorageToSave = "";
                    if (_inventoryService != null)
                    {
                        // The storage id comes back with a created flag. The starter package goes
                        // only into a newly created storage, so a storage pre-created at
                        // registration gets none here.
                        var (sid, created) = await _inventoryService.EnsureDefaultStorageAsync(session.AccountId, "Server-Init-Legacy");
                        activeStorageToSave = sid.ToString();
                        if (created)
                            await AwardStarterPackageDbAsync(session.AccountId, sid, "Server-Init-Legacy");
                        session.KnownStorageIds.Add(activeStorageToSave);
                        if (_verbose)
                            Console.WriteLine($"[DB] Default storage {activeStorageToSave} for {session.PlayerName} (created={created})");
                    }
                    else
                    {
                        // Without the inventory service, the in-memory repository creates the
                        // storage, makes it active, names it and awards the legacy package.
                        activeStorageToSave = _storageRepository.CreateNewStorage(session.AccountId.ToString());
                        _storageRepository.PlayerActiveStorage[session.AccountId.ToString()] = activeStorageToSave;
                        _storageRepository.StorageNames[activeStorageToSave] = "Storage";
                        
                        // Award starter package to the default storage (Only if NEW)
                        session.KnownStorageIds.Add(activeStorageToSave);
                        AwardStarterPackageLegacy(activeStorageToSave);
                    }
                    
                    // Persist the newly created default storage so we don't create another next time
                    claimed = session.StarterPackageClaimed = true; // We just did the migration/creation
                    // Saved immediately so the next login finds a storage and a claimed flag, and
                    // takes the repair-free path.
                    await SavePlayerStateAsync(session, immediate: true);
                }
            }
            else
            {
                if (_verbose) Console.WriteLine($"[DB] No state found for {session.PlayerName}, checking for existing default storage...");

                // A new player is placed like a saved state without a position, flying the
                // starting ship.
                if (!_spawnPoints.TryFindSpawn(out var spawn))
                    Console.WriteLine($"[Spawn] No clear spawn for {session.PlayerName}; using the last candidate.");
                session.WorldPosition = spawn;
                // The starting DNA is resolved from an empty input.
                session.ShipVisualDNA = VelteDor.Shared.Gameplay.ShipVisualDNA.ResolveStartingDna("");

                // For new players, check if storage was already pre-created during registration
                string activeStorage = "";
                if (_inventoryService != null)
                {
                     var (sid, created) = await _inventoryService.EnsureDefaultStorageAsync(session.AccountId, "Server-Init-Legacy");
                     activeStorage = sid.ToString();
                     if (created)
                         await AwardStarterPackageDbAsync(session.AccountId, sid, "Server-Init-Legacy");
                     session.KnownStorageIds.Add(activeStorage);
                     if (_verbose)
                         Console.WriteLine($"[DB] Default storage {activeStorage} for {session.PlayerName} (created={created})");
                }
                else
                {
                    // Legacy fallback
                    activeStorage = _storageRepository.CreateNewStorage(session.AccountId.ToString());
                    _storageRepository.PlayerActiveStorage[session.AccountId.ToString()] = activeStorage;
                    _storageRepository.StorageNames[activeStorage] = "Storage";

                    session.KnownStorageIds.Add(activeStorage);
                    AwardStarterPackageLegacy(activeStorage);
                }

                if (_verbose) Console.WriteLine($"[Server] Awarded starter package to new player {session.PlayerName}");

                // Saving right away creates the state row with the ship the session flies, so the
                // next login takes the existing-state path in the same ship.
                session.StarterPackageClaimed = true;
                // The state row is written first; the ship visuals are then saved separately by
                // the repository.
                await SavePlayerStateAsync(session, immediate: true);
                await repo.SaveShipVisualsAsync(session.AccountId, session.ShipVisualDNA);
            }

            // Tutorial-flagged accounts always start inside the tutorial region.
            if (session.TutorialInProgress)
            {
                // The world position is converted to a Vec3f before the region test. Players
                // already inside the region keep their position.
                if (!VelteDor.Shared.Tutorial.TutorialSpawnHelper.IsWithinTutorialRegion(
                        Shared.Protocol.WorldPosConvert.ToVec3f(session.WorldPosition)))
                {
                    ApplyTutorialSpawn(session);
                    tutorialSpawnApplied = true;
                }
            }

            // Persist a first-time spawn position and a tutorial placement.
            if (!hasStoredPos && state != null)
                await SavePlayerStateAsync(session, immediate: false);
            // Only existing-state logins reach these saves. Both conditions can hold together,
            // giving two non-immediate saves.
            if (tutorialSpawnApplied && state != null)
                await SavePlayerStateAsync(session, immediate: false);
        }
        catch (Exception ex)
        {
            // Only the message and the first inner exception's message are logged.
            Console.WriteLine($"[DB] Error loading state for {session.PlayerName}: {ex.Message}{(ex.InnerException != null ? $" | inner: {ex.InnerException.Message}" : "")}");
        }
    }

    /// <summary>
    /// Expiry is handled before visibility, so an expired asteroid is never re-sent in the same
    /// pass.
    /// </summary>
    public async Task UpdateDynamicAsteroidsAsync()
    {
        var now = DateTime.UtcNow;
        // Each expired record is removed from the harvest service, broadcast as removed in its
        // sector and cleared from every session's sent set.
        foreach (DynamicAsteroidRecord record in _dynamicAsteroids.TakeExpired(now))
        {
            _asteroidHarvestService?.RemoveAsteroid(record.SectorSeed, record.Data.Id);
            await BroadcastDynamicAsteroidRemoved(record.SectorId, record.Data.Id);
            foreach ((_, PlayerSession session) in _sessions.GetAll())
                session.DynamicAsteroidsSent.Remove(record.Data.Id);
            Console.WriteLine(
                $"[GameEvent] Asteroid #{record.Data.Id} expired after {DynamicAsteroidRegistry.Lifespan.TotalHours:0.#}h (city {record.CityId}).");
        }

        foreach ((IPEndPoint endPoint, PlayerSession session) in _sessions.GetAll())
        {
            // Unauthenticated sessions receive no asteroid messages.
            if (!session.IsAuthenticated)
                continue;

            // Only asteroids in the session's current sector are considered.
            foreach (DynamicAsteroidRecord record in _dynamicAsteroids.GetForSector(session.CurrentSectorId))
            {
                // Beyond the forget radius, a removal is sent only if the asteroid had been sent.
                // Above the visibility radius but within the forget radius, nothing changes.
                // Within the visibility radius, a spawn is sent once.
                var distance = (float)session.WorldPosition.DistanceTo(record.Data.Position);
                if (distance > DynamicAsteroidForgetRadiusMeters)
                {
                    if (session.DynamicAsteroidsSent.Remove(record.Data.Id))
                        await SendDynamicAsteroidRemoved(endPoint, record.Data.Id);
                    continue;
                }

                if (distance > DynamicAsteroidVisibilityRadiusMeters)
                    continue;

                // Add returns false for an id already sent, which prevents duplicate spawn
                // messages on later passes.
                if (session.DynamicAsteroidsSent.Add(record.Data.Id))
                    await SendDynamicAsteroidSpawned(endPoint, record);
            }
        }
    }
}
