/*
 * Handles the Game Master, moderator and admin requests that reach the UDP game server, plus a few
 * player requests for store listings and spawn triggers. Nearly every handler follows the same
 * path: look up the session by the sender's endpoint, require authentication, check a role floor,
 * check that the optional service it needs exists, call that service, and encode the answer with
 * PacketCodec under the matching NetMsgId back to the same endpoint. Role refusals set Denied,
 * while a missing service either produces an Error reply or no reply at all, depending on the
 * handler. The seed swap and the server settings handlers are the long ones: the first wipes and
 * regenerates world state in a fixed order, and the second combines a player limit, a restart
 * schedule and identity settings into a single answer.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Server.Services;

namespace VelteDor.Server.Net;

public partial class UdpGameServer
{
    /// <summary>
    /// Sends a store's listings to a player. Any authenticated session qualifies, with no role
    /// check.
    /// </summary>
    private async Task HandleStoreCatalogRequest(StoreCatalogRequest packet, IPEndPoint remoteEndPoint)
    {
        // A missing store service ends the request without any reply, so the client gets silence
        // rather than an error.
        if (_storePurchaseService is null)
            return;

        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        // An unknown endpoint or an unauthenticated session is dropped without a reply. Most
        // handlers below open with this same guard.
        if (session is null || !session.IsAuthenticated)
            return;

        // The catalog is fetched for the ServiceProviderId the client sent, and the reply goes
        // back to the endpoint that asked.
        StoreCatalogResponse response =
            await _storePurchaseService.GetCatalogAsync(packet.ServiceProviderId);
        byte[] responsePacket = PacketCodec.Encode(NetMsgId.StoreCatalogResponse, response);
        await _udpClient.SendAsync(responsePacket, responsePacket.Length, remoteEndPoint);
    }

    /// <summary>
    /// Relies on UserRole values rising with privilege, so every role above GameMaster passes as
    /// well.
    /// </summary>
    private static bool IsGameMasterOrAbove(PlayerSession session)
        => session.Role >= UserRole.GameMaster;

    /// <summary>
    /// Uses the same ordered comparison with Moderator as the floor. Only the item-give handler
    /// checks this one; the store, structure, drop-table and update handlers check the Game Master
    /// floor.
    /// </summary>
    private static bool IsModeratorOrAbove(PlayerSession session)
        => session.Role >= UserRole.Moderator;

    /// <summary>
    /// Puts an item into a storage for a Moderator or higher through the give service. Each stage
    /// writes a "[GmCreative]" console line, so a request that gets no reply can be traced by the
    /// last log line that appears.
    /// </summary>
    private async Task HandleGmCreativeGiveItem(GmCreativeGiveItemRequest packet, IPEndPoint remoteEndPoint)
    {
        Console.WriteLine($"[GmCreative] HandleGmCreativeGiveItem received: def={packet.DefinitionId} units={packet.Units} storage={packet.TargetStorageId} requestId={packet.RequestId} from={remoteEndPoint}");
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated)
        {
            // No response is sent on this path. Only the role check below answers the client with
            // a Denied packet.
            Console.WriteLine($"[GmCreative] Rejected — session={(session is null ? "null" : "not authenticated")}");
            return;
        }

        // Moderator+ (not GM+) may give items.
        if (!IsModeratorOrAbove(session))
        {
            Console.WriteLine($"[GmCreative] Denied — account {session.AccountId} role={session.Role} below Moderator.");
            GmCreativeGiveItemResponse denied = new GmCreativeGiveItemResponse { Denied = true, Error = "Moderator role required." };
            byte[] packetBytes2 = PacketCodec.Encode(NetMsgId.GmCreativeGiveItemResponse, denied);
            await _udpClient.SendAsync(packetBytes2, packetBytes2.Length, remoteEndPoint);
            return;
        }

        // This check comes after the role check. A permitted caller on a server without the give
        // service therefore gets no reply, only the console line.
        if (_gmCreativeGiveService is null)
        {
            Console.WriteLine("[GmCreative] _gmCreativeGiveService is null — DB not configured?");
            return;
        }

        // The give service receives the caller's own account id together with the client's
        // definition, unit count, target storage and RequestId. This handler validates none of
        // those values itself.
        GmCreativeGiveItemResponse response = await _gmCreativeGiveService.GiveItemAsync(
            session.AccountId, packet.DefinitionId, packet.Units, packet.TargetStorageId,
            packet.RequestId);
        Console.WriteLine($"[GmCreative] Result: success={response.Success} error='{response.Error}' storage={response.StorageId}");

        // The response is sent whatever its Success value, so a failure reaches the client with
        // the service's Error text.
        byte[] packetBytes = PacketCodec.Encode(NetMsgId.GmCreativeGiveItemResponse, response);
        await _udpClient.SendAsync(packetBytes, packetBytes.Length, remoteEndPoint);

        // The inventory push happens after the give response has been sent, so the client receives
        // the result first and the refreshed inventory second.
        if (response.Success)
        {
            // Push the refreshed inventory snapshot so the in-game inventory window
            // shows the new item without a manual refresh.
            await SendInventoryUpdateNew(session, remoteEndPoint);
        }
    }

    /// <summary>
    /// Shared sender for the catalog add and remove handlers, which both answer with the same
    /// message id.
    /// </summary>
    private async Task SendGmStoreMutateResponse(IPEndPoint ep, GmStoreCatalogMutateResponse response)
    {
        byte[] buffer = PacketCodec.Encode(NetMsgId.GmStoreCatalogMutateResponse, response);
        await _udpClient.SendAsync(buffer, buffer.Length, ep);
    }

    /// <summary>
    /// Returns the GM view of a store's catalog. The checks run in this order: an unauthenticated
    /// caller is ignored, a caller below Game Master gets a Denied reply, and a permitted caller
    /// gets silence when no store service exists.
    /// </summary>
    private async Task HandleGmStoreCatalogGet(GmStoreCatalogGetRequest packet, IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated)
            return;

        if (!IsGameMasterOrAbove(session))
        {
            GmStoreCatalogGetResponse deniedCatalog = new GmStoreCatalogGetResponse
            {
                Denied = true, Error = "Game Master role required."
            };
            byte[] deniedBytes = PacketCodec.Encode(NetMsgId.GmStoreCatalogGetResponse, deniedCatalog);
            await _udpClient.SendAsync(deniedBytes, deniedBytes.Length, remoteEndPoint);
            return;
        }

        if (_storePurchaseService is null)
            return;

        GmStoreCatalogGetResponse response =
            await _storePurchaseService.GetCatalogForGmAsync(packet.ServiceProviderId);
        byte[] buffer = PacketCodec.Encode(NetMsgId.GmStoreCatalogGetResponse, response);
        await _udpClient.SendAsync(buffer, buffer.Length, remoteEndPoint);
    }

    /// <summary>
    /// Adds a listing to a store. Unlike the catalog read, every outcome after the authentication
    /// guard produces a reply. That reply is Denied for a low role, or Success false with the
    /// provider id when the service is missing or throws.
    /// </summary>
    private async Task HandleGmStoreCatalogAdd(GmStoreCatalogAddRequest packet, IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated)
            return;

        if (!IsGameMasterOrAbove(session))
        {
            await SendGmStoreMutateResponse(remoteEndPoint, new GmStoreCatalogMutateResponse
            {
                Denied = true,
                Error = "Game Master role required."
            });
            return;
        }

        if (_storePurchaseService is null)
        {
            await SendGmStoreMutateResponse(remoteEndPoint, new GmStoreCatalogMutateResponse
            {
                Success = false,
                ServiceProviderId = packet.ServiceProviderId,
                Error = "Store service unavailable."
            });
            return;
        }

        try
        {
            // Price and units are passed through as received. Any range check belongs to the store
            // service and comes back in its response.
            GmStoreCatalogMutateResponse response = await _storePurchaseService.AddListingForGmAsync(
                packet.ServiceProviderId,
                packet.DefinitionId,
                packet.PriceCredits,
                packet.Units);
            await SendGmStoreMutateResponse(remoteEndPoint, response);
        }
        catch (Exception ex)
        {
            // The exception text goes only to the console. The client always receives the same
            // fixed message, so the real cause of a failed save has to be read from the server
            // log.
            Console.WriteLine($"[GM Store] Add failed: {ex.Message}");
            await SendGmStoreMutateResponse(remoteEndPoint, new GmStoreCatalogMutateResponse
            {
                Success = false,
                ServiceProviderId = packet.ServiceProviderId,
                Error = "Server error saving catalog. Check database permissions."
            });
        }
    }

    /// <summary>
    /// Mirrors the add handler, keyed by ServiceProviderId and DefinitionId only, with the same
    /// denial, unavailable and exception replies.
    /// </summary>
    private async Task HandleGmStoreCatalogRemove(GmStoreCatalogRemoveRequest packet, IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated)
            return;

        if (!IsGameMasterOrAbove(session))
        {
            await SendGmStoreMutateResponse(remoteEndPoint, new GmStoreCatalogMutateResponse
            {
                Denied = true,
                Error = "Game Master role required."
            });
            return;
        }

        if (_storePurchaseService is null)
        {
            await SendGmStoreMutateResponse(remoteEndPoint, new GmStoreCatalogMutateResponse
            {
                Success = false,
                ServiceProviderId = packet.ServiceProviderId,
                Error = "Store service unavailable."
            });
            return;
        }

        try
        {
            GmStoreCatalogMutateResponse response = await _storePurchaseService.RemoveListingForGmAsync(
                packet.ServiceProviderId,
                packet.DefinitionId);
            await SendGmStoreMutateResponse(remoteEndPoint, response);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GM Store] Remove failed: {ex.Message}");
            await SendGmStoreMutateResponse(remoteEndPoint, new GmStoreCatalogMutateResponse
            {
                Success = false,
                ServiceProviderId = packet.ServiceProviderId,
                Error = "Server error saving catalog. Check database permissions."
            });
        }
    }

    /// <summary>
    /// Spawns a structure from a prefab for a Game Master. The checks run in a fixed order, each
    /// ending the request with its own reply: role, prefab name, hit points, the optional
    /// drop-table assignment, and only then the spawn itself.
    /// </summary>
    private async Task HandleGmStructureSpawn(GmStructureSpawnRequest packet, IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated)
            return;

        if (!IsGameMasterOrAbove(session))
        {
            await SendGmStructureSpawnResponse(remoteEndPoint, new GmStructureSpawnResponse
            {
                Denied = true,
                Error = "Game Master role required."
            });
            return;
        }

        // A null, empty or whitespace-only prefab name is refused before any drop-table work
        // starts.
        if (string.IsNullOrWhiteSpace(packet.PrefabName))
        {
            await SendGmStructureSpawnResponse(remoteEndPoint, new GmStructureSpawnResponse
            {
                Success = false,
                Error = "Prefab name is required."
            });
            return;
        }

        // Zero and negative HP are refused. For example, 0.5 passes and -1 fails.
        if (packet.StructureHp <= 0f)
        {
            await SendGmStructureSpawnResponse(remoteEndPoint, new GmStructureSpawnResponse
            {
                Success = false,
                Error = "Structure HP must be greater than 0."
            });
            return;
        }

        // A drop table is involved only when DropTableId has non-whitespace text. Otherwise no
        // assignment is made and the flow goes straight to the spawn.
        if (!string.IsNullOrWhiteSpace(packet.DropTableId))
        {
            if (_gmDropDestructionAdminService is null)
            {
                await SendGmStructureSpawnResponse(remoteEndPoint, new GmStructureSpawnResponse
                {
                    Success = false,
                    Error = "Drop table admin unavailable."
                });
                return;
            }

            (bool assignOk, string assignError) = await _gmDropDestructionAdminService
                .UpsertStructureDropTableAsync(packet.PrefabName, packet.DropTableId);
            // The assignment is stored against the prefab name before the spawn runs, so it stays
            // stored even if SpawnStructure later returns null. A failed assignment replies with
            // the service's own error text, or a generic one when that text is empty.
            if (!assignOk)
            {
                await SendGmStructureSpawnResponse(remoteEndPoint, new GmStructureSpawnResponse
                {
                    Success = false,
                    Error = string.IsNullOrEmpty(assignError)
                        ? "Failed to assign drop table."
                        : assignError
                });
                return;
            }

            // Reloading right after the upsert means the loaded drop tables already contain the
            // new assignment by the time the structure exists.
            await ReloadDropTablesCacheAsync();
        }

        // The structure is recorded against the caller's player id, current sector, account id and
        // player name. A null record is the only failure signal checked here.
        GmStructureRecord? record = _spawnManager.SpawnStructure(
            packet,
            session.PlayerId,
            session.CurrentSectorId,
            session.AccountId,
            session.PlayerName);

        if (record is null)
        {
            await SendGmStructureSpawnResponse(remoteEndPoint, new GmStructureSpawnResponse
            {
                Success = false,
                Error = "Failed to spawn structure."
            });
            return;
        }

        // On success the client receives the new EntityId, which is the id that
        // HandleGmStructureDespawn expects.
        await SendGmStructureSpawnResponse(remoteEndPoint, new GmStructureSpawnResponse
        {
            Success = true,
            EntityId = record.EntityId
        });
    }

    /// <summary>
    /// Removes a GM-spawned structure by its entity id, using the same role floor as the spawn.
    /// </summary>
    private async Task HandleGmStructureDespawn(GmStructureDespawnRequest packet, IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated)
            return;

        if (!IsGameMasterOrAbove(session))
        {
            await SendGmStructureDespawnResponse(remoteEndPoint, new GmStructureDespawnResponse
            {
                Denied = true,
                Error = "Game Master role required."
            });
            return;
        }

        // An id of zero or below is refused without consulting the registry.
        if (packet.EntityId <= 0)
        {
            await SendGmStructureDespawnResponse(remoteEndPoint, new GmStructureDespawnResponse
            {
                Success = false,
                Error = "Invalid entity id."
            });
            return;
        }

        // A false result from TryRemove covers both an unknown id and an id that was already
        // removed, and both share one error text. On success Error is an empty string, not null.
        bool ok = _gmStructureRegistry.TryRemove(packet.EntityId);
        await SendGmStructureDespawnResponse(remoteEndPoint, new GmStructureDespawnResponse
        {
            Success = ok,
            Error = ok ? string.Empty : "Structure not found or already removed."
        });
    }

    /// <summary>
    /// Each response type has its own sender because each goes out under its own NetMsgId. The
    /// generic SendGmPacket further down does the same job with the id passed in.
    /// </summary>
    private async Task SendGmStructureSpawnResponse(IPEndPoint ep, GmStructureSpawnResponse response)
    {
        byte[] buffer = PacketCodec.Encode(NetMsgId.GmStructureSpawnResponse, response);
        await _udpClient.SendAsync(buffer, buffer.Length, ep);
    }

    private async Task SendGmStructureDespawnResponse(IPEndPoint ep, GmStructureDespawnResponse response)
    {
        byte[] buffer = PacketCodec.Encode(NetMsgId.GmStructureDespawnResponse, response);
        await _udpClient.SendAsync(buffer, buffer.Length, ep);
    }

    private async Task SendGmCheatsResponse(IPEndPoint ep, GmCheatsResponse response)
    {
        byte[] buffer = PacketCodec.Encode(NetMsgId.GmCheatsResponse, response);
        await _udpClient.SendAsync(buffer, buffer.Length, ep);
    }

    /// <summary>
    /// Reports the installed build, update channel, pending and applied SQL lists, and whether a
    /// newer version exists. Unlike the handlers above, a missing or unauthenticated session gets
    /// an explicit Denied reply instead of silence.
    /// </summary>
    private async Task HandleGmUpdateStatus(IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated)
        {
            await SendGmUpdateStatusResponse(remoteEndPoint, new GmUpdateStatusResponse
            {
                Denied = true, Error = "Not connected to game session.",
            });
            return;
        }

        if (!IsGameMasterOrAbove(session))
        {
            await SendGmUpdateStatusResponse(remoteEndPoint, new GmUpdateStatusResponse
            {
                Denied = true, Error = "Game Master role required.",
            });
            return;
        }

        var (version, built) = _updateStatus.ReadInstalledVersion();
        // The latest version is fetched after the installed one is read. The check's error text is
        // passed to the client unchanged.
        var (latest, updateCheckError) = await _updateStatus.GetLatestVersionAsync();
        // An update is flagged only when both version strings are non-empty and differ, ignoring
        // case. For example, "1.4.0" against "1.4.1" flags one, "1.4.0" against "1.4.0" does not,
        // and an empty latest version never does.
        bool updateAvailable = version.Length > 0 && latest.Length > 0
            && !string.Equals(version, latest, StringComparison.OrdinalIgnoreCase);
        await SendGmUpdateStatusResponse(remoteEndPoint, new GmUpdateStatusResponse
        {
            Version = version, Built = built, Channel = _updateStatus.Channel,
            PendingSql = _updateStatus.ReadPendingSql(),
            AppliedSql = _updateStatus.ReadAppliedSql(25),
            LatestVersion = latest, UpdateAvailable = updateAvailable,
            UpdateCheckError = updateCheckError,
        });
    }

    private async Task SendGmUpdateStatusResponse(IPEndPoint ep, GmUpdateStatusResponse response)
    {
        byte[] buffer = PacketCodec.Encode(NetMsgId.GmUpdateStatusResponse, response);
        await _udpClient.SendAsync(buffer, buffer.Length, ep);
    }

    /// <summary>
    /// Deletes every stored world change through the world change store. Each early exit answers
    /// with Success false and a message, so the caller always receives a result.
    /// </summary>
    private async Task HandleGmResetWorld(IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated)
        {
            await SendGmResetWorldResult(remoteEndPoint, new GmResetWorldResult
            {
                Success = false, Message = "Not connected to game session.",
            });
            return;
        }

        if (!IsGameMasterOrAbove(session))
        {
            await SendGmResetWorldResult(remoteEndPoint, new GmResetWorldResult
            {
                Success = false, Message = "Game Master role required.",
            });
            return;
        }

        if (_worldChangeStore is null)
        {
            await SendGmResetWorldResult(remoteEndPoint, new GmResetWorldResult
            {
                Success = false, Message = "This server has no world change store configured.",
            });
            return;
        }

        // The returned count feeds both CellsReset and the message. For example, 3 deletions read
        // "Reset 3 cell(s)." and none reads "Reset 0 cell(s).", with Success still true.
        int deleted = await _worldChangeStore.DeleteAllAsync();
        await SendGmResetWorldResult(remoteEndPoint, new GmResetWorldResult
        {
            Success = true, CellsReset = deleted,
            Message = $"Reset {deleted} cell(s).",
        });
    }

    private async Task SendGmResetWorldResult(IPEndPoint ep, GmResetWorldResult result)
    {
        byte[] buffer = PacketCodec.Encode(NetMsgId.GmResetWorldResult, result);
        await _udpClient.SendAsync(buffer, buffer.Length, ep);
    }

    /// <summary>
    /// Builds a fresh <see cref="World.SpawnPointService"/> for <paramref name="sectorSeed"/>.
    /// The active-players delegate snapshots <c>_sessions</c> on every call, so it stays
    /// correct however often the new service is used afterwards.
    /// </summary>
    private World.SpawnPointService BuildSpawnPointService(int sectorSeed) =>
        new World.SpawnPointService(
            World.WorldService.For(VelteDor.Shared.World.RockIdBridge
                .UniverseSeedFromSectorSeed(sectorSeed)),
            () =>
            {
                // A fresh list is built on each call. Only sessions that are ready contribute a
                // position, so authenticated players who are not yet ready do not count as active
                // players.
                System.Collections.Generic.List<VelteDor.Shared.World.WorldPos> positions = new();
                foreach ((System.Net.IPEndPoint _, PlayerSession sess) in _sessions.GetAll())
                    if (sess.IsReady)
                        positions.Add(sess.WorldPosition);
                return positions;
            });

    /// <summary>
    /// Replaces the universe seed and wipes the state built from the old one. Only a Game Master or
    /// above may do this, and every step after the role check assumes the caller's session stays
    /// valid throughout.
    /// </summary>
    private async Task HandleGmSetSeed(GmSetSeedRequest request, IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated)
        {
            await SendGmSetSeedResult(remoteEndPoint, new GmSetSeedResult
            {
                Success = false, Message = "Not connected to game session.",
            });
            return;
        }

        if (!IsGameMasterOrAbove(session))
        {
            await SendGmSetSeedResult(remoteEndPoint, new GmSetSeedResult
            {
                Success = false, Message = "Game Master role required.",
            });
            return;
        }

        // unchecked stops the conversion from throwing when the requested value lies outside the
        // int range, so an out-of-range value becomes a wrapped int seed instead of failing the
        // request.
        int newSeed = unchecked((int)request.NewUniverseSeed);

        // The admin's own session is flagged for the duration of the seed swap; the admin
        // stays logged in and keeps their save, while every other player is disconnected.
        session.GmCheats |= GmCheatFlags.SeedSwapping;
        // The try starts right after the flag is set, so any failure below still reaches the
        // finally that clears it. An exception leaves the method without sending any result to the
        // caller.
        try
        {
            // The seed and the spawn point service built from it change together under
            // _reseedLock. Code that reads both under the same lock therefore never sees a new
            // seed paired with the old service.
            lock (_reseedLock)
            {
                _sectorSeed = newSeed;
                _spawnPoints = BuildSpawnPointService(newSeed);
            }

            // The seed is persisted twice, to the launcher's config.json and through
            // SeedPersistence. The first call catches its own failures, so a broken config file
            // does not stop the wipe.
            PersistSeedToLauncherConfig(newSeed);
            SeedPersistence.Save(newSeed);

            // The universe seed is derived from the sector seed in the same way as in
            // BuildSpawnPointService, so the station found below belongs to the same world as the
            // new spawn service.
            ulong effectiveUniverseSeed =
                VelteDor.Shared.World.RockIdBridge.UniverseSeedFromSectorSeed(newSeed);

            // Harvest state, dynamic asteroids, loot boxes, GM structures and entities, seeded
            // system keys and the planet field cache are all emptied before the station is placed.
            // The harvest service is optional and is skipped when absent.
            _asteroidHarvestService?.ClearAll();
            _dynamicAsteroids.ClearAll();
            _spawnManager.LootBoxes.ClearAll();
            await _gmStructureRegistry.ClearAllAsync();
            await _gmSpawnedEntityRegistry.ClearAllAsync();
            _seededSystemKeys.Clear();
            _pendingSystemSeeds.Clear();
            World.PlanetFieldCache.Clear();

            // Stored world changes are deleted as well when a store exists, matching what
            // HandleGmResetWorld does.
            if (_worldChangeStore is not null)
                await _worldChangeStore.DeleteAllAsync();

            VelteDor.Shared.World.WorldPos station =
                VelteDor.Shared.World.UniverseGenerator.GetStationLocation(effectiveUniverseSeed);
            // The home station row and its safe zone move with the seed, so services answer at
            // the new station and no longer at the old one.
            if (_dbFactory is not null)
                await ItemDefinitionSeeder.SeedEssentialsAsync(_dbFactory, station);
            // The safe zone centers are cleared and given only the new station, so the old station
            // position stops being a safe zone.
            VelteDor.Shared.Combat.CombatSafeZone.ClearCenters();
            VelteDor.Shared.Combat.CombatSafeZone.AddCenter(station);

            // Every save except those belonging to the caller's account is deleted. The count
            // stays 0 when no repository exists, and it is reported back in the result.
            int savesDeleted = 0;
            if (_playerStateRepository is not null)
                savesDeleted = await _playerStateRepository.DeleteAllSavesExceptAsync(session.AccountId);

            // Cities are reseeded after the saves are gone and after the new station exists.
            if (_playerCityService is not null)
                await _playerCityService.ReseedCitiesAsync();

            // Players are kicked last, once the new world is in place. The loop walks a List copy
            // of the sessions, so the session collection can change during KickPlayer without
            // disturbing the enumeration. Matching is by AccountId, so every session of the
            // caller's account is spared, not only the one that sent the request.
            int playersKicked = 0;
            foreach ((System.Net.IPEndPoint ep, PlayerSession other) in System.Linq.Enumerable.ToList(_sessions.GetAll()))
            {
                if (other.AccountId == session.AccountId)
                    continue; // the admin doing this — stay logged in, just in the new world
                KickPlayer(other, ep, "Server wipe");
                playersKicked++;
            }

            // The result carries the station's six coordinate fields along with both counts. For
            // example: "New world generated. 4 save(s) deleted, 2 player(s) disconnected."
            await SendGmSetSeedResult(remoteEndPoint, new GmSetSeedResult
            {
                Success = true,
                Message = $"New world generated. {savesDeleted} save(s) deleted, {playersKicked} player(s) disconnected.",
                StationCx = station.Cx, StationCy = station.Cy, StationCz = station.Cz,
                StationOx = station.Ox, StationOy = station.Oy, StationOz = station.Oz,
                PlayersKicked = playersKicked,
                SavesDeleted = savesDeleted,
            });
        }
        finally
        {
            // Released regardless of how the swap above ended.
            session.GmCheats &= ~GmCheatFlags.SeedSwapping;
        }
    }

    private async Task SendGmSetSeedResult(IPEndPoint ep, GmSetSeedResult result)
    {
        byte[] buffer = PacketCodec.Encode(NetMsgId.GmSetSeedResult, result);
        await _udpClient.SendAsync(buffer, buffer.Length, ep);
    }

    /// <summary>
    /// Best-effort: rewrite the <c>"seed"</c> field of the launcher's <c>config.json</c>
    /// (one directory above the server) to the new seed. A missing file is skipped; any
    /// other failure is logged and ignored.
    /// </summary>
    private void PersistSeedToLauncherConfig(int newSectorSeed)
    {
        try
        {
            // The path resolves to config.json in the parent of AppContext.BaseDirectory. A server
            // placed elsewhere simply finds no file and returns.
            string configPath = Path.Combine(AppContext.BaseDirectory, "..", "config.json");
            if (!File.Exists(configPath))
                return;

            // A root that is not a JSON object, such as an array, makes the cast yield null, and
            // the file is left untouched. Text that cannot be parsed throws and ends in the catch.
            var node = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(configPath))
                as System.Text.Json.Nodes.JsonObject;
            if (node is null)
                return;

            // Only "seed" is set, and it is added when absent. The whole file is then rewritten
            // indented, so its earlier formatting is not kept.
            node["seed"] = newSectorSeed;
            File.WriteAllText(configPath,
                node.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GmSetSeed] Could not persist new seed to config.json: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads or changes this server's own operator-only settings. A request that carries
    /// the Apply flag and a non-negative <c>MaxPlayers</c> first tries to change the player
    /// limit, then the restart schedule, and then the identity settings. A request that
    /// carries no Apply flag is a plain read that changes nothing.
    /// </summary>
    private async Task HandleGmServerSettings(GmServerSettingsRequest packet, IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated)
        {
            await SendGmServerSettingsResponse(remoteEndPoint, new GmServerSettingsResponse
            {
                Denied = true, Error = "Not connected to game session."
            });
            return;
        }

        // This is the only handler here that requires Admin rather than Game Master, relying on
        // the same rising order of UserRole values.
        if (session.Role < UserRole.Admin)
        {
            await SendGmServerSettingsResponse(remoteEndPoint, new GmServerSettingsResponse
            {
                Denied = true, Error = "Admin role required."
            });
            return;
        }

        // outcome collects refusals from the limit and restart steps and becomes the Error of
        // whichever response is sent. An empty outcome means both steps succeeded or were skipped.
        string outcome = string.Empty;

        // The limit comes first; a refusal is reported through the outcome rather than
        // rejecting the whole request.
        if (packet.Apply && packet.MaxPlayers >= 0 && Capacity is not null)
        {
            // As an out parameter, outcome is assigned whether or not the change succeeds, and
            // only a success writes the log line. A MaxPlayers of -1 skips this step and leaves
            // the limit as it is.
            if (Capacity.TrySetMaxPlayers(packet.MaxPlayers, out outcome))
                Console.WriteLine($"[Capacity] {session.PlayerName} set the player limit: {Capacity.Describe()}.");
        }

        // The restart schedule rides the same request. Its outcome is appended rather than
        // reported by itself, so the answer sent back covers the whole request.
        if (packet.Apply && IdentitySettings is not null)
        {
            // ApplyRestartSchedule dereferences IdentitySettings with the null-forgiving operator,
            // so it must only be called behind this null check.
            string restartOutcome = ApplyRestartSchedule(packet.RestartTimeLocal, packet.RestartTimeZoneId);
            // For example, a refused limit and a refused restart time are joined with one space
            // into a single outcome. If only one of them fails, its text stands alone.
            if (!string.IsNullOrEmpty(restartOutcome))
                outcome = string.IsNullOrEmpty(outcome) ? restartOutcome : outcome + " " + restartOutcome;
        }

        // AdminSettings and IdentitySettings are separate properties. The restart schedule may
        // already be saved above even when this branch replies with Available false.
        VelteDor.Auth.Configuration.ServerIdentitySettings? settings = AdminSettings;
        if (settings is null)
        {
            // The identity settings cannot be changed from here; report any earlier outcome
            // instead of the generic refusal.
            await SendGmServerSettingsResponse(remoteEndPoint, new GmServerSettingsResponse
            {
                Available = false,
                Error = string.IsNullOrEmpty(outcome)
                    ? "This server is managed by its launcher window, so its settings cannot be changed from here."
                    : outcome,
                Capacity = DescribeCapacity(),
                MaxPlayers = Capacity?.AdvertisedMax ?? 0,
                CanChooseLimit = Capacity?.CanChooseLimit ?? false,
                RestartTimeLocal = IdentitySettings?.RestartTimeLocal ?? string.Empty,
                RestartTimeZoneId = IdentitySettings?.RestartTimeZoneId ?? string.Empty
            });
            return;
        }

        string detail = outcome;
        if (packet.Apply)
        {
            // The name is trimmed and capped at 60 characters, so a 75-character name keeps its
            // first 60. A blank name is stored as null rather than as an empty string.
            string name = (packet.Name ?? string.Empty).Trim();
            if (name.Length > 60) name = name.Substring(0, 60);
            settings.Name = name.Length == 0 ? null : name;
            // The raw tag text is split by ParseTags. BuildServerSettingsSnapshot later joins the
            // stored tags back with ", ".
            settings.Tags = VelteDor.Auth.Configuration.ServerIdentitySettings.ParseTags(packet.Tags);
            settings.Published = packet.Published;
            settings.Register = packet.Register;
            settings.GatesOpen = packet.GatesOpen;

            string publicUrl = (packet.PublicUrl ?? string.Empty).Trim();
            settings.PublicUrl = publicUrl.Length == 0 ? null : publicUrl;

            // All identity fields are saved in a single Save call before any registrar work, so
            // the saved values stand even if updating the server list then fails.
            settings.Save();

            Console.WriteLine(
                $"[ServerSettings] {session.PlayerName} set name=\"{settings.Name}\" " +
                $"published={settings.Published} register={settings.Register}");

            // Apply right away rather than waiting for the next scheduled heartbeat.
            if (AdminRegistrar is not null)
            {
                // No cancellation is passed in, so the reply waits for ApplySettingsAsync to
                // finish.
                bool registered = await AdminRegistrar.ApplySettingsAsync(System.Threading.CancellationToken.None);
                // If registration is wanted but has not happened yet, wake the registrar
                // and wait briefly for it to finish.
                if (!registered && settings.Register && !AdminRegistrar.IsRegistered)
                {
                    AdminRegistrar.Wake();
                    // The wait is bounded to 12 polls of 250 ms, three seconds at most, and ends
                    // early as soon as IsRegistered turns true.
                    for (int attempt = 0; attempt < 12 && !AdminRegistrar.IsRegistered; attempt++)
                        await Task.Delay(250);
                    registered = AdminRegistrar.IsRegistered;
                }

                // detail picks one of three messages: registered, still waiting because
                // registration is wanted, or not registered by choice.
                detail = registered
                    ? "Saved, and the server list has been updated."
                    : settings.Register
                        ? "Saved. Still waiting for the join code service - this will finish on its own."
                        : "Saved. This server is not registered, so nothing was sent to the server list.";
            }
            else
            {
                detail = "Saved.";
            }
        }

        // A recheck runs after any save and its text replaces the saved message. It also runs when
        // Apply is false, so a plain read can ask for a recheck.
        if (packet.Recheck && AdminRegistrar is not null)
        {
            (_, string recheckDetail) = await AdminRegistrar.RecheckAsync(System.Threading.CancellationToken.None);
            detail = recheckDetail;
        }

        // A refused limit or restart time travels as the error beside the saved message, so the
        // answer covers the whole request.
        GmServerSettingsResponse response = BuildServerSettingsSnapshot(detail);
        // Error is assigned after the snapshot is built, so a refused limit or restart time
        // travels beside a successful save message. An empty outcome leaves Error empty.
        response.Error = outcome;
        await SendGmServerSettingsResponse(remoteEndPoint, response);
    }

    /// <summary>
    /// Reads current state into a reply and changes nothing. Address repeats PublicUrl, and
    /// GatesOpen defaults to true when no settings exist, while the other flags default to false.
    /// </summary>
    private GmServerSettingsResponse BuildServerSettingsSnapshot(string detail)
    {
        VelteDor.Auth.Configuration.ServerIdentitySettings? settings = AdminSettings;
        VelteDor.Server.Services.RendezvousState? rendezvous = AdminRendezvousState;
        return new GmServerSettingsResponse
        {
            Available = settings is not null,
            Name = settings?.Name ?? string.Empty,
            Tags = settings is null ? string.Empty : string.Join(", ", settings.Tags),
            Published = settings?.Published ?? false,
            Register = settings?.Register ?? false,
            PublicUrl = settings?.PublicUrl ?? string.Empty,
            JoinCode = rendezvous?.JoinCode ?? string.Empty,
            Address = settings?.PublicUrl ?? string.Empty,
            GatewayPort = settings?.GatewayPort ?? 0,
            Registered = AdminRegistrar?.IsRegistered ?? false,
            ConnectionDetail = detail ?? string.Empty,
            GatesOpen = settings?.GatesOpen ?? true,
            Capacity = DescribeCapacity(),
            MaxPlayers = Capacity?.AdvertisedMax ?? 0,
            CanChooseLimit = Capacity?.CanChooseLimit ?? false,
            RestartTimeLocal = IdentitySettings?.RestartTimeLocal ?? string.Empty,
            RestartTimeZoneId = IdentitySettings?.RestartTimeZoneId ?? string.Empty
        };
    }

    /// <summary>
    /// Stores the daily restart time for this server; an empty time clears the schedule.
    /// An unknown time zone is refused here rather than at the next restart.
    /// </summary>
    private string ApplyRestartSchedule(string? timeLocal, string? timeZoneId)
    {
        string local = (timeLocal ?? string.Empty).Trim();
        // An empty or whitespace time clears both the time and the zone, saves, and returns no
        // message, so nothing is appended to the caller's outcome.
        if (local.Length == 0)
        {
            IdentitySettings!.RestartTimeLocal = null;
            IdentitySettings!.RestartTimeZoneId = null;
            IdentitySettings!.Save();
            return string.Empty;
        }

        // "07:30" passes. "5" parses as five days and "1.02:00" as 26 hours, and the one-day bound
        // refuses both; "-01:00" is refused as negative. Nothing is saved on a refusal.
        if (!TimeSpan.TryParse(local, out TimeSpan at) || at < TimeSpan.Zero || at >= TimeSpan.FromDays(1))
            return "Restart time must be HH:mm, between 00:00 and 23:59.";

        // A blank zone is allowed and stored as null. A named zone must exist on this machine, and
        // any exception from the lookup becomes the returned message, with nothing saved.
        string zone = (timeZoneId ?? string.Empty).Trim();
        if (zone.Length > 0)
        {
            try { TimeZoneInfo.FindSystemTimeZoneById(zone); }
            catch (Exception) { return $"'{zone}' is not a time zone this machine recognises."; }
        }

        IdentitySettings!.RestartTimeLocal = local;
        IdentitySettings!.RestartTimeZoneId = zone.Length == 0 ? null : zone;
        IdentitySettings!.Save();
        return string.Empty;
    }

    /// <summary>What gets shown back to an operator: the count and the current limit.</summary>
    private string DescribeCapacity()
    {
        // Returns empty when no capacity component exists. Otherwise the text is the connected
        // count followed by Capacity.Describe(), for example "5 connected - " and then that
        // description.
        if (Capacity is null)
            return string.Empty;
        return $"{CurrentPlayerCount} connected - {Capacity.Describe()}";
    }

    /// <summary>Re-reads the drop tables so a GM edit takes effect on the next roll.</summary>
    private async Task ReloadDropTablesCacheAsync()
    {
        // Does nothing when no drop table manager exists. Callers that must report this case, such
        // as the reload request handler, check the manager themselves.
        if (_dropTableManager is not null)
            await _dropTableManager.HotReloadAsync();
    }

    /// <summary>
    /// Generic sender used by the drop-table, template, entity and trigger handlers, with the
    /// message id supplied by the caller.
    /// </summary>
    private async Task SendGmPacket<T>(IPEndPoint ep, NetMsgId id, T response)
    {
        byte[] buffer = PacketCodec.Encode(id, response);
        await _udpClient.SendAsync(buffer, buffer.Length, ep);
    }

    private async Task HandleDropTablesReloadRequest(DropTablesReloadRequest packet, IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated)
            return;

        // RequestId is echoed so the client can match this reply to its request. A low role or a
        // missing manager is reported only through Message: Denied is not set and Success is left
        // unset.
        var response = new DropTablesReloadResponse { RequestId = packet.RequestId };
        if (!IsGameMasterOrAbove(session))
            response.Message = "Game Master role required.";
        else if (_dropTableManager is null)
            response.Message = "Drop tables unavailable.";
        else
        {
            await ReloadDropTablesCacheAsync();
            response.Success = true;
            // TableCount is read after the reload, so with 12 tables the message reads "Reloaded
            // 12 drop tables."
            response.TableCount = _dropTableManager.TableCount;
            response.Message = $"Reloaded {response.TableCount} drop tables.";
        }
        await SendGmPacket(remoteEndPoint, NetMsgId.DropTablesReloadResponse, response);
    }

    private async Task HandleGmDropTablesGet(GmDropTablesGetRequest packet, IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated)
            return;

        // The same three-way choice as in the save and delete handlers, written as one conditional
        // expression: Denied for a low role, an Error without Denied when the admin service is
        // missing, otherwise the service's own answer.
        GmDropTablesGetResponse response = !IsGameMasterOrAbove(session)
            ? new GmDropTablesGetResponse { Denied = true, Error = "Game Master role required." }
            : _gmDropDestructionAdminService is null
                ? new GmDropTablesGetResponse { Error = "Drop table admin unavailable." }
                : await _gmDropDestructionAdminService.GetDropTablesAsync();
        await SendGmPacket(remoteEndPoint, NetMsgId.GmDropTablesGetResponse, response);
    }

    private async Task HandleGmDropTableSave(GmDropTableSaveRequest packet, IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated)
            return;

        GmDropTableSaveResponse response;
        if (!IsGameMasterOrAbove(session))
            response = new GmDropTableSaveResponse { Denied = true, Error = "Game Master role required." };
        else if (_gmDropDestructionAdminService is null)
            response = new GmDropTableSaveResponse { Error = "Drop table admin unavailable." };
        else
        {
            // The cache is reloaded only on success, so after a failed save the loaded tables stay
            // exactly as they were.
            response = await _gmDropDestructionAdminService.SaveDropTableAsync(packet.Table);
            if (response.Success)
                await ReloadDropTablesCacheAsync();
        }
        await SendGmPacket(remoteEndPoint, NetMsgId.GmDropTableSaveResponse, response);
    }

    private async Task HandleGmDropTableDelete(GmDropTableDeleteRequest packet, IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated)
            return;

        GmDropTableDeleteResponse response;
        if (!IsGameMasterOrAbove(session))
            response = new GmDropTableDeleteResponse { Denied = true, Error = "Game Master role required." };
        else if (_gmDropDestructionAdminService is null)
            response = new GmDropTableDeleteResponse { Error = "Drop table admin unavailable." };
        else
        {
            // Deleting follows the same rule as saving: a failed delete leaves the loaded tables
            // unchanged.
            response = await _gmDropDestructionAdminService.DeleteDropTableAsync(packet.DropTableId);
            if (response.Success)
                await ReloadDropTablesCacheAsync();
        }
        await SendGmPacket(remoteEndPoint, NetMsgId.GmDropTableDeleteResponse, response);
    }

    private async Task HandleGmEntityTemplatesGet(GmEntityTemplatesGetRequest packet, IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated)
            return;

        GmEntityTemplatesGetResponse response = !IsGameMasterOrAbove(session)
            ? new GmEntityTemplatesGetResponse { Denied = true, Error = "Game Master role required." }
            : _gmDropDestructionAdminService is null
                ? new GmEntityTemplatesGetResponse { Error = "Entity template admin unavailable." }
                : await _gmDropDestructionAdminService.GetEntityTemplatesAsync();
        await SendGmPacket(remoteEndPoint, NetMsgId.GmEntityTemplatesGetResponse, response);
    }

    private async Task HandleGmEntityTemplateSave(GmEntityTemplateSaveRequest packet, IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated)
            return;

        GmEntityTemplateSaveResponse response;
        if (!IsGameMasterOrAbove(session))
            response = new GmEntityTemplateSaveResponse { Denied = true, Error = "Game Master role required." };
        else if (_gmDropDestructionAdminService is null)
            response = new GmEntityTemplateSaveResponse { Error = "Entity template admin unavailable." };
        else
        {
            // Saving an entity template also reloads the drop table cache, as the drop-table edits
            // do.
            response = await _gmDropDestructionAdminService.SaveEntityTemplateAsync(packet.Template);
            if (response.Success)
                await ReloadDropTablesCacheAsync();
        }
        await SendGmPacket(remoteEndPoint, NetMsgId.GmEntityTemplateSaveResponse, response);
    }

    private async Task HandleGmEntityTemplateDelete(GmEntityTemplateDeleteRequest packet, IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated)
            return;

        GmEntityTemplateDeleteResponse response;
        if (!IsGameMasterOrAbove(session))
            response = new GmEntityTemplateDeleteResponse { Denied = true, Error = "Game Master role required." };
        else if (_gmDropDestructionAdminService is null)
            response = new GmEntityTemplateDeleteResponse { Error = "Entity template admin unavailable." };
        else
        {
            response = await _gmDropDestructionAdminService.DeleteEntityTemplateAsync(packet.EntityId);
            if (response.Success)
                await ReloadDropTablesCacheAsync();
        }
        await SendGmPacket(remoteEndPoint, NetMsgId.GmEntityTemplateDeleteResponse, response);
    }

    /// <summary>
    /// Spawns an entity from a stored template into the caller's current sector. Every outcome
    /// after the authentication guard is answered with one GmEntitySpawnResponse.
    /// </summary>
    private async Task HandleGmEntitySpawn(GmEntitySpawnRequest packet, IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated)
            return;

        var response = new GmEntitySpawnResponse();
        if (!IsGameMasterOrAbove(session))
        {
            response.Denied = true;
            response.Error = "Game Master role required.";
        }
        else if (_gmDropDestructionAdminService is null)
            response.Error = "Entity template admin unavailable.";
        else
        {
            (EntityTemplateDto? template, string error) =
                await _gmDropDestructionAdminService.TryGetEntityTemplateAsync(packet.TemplateId);
            // When the template lookup fails, the spawn is skipped and the service's lookup error
            // is the one reported.
            GmSpawnedEntityRecord? record = template is null
                ? null
                : _spawnManager.SpawnEntity(packet, template, session.PlayerId, session.CurrentSectorId);
            if (record is null)
                response.Error = template is null ? error : "Entity could not be spawned.";
            else
            {
                response.Success = true;
                response.EntityId = record.EntityId;
                // Ship visuals are broadcast to the spawn's sector before the spawn response is
                // sent to the caller.
                BroadcastShipVisualsInSector(record.SectorId, record.EntityId, record.ShipDna);
            }
        }
        await SendGmPacket(remoteEndPoint, NetMsgId.GmEntitySpawnResponse, response);
    }

    /// <summary>
    /// Passes a client-reported trigger to the game event service. It requires a ready session
    /// instead of a role, and it is dropped silently when the session or the service is missing.
    /// </summary>
    private async Task HandleSpawnTriggerFired(SpawnTriggerFiredRequest packet, IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsReady || _gameEventService is null)
            return;

        SpawnTriggerFiredResponse response = await _gameEventService.HandleClientTriggerAsync(session, packet);
        await SendGmPacket(remoteEndPoint, NetMsgId.SpawnTriggerFiredResponse, response);
    }

    private async Task HandleSpawnTriggerCatalogGet(SpawnTriggerCatalogGetRequest packet, IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated)
            return;

        // Lists the available spawn triggers for a Game Master. The catalog is built synchronously
        // by BuildCatalog, with no await.
        var response = new SpawnTriggerCatalogGetResponse();
        if (!IsGameMasterOrAbove(session))
        {
            response.Denied = true;
            response.Error = "Game Master role required.";
        }
        else if (_gameEventService is null)
            response.Error = "Game events unavailable.";
        else
            response.Triggers = _gameEventService.BuildCatalog();
        await SendGmPacket(remoteEndPoint, NetMsgId.SpawnTriggerCatalogGetResponse, response);
    }
}
