/*
 * Serves per-cell world-change subscriptions, dynamic asteroid spawn and removal notices, docking
 * with asteroid spins, crafting and research requests, and storage purchases for the UDP game
 * server. Packet handlers look up the PlayerSession by endpoint and return without a reply when
 * none exists. Cell subscriptions live in each session's SubscribedCells set, which every reader
 * and writer in this class locks; the change store's events drive BroadcastWorldChange and
 * BroadcastWorldCellReset, and a resync request re-adds the cell and sends its full state.
 * Asteroid removals go only to sessions whose DynamicAsteroidsSent records the spawn. Spin notices
 * are stamped per session in AsteroidSpinsSentUtc, so the periodic tick resends them at most once
 * per ten seconds. Successful research, crafting and storage purchases are followed by an
 * inventory refresh to the requester.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using VelteDor.Data.Entities;
using VelteDor.Server.Services;
using VelteDor.Server.World;
using VelteDor.Shared;
using VelteDor.Shared.Combat;
using VelteDor.Shared.Items;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.World;

namespace VelteDor.Server.Net;

public partial class UdpGameServer : IDisposable
{
    private void HandleWorldCellUnsubscribe(
        WorldCellUnsubscribe packet,
        IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        // A null CellKeys array counts as nothing to remove, so the request is dropped with no
        // reply; no readiness or authentication check is made here.
        if (session is null || packet.CellKeys is null)
        {
            return;
        }

        // The lock matches the one taken by resync and by both broadcasts, so removals cannot
        // interleave with a broadcast's Contains check.
        lock (session.SubscribedCells)
        {
            for (int index = 0; index < packet.CellKeys.Length; index++)
            {
                session.SubscribedCells.Remove(packet.CellKeys[index]);
            }
        }
    }
    
    private async Task HandleWorldCellResync(
        WorldCellResyncRequest packet,
        IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        // Without a change store there is no cell state to send, and a blank key names no cell, so
        // both end the request silently.
        if (session is null || _worldChangeStore is null || string.IsNullOrWhiteSpace(packet.CellKey))
        {
            return;
        }

        Console.WriteLine(
            $"[WorldChange] Resync for {packet.CellKey} from {session.PlayerName} " +
            $"(had {packet.HaveRevision}, server is at {_worldChangeStore.GetRevision(packet.CellKey)})");

        // A client that's resyncing is in this cell — make sure its id is here
        // too, even if the request names a cell it never subscribed to.
        lock (session.SubscribedCells)
        {
            session.SubscribedCells.Add(packet.CellKey);
        }

        // The full state is sent whatever HaveRevision the client reports; the client's revision
        // is only logged above.
        await SendWorldCellState(remoteEndPoint, packet.CellKey);
    }

    /// <summary>
    /// Builds one WorldCellState holding every change the store returns for the cell plus its
    /// current revision, and sends it to one endpoint. Both a client's resync and
    /// BroadcastWorldCellReset, once per subscriber, go through here.
    /// </summary>
    private async Task SendWorldCellState(IPEndPoint endpoint, string cellKey)
    {
        if (_worldChangeStore is null)
        {
            return;
        }

        IReadOnlyList<WorldChange> changes = _worldChangeStore.GetCell(cellKey);
        WorldChangeDto[] dtos = new WorldChangeDto[changes.Count];
        for (int index = 0; index < changes.Count; index++)
        {
            dtos[index] = ToDto(changes[index]);
        }

        WorldCellState state = new()
        {
            CellKey = cellKey,
            Revision = _worldChangeStore.GetRevision(cellKey),
            Changes = dtos
        };

        // The whole change list is encoded into one packet, so its size grows with the number of
        // changes stored for the cell.
        byte[] data = PacketCodec.Encode<WorldCellState>(NetMsgId.WorldCellState, state);
        await _udpClient.SendAsync(data, data.Length, endpoint);
    }

    /// <summary>
    /// Pushes a newly recorded change to everyone currently subscribed to its
    /// cell.
    /// </summary>
    private void BroadcastWorldChange(string cellKey, WorldChange change)
    {
        WorldChangeEvent evt = new()
        {
            CellKey = cellKey,
            Change = ToDto(change)
        };

        // The event is encoded once and the same byte array is reused for every subscriber.
        byte[] data = PacketCodec.Encode<WorldChangeEvent>(NetMsgId.WorldChangeEvent, evt);

        foreach ((IPEndPoint endpoint, PlayerSession session) in _sessions.GetAll())
        {
            bool subscribed;
            // Only the membership test runs under the lock; the send happens after it is released,
            // so a send never holds a session's set locked.
            lock (session.SubscribedCells)
            {
                subscribed = session.SubscribedCells.Contains(cellKey);
            }

            if (subscribed)
            {
                // The send task is discarded rather than awaited, so this method returns without
                // waiting for any datagram and send errors are not observed here.
                _ = _udpClient.SendAsync(data, data.Length, endpoint);
            }
        }
    }

    /// <summary>
    /// Sends the full state of a cell again to everyone subscribed to it.
    /// </summary>
    private void BroadcastWorldCellReset(string cellKey, long revision)
    {
        foreach ((IPEndPoint endpoint, PlayerSession session) in _sessions.GetAll())
        {
            bool subscribed;
            lock (session.SubscribedCells)
            {
                subscribed = session.SubscribedCells.Contains(cellKey);
            }

            if (subscribed)
            {
                // Each subscriber gets its own SendWorldCellState call, which reads and encodes
                // the cell state again per endpoint; the task is not awaited.
                _ = SendWorldCellState(endpoint, cellKey);
            }
        }
    }

    /// <summary>
    /// Copies a stored change into its wire form. A missing expiry becomes 0; otherwise the time is
    /// converted to UTC and then to Unix milliseconds, so an expiry one second after the Unix epoch
    /// gives 1000. ToUniversalTime treats a value of unspecified kind as local time.
    /// </summary>
    private static WorldChangeDto ToDto(WorldChange change)
    {
        return new WorldChangeDto
        {
            AddressKey = change.AddressKey,
            Kind = change.Kind,
            Payload = change.Payload,
            Revision = change.Revision,
            ExpiresUtcMs = change.ExpiresUtc is null
                ? 0
                : new DateTimeOffset(change.ExpiresUtc.Value.ToUniversalTime()).ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// Tells authenticated sessions in the sector to drop an asteroid, but only those whose
    /// DynamicAsteroidsSent shows they were sent its spawn. Sends are awaited one at a time, and
    /// the id stays in each session's set.
    /// </summary>
    private async Task BroadcastDynamicAsteroidRemoved(int sectorId, int asteroidId)
    {
        foreach ((IPEndPoint endpoint, PlayerSession session) in _sessions.GetAll())
        {
            if (!session.IsAuthenticated || session.CurrentSectorId != sectorId)
            {
                continue;
            }

            if (!session.DynamicAsteroidsSent.Contains(asteroidId))
            {
                continue;
            }

            await SendDynamicAsteroidRemoved(endpoint, asteroidId);
        }
    }

    private async Task SendDynamicAsteroidSpawned(IPEndPoint endpoint, DynamicAsteroidRecord record)
    {
        // record.ExpiresUtc goes out as Unix milliseconds, the same unit ToDto uses for change
        // expiries.
        DynamicAsteroidSpawned packet = new()
        {
            Asteroid = record.Data,
            ExpiresUtcMs = new DateTimeOffset(record.ExpiresUtc).ToUnixTimeMilliseconds()
        };

        byte[] data = PacketCodec.Encode(NetMsgId.DynamicAsteroidSpawned, packet);
        await _udpClient.SendAsync(data, data.Length, endpoint);
    }

    private async Task SendDynamicAsteroidRemoved(IPEndPoint endpoint, int asteroidId)
    {
        DynamicAsteroidRemoved packet = new()
        {
            AsteroidId = asteroidId
        };

        byte[] data = PacketCodec.Encode(NetMsgId.DynamicAsteroidRemoved, packet);
        await _udpClient.SendAsync(data, data.Length, endpoint);
    }

    /// <summary>
    /// Records a dock for a ready session by setting DockedToEntityId and DockAnchorPosition and
    /// calling ResetMovementBaseline; for an asteroid target it may also start and broadcast a
    /// spin.
    /// </summary>
    private void HandleDock(PlayerSession session, int targetEntityId)
    {
        if (!session.IsReady)
        {
            return;
        }

        // Docking anchors the ship until it undocks. An asteroid target must be
        // one the server knows for this sector, and the ship must be within
        // DockAsteroidMaxCenterDistanceMeters of its centre; otherwise the dock
        // is rejected. Other entities anchor at the ship's own position.
        WorldPos effectiveDockAnchor = session.WorldPosition;
        int? dockedAsteroidEntityId = null;
        if (AsteroidEntityIds.TryParseEntityId(targetEntityId, out int parsedAsteroidId))
        {
            // A missing harvest service rejects an asteroid dock the same way as an asteroid this
            // seed does not contain, and the existing dock state is left unchanged.
            if (_asteroidHarvestService == null
                || !_asteroidHarvestService.TryGetSectorAsteroid(
                    session.SectorSeed, parsedAsteroidId, out AsteroidData dockTarget))
            {
                Console.WriteLine(
                    $"[Dock] Player {session.PlayerId} docked to unknown asteroid #{parsedAsteroidId} " +
                    $"(seed {session.SectorSeed}) — rejected");
                return;
            }

            WorldPos dockTargetPosition = dockTarget.Position;
            float distance = (float)session.WorldPosition.DistanceTo(ref dockTargetPosition);
            // Example: a ship 1200 m from the asteroid's centre exceeds the 1000 m limit and is
            // rejected; at 800 m the dock succeeds and the anchor moves to the asteroid centre.
            if (distance > DockAsteroidMaxCenterDistanceMeters)
            {
                Console.WriteLine(
                    $"[Dock] Player {session.PlayerId} docked to asteroid #{parsedAsteroidId} " +
                    $"from {distance:0}m away — rejected");
                return;
            }

            effectiveDockAnchor = dockTargetPosition;
            // Asteroid 501 still anchors the dock at its centre, but dockedAsteroidEntityId stays
            // null for it, so no spin is started.
            if (parsedAsteroidId != 501)
            {
                dockedAsteroidEntityId = parsedAsteroidId;
            }
        }

        // The session is written only after every rejection check, so a rejected dock leaves the
        // previous dock state intact.
        session.DockedToEntityId = targetEntityId;
        session.DockAnchorPosition = effectiveDockAnchor;
        ResetMovementBaseline(session);
        Console.WriteLine($"[Dock] Player {session.PlayerId} ({session.PlayerName}) docked to entity {targetEntityId}");

        // Docking to an asteroid starts its spin on the server clock. A newly
        // started spin is sent to every authenticated session in the sector.
        if (dockedAsteroidEntityId.HasValue)
        {
            AsteroidSpinStarted spin = _asteroidSpins.GetOrStart(
                session.SectorSeed, dockedAsteroidEntityId.Value, out bool justStarted);
            // Only a dock that reports justStarted broadcasts the spin here; otherwise
            // TickAsteroidSpins delivers it on its resend schedule.
            if (justStarted)
            {
                Console.WriteLine(
                    $"[Dock] Asteroid #{spin.AsteroidId} now spins at {spin.DegreesPerSecond} deg/s on the server clock");
                foreach ((IPEndPoint endpoint, PlayerSession otherSession) in _sessions.GetAll())
                {
                    // Sessions are matched by SectorSeed here, not by CurrentSectorId as the
                    // dynamic asteroid broadcasts do.
                    if (!otherSession.IsAuthenticated || otherSession.SectorSeed != session.SectorSeed)
                    {
                        continue;
                    }

                    // Stamping the send time first makes TickAsteroidSpins skip this spin for this
                    // session for the next 10 s. The send task is not awaited because HandleDock
                    // is synchronous.
                    otherSession.AsteroidSpinsSentUtc[spin.AsteroidId] = DateTime.UtcNow;
                    SendAsteroidSpinStarted(endpoint, spin);
                }
            }
        }
    }

    /// <summary>
    /// Undocking does nothing when the session is not docked. Only DockedToEntityId is cleared;
    /// DockAnchorPosition keeps its last value, and nothing here stops a spin the dock started.
    /// </summary>
    private void HandleUndock(PlayerSession session, string reason)
    {
        if (!session.DockedToEntityId.HasValue)
        {
            return;
        }

        if (_verbose)
        {
            Console.WriteLine($"[Dock] Player {session.PlayerId} undocked from entity {session.DockedToEntityId.Value} ({reason})");
        }

        session.DockedToEntityId = null;
        ResetMovementBaseline(session);
    }

    private async Task TickAsteroidSpins()
    {
        DateTime now = DateTime.UtcNow;

        // Spins are re-sent every AsteroidSpinResendInterval, so a client that
        // dropped a datagram, or joined the sector after a spin started, still
        // learns about it.
        foreach ((IPEndPoint endpoint, PlayerSession session) in _sessions.GetAll())
        {
            // Sessions with SectorSeed 0 are skipped along with unauthenticated ones.
            if (!session.IsAuthenticated || session.SectorSeed == 0)
            {
                continue;
            }

            foreach (AsteroidSpinStarted spin in _asteroidSpins.ForSector(session.SectorSeed))
            {
                // Example with the 10 s interval: a spin last sent 4 s ago is skipped, while one
                // sent 12 s ago or never sent goes out now.
                bool recentlySent = session.AsteroidSpinsSentUtc.TryGetValue(spin.AsteroidId, out DateTime lastSent)
                    && now - lastSent < AsteroidSpinResendInterval;
                if (recentlySent)
                {
                    continue;
                }

                // The timestamp is written before the awaited send, so a failed send still waits a
                // full interval before the next try.
                session.AsteroidSpinsSentUtc[spin.AsteroidId] = now;
                await SendAsteroidSpinStarted(endpoint, spin);
            }
        }
    }

    private async Task SendAsteroidSpinStarted(IPEndPoint endpoint, AsteroidSpinStarted spin)
    {
        byte[] data = PacketCodec.Encode(NetMsgId.AsteroidSpinStarted, spin);
        await _udpClient.SendAsync(data, data.Length, endpoint);
    }
    
    private async Task HandleCraftingStateRequest(
        CraftingStateRequest packet,
        IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated || _craftingResearchService is null)
        {
            return;
        }

        // The state is sent only to the requesting endpoint.
        CraftingStatePacket state = await _craftingResearchService.GetStateAsync(session.AccountId);
        byte[] data = PacketCodec.Encode(NetMsgId.CraftingStatePacket, state);
        await _udpClient.SendAsync(data, data.Length, remoteEndPoint);
    }

    private async Task HandleResearchStartRequest(
        ResearchStartRequest packet,
        IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated || _craftingResearchService is null)
        {
            return;
        }

        // A malformed request id gets a fresh one instead of failing the request.
        if (!Guid.TryParse(packet.RequestId, out Guid requestId))
        {
            requestId = Guid.NewGuid();
        }

        // The module stack to research must be named by a valid id.
        if (!Guid.TryParse(packet.StackInstanceId, out Guid stackInstanceId))
        {
            // This failure reply echoes the client's RequestId string as sent, even when it did
            // not parse.
            await SendResearchStartResponse(remoteEndPoint, new ResearchStartResponse
            {
                Success = false,
                RequestId = packet.RequestId,
                ErrorMessage = "Invalid module stack id."
            });
            return;
        }

        try
        {
            // A null ServiceProviderId is passed as an empty string, and the session is passed to
            // the service along with the account id.
            ResearchStartResponse response = await _craftingResearchService.StartResearchAsync(
                session.AccountId,
                stackInstanceId,
                requestId,
                packet.ServiceProviderId ?? string.Empty,
                session);

            await SendResearchStartResponse(remoteEndPoint, response);

            // The inventory refresh follows only a successful start, only when the inventory
            // service exists, and only after the response is sent.
            if (response.Success && _inventoryService is not null)
            {
                await SendInventoryUpdateNew(session, remoteEndPoint);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Crafting] ResearchStart failed for {session.PlayerName}: {ex.Message}");
            // The exception message is logged but not sent; the client gets a generic error
            // carrying the parsed or newly generated request id.
            await SendResearchStartResponse(remoteEndPoint, new ResearchStartResponse
            {
                Success = false,
                RequestId = requestId.ToString(),
                ErrorMessage = "Research could not start. Please try again."
            });
        }
    }

    private async Task SendResearchStartResponse(IPEndPoint remoteEndPoint, ResearchStartResponse response)
    {
        byte[] data = PacketCodec.Encode(NetMsgId.ResearchStartResponse, response);
        await _udpClient.SendAsync(data, data.Length, remoteEndPoint);
    }

    private async Task HandleCraftModuleRequest(
        CraftModuleRequest packet,
        IPEndPoint remoteEndPoint)
    {
        PlayerSession? session = _sessions.GetSession(remoteEndPoint);
        if (session is null || !session.IsAuthenticated || _craftingResearchService is null)
        {
            return;
        }

        // As in research, an unparseable RequestId gets a fresh Guid, so the service still
        // receives a usable id.
        if (!Guid.TryParse(packet.RequestId, out Guid requestId))
        {
            requestId = Guid.NewGuid();
        }

        CraftModuleResponse response = await _craftingResearchService.CraftModuleAsync(
            session.AccountId,
            packet.ModuleDefinitionId,
            packet.ScaleIndex,
            requestId,
            packet.ServiceProviderId ?? string.Empty,
            session);

        byte[] data = PacketCodec.Encode(NetMsgId.CraftModuleResponse, response);
        await _udpClient.SendAsync(data, data.Length, remoteEndPoint);

        if (response.Success && _inventoryService is not null)
        {
            await SendInventoryUpdateNew(session, remoteEndPoint);
        }
    }
    
    /// <summary>
    /// Buys a new empty storage box for packet.BoxName. Cost is fixed at 20 Credits.
    /// </summary>
    private async void HandlePurchaseStorage(PurchaseStoragePacket packet, IPEndPoint remoteEndPoint)
    {
        // The catch covers the whole method because an exception escaping an async void method
        // cannot be awaited or handled by the caller.
        try
        {
            PlayerSession? session = _sessions.GetSession(remoteEndPoint);
            if (session == null || !session.IsAuthenticated) return;

                // Guid.Empty is refused because the client's request id is used directly as the
                // key for the credit debit below.
                if (packet.RequestId == Guid.Empty)
                {
                    Console.WriteLine($"[Purchase] REJECTED: {session.PlayerName} sent empty RequestId");
                    return;
                }

                // With an inventory service the purchase runs through it and returns at the end of
                // this block; otherwise the StorageRepository path below is used.
                if (_inventoryService != null)
            {
                if (string.IsNullOrWhiteSpace(packet.ServiceProviderId))
                {
                    Console.WriteLine($"[Purchase] REJECTED: {session.PlayerName} - no service provider ID");
                    return;
                }

                int creditDefId = 1;
                int cost = 20;

                // Find a storage to pay from.
                List<StorageContainerDto> storages = await _inventoryService.GetStoragesAsync(session.AccountId);
                if (storages.Count == 0)
                {
                    Console.WriteLine($"[Purchase] FAIL: {session.PlayerName} has no storage containers");
                    return;
                }

                // Prefer the default storage, otherwise the first one.
                StorageContainerDto payingFrom = storages.FirstOrDefault(s => s.IsDefault) ?? storages[0];

                // Debit using the client's request id directly.
                InventoryResult consume = await _inventoryService.ConsumeItemAsync(
                    session.AccountId, payingFrom.StorageId, creditDefId, cost,
                    packet.RequestId, "Client");

                if (!consume.Success)
                {
                    // WasAlreadyApplied means this RequestId was already debited once; the handler
                    // stops without a second charge and without creating another box.
                    if (consume.WasAlreadyApplied)
                    {
                        Console.WriteLine($"[Purchase] DUPLICATE REQUEST: {session.PlayerName} RequestId={packet.RequestId}");
                        return;
                    }
                    Console.WriteLine($"[Purchase] FAIL: {session.PlayerName} - {consume.Error}");
                    return;
                }

                // Request id for the create, derived from the client's request id so a retry maps to one box.
                Guid createRequestId = new Guid(packet.RequestId.ToByteArray().Select((b, i) => (byte)(b ^ (i + 1))).ToArray());

                // A given name is trimmed and cut to 20 characters, so "  Cargo  " becomes
                // "Cargo"; a blank name gets "Box " plus the first four hex digits of a fresh Guid
                // in upper case.
                string displayName = !string.IsNullOrWhiteSpace(packet.BoxName)
                    ? packet.BoxName.Trim().Substring(0, Math.Min(packet.BoxName.Trim().Length, 20))
                    : $"Box {Guid.NewGuid().ToString("N").Substring(0, 4).ToUpper()}";

                // createRequestId XORs byte i of the client's id with i + 1 (the first byte with
                // 1, the last with 16), so the same client id always yields the same create id,
                // distinct from the debit id. A WasAlreadyApplied create is accepted like a
                // success.
                InventoryResult create = await _inventoryService.CreateStorageAsync(
                    session.AccountId, displayName, ASTEROID_COUNT, createRequestId, "Client", packet.ServiceProviderId);
                if (!create.Success && !create.WasAlreadyApplied)
                {
                    Console.WriteLine($"[Purchase] CREATE FAILED: {session.PlayerName} - {create.Error}");
                    return;
                }

                // Look up the storage to report back to the client: the one that was not there before.
                List<StorageContainerDto> storagesAfter = await _inventoryService.GetStoragesAsync(session.AccountId);
                // The new box is the first storage whose id was absent from the list read before
                // payment. When an earlier request already created the box, it is in that first
                // list too, so nothing is found and no refresh or ack is sent.
                StorageContainerDto? newStorage = storagesAfter.FirstOrDefault(s => storages.All(b => b.StorageId != s.StorageId));

                if (newStorage != null)
                {
                    Console.WriteLine($"[Purchase] {session.PlayerName} bought storage {newStorage.StorageId} ('{displayName}')");

                    await SendInventoryUpdateNew(session, remoteEndPoint);

                    // SlotIndex 999 is the same value the legacy branch below uses to mark a
                    // purchased storage.
                    StorageIdAssigned ack = new()
                    {
                        SlotIndex = 999,
                        StorageId = newStorage.StorageId.ToString(),
                        ServerTimeMsUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    };
                    byte[] ackData = PacketCodec.Encode(NetMsgId.StorageIdAssigned, ack);
                    // The ack goes out with the synchronous Send only after the inventory refresh
                    // has been awaited.
                    _udpClient.Send(ackData, ackData.Length, remoteEndPoint);
                }
                return;
            }

                string playerKey = session.AccountId.ToString();
                int creditDefIdLegacy = 1;
                int costLegacy = 20;

                // The balance check and the debit are separate calls; when the debit still fails,
                // the handler returns without logging.
                if (!_storageRepository!.HasItem(playerKey, creditDefIdLegacy, costLegacy))
                {
                    if (_verbose) Console.WriteLine($"[Purchase] FAIL: {session.PlayerName} needs {costLegacy} credits.");
                    return;
                }

                if (!_storageRepository.ConsumeItemByDefinition(playerKey, creditDefIdLegacy, costLegacy))
                    return;

                string newStorageId = _storageRepository.CreateNewStorage(playerKey);

                // Set display name
                if (!string.IsNullOrWhiteSpace(packet.BoxName))
                {
                    string name = packet.BoxName.Trim();
                    if (name.Length > 20) name = name.Substring(0, 20);
                    _storageRepository.StorageNames[newStorageId] = name;
                }
                else
                {
                    // The default name takes four characters starting at index 3 of the new
                    // storage id.
                    _storageRepository.StorageNames[newStorageId] = $"Box {newStorageId.Substring(3, 4)}";
                }

                // Adding the id here also lets ships mapped to it pass the ShipStorageMap filter
                // in the save below.
                session.KnownStorageIds.Add(newStorageId);

                Console.WriteLine($"[Purchase] {session.PlayerName} bought storage {newStorageId} ('{_storageRepository.StorageNames[newStorageId]}')");

                // Save to DB
                if (_playerStateRepository != null)
                {
                    // The saved set of storage ids is each storage holding one of the owner's
                    // items, plus the active storage and the new, still empty one; names are saved
                    // only for those ids.
                    var itemsForSave = _storageRepository.GetItemsForOwner(playerKey);
                    _storageRepository.PlayerActiveStorage.TryGetValue(playerKey, out string? activeStr);

                    var ownedStorageIds = itemsForSave.Select(i => i.StorageId).Distinct().ToHashSet();
                    if (activeStr != null) ownedStorageIds.Add(activeStr);
                    ownedStorageIds.Add(newStorageId);

                    var namesForSave = _storageRepository.StorageNames
                        .Where(kvp => ownedStorageIds.Contains(kvp.Key))
                        .ToDictionary(k => k.Key, v => v.Value);

                    // Ship mappings are saved for each ship whose storage list contains any id
                    // this session knows, with each list copied into a new List.
                    await _playerStateRepository.SaveInventoryAsync(
                        session.AccountId,
                        itemsForSave,
                        activeStr ?? "",
                        _storageRepository.ShipStorageMap.Where(entry => entry.Value.Any(session.KnownStorageIds.Contains))
                            .ToDictionary(entry => entry.Key, entry => new List<string>(entry.Value)),
                        namesForSave,
                        session.StarterPackageClaimed);
                }

                // The legacy path refreshes with SendInventoryUpdate rather than
                // SendInventoryUpdateNew, which the service path uses.
                await SendInventoryUpdate(session, remoteEndPoint);

                StorageIdAssigned assigned = new()
                {
                    SlotIndex = 999,           // magic number = "new storage created"
                    StorageId = newStorageId,
                    ServerTimeMsUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };

                byte[] assignedData = PacketCodec.Encode(NetMsgId.StorageIdAssigned, assigned);
                _udpClient.Send(assignedData, assignedData.Length, remoteEndPoint);
            }
        catch (Exception ex)
        {
            Console.WriteLine($"[Purchase] ERROR in HandlePurchaseStorage: {ex}");
        }
    }
    
    private async Task SendMoveResultAsync(IPEndPoint remoteEndPoint, InventoryMovePacket packet, int attempted, int transferred, string reason)
    {
        // RequestId is sent back as a string so the client can match the reply to its move
        // request.
        InventoryMoveResult reply = new()
        {
            RequestId = packet.RequestId.ToString(),
            UnitsMoved = attempted,
            UnitsRequested = transferred,
            Message = reason
        };
        byte[] data = PacketCodec.Encode(NetMsgId.InventoryMoveResult, reply);
        await _udpClient.SendAsync(data, data.Length, remoteEndPoint);
    }
}
