/*
 * Handles the movement, action, blueprint, manufacture, account-ship and trade messages of the UDP
 * game server. Each request handler looks up the session for the sending endpoint and checks that
 * it is ready or authenticated and that the needed service exists. It then calls that service,
 * encodes a reply with PacketCodec and sends it back to the same endpoint. For movement,
 * TickMovement advances every session's physics each tick, and ValidateMovementSpeed either
 * exempts a session (staff, docked, arriving from a granted teleport) by resetting its baseline or
 * kicks it when the movement director returns a Kick verdict. A teleport grant made in
 * HandleRequestAction sets the session's teleport flag, expiry and target, which
 * ValidateMovementSpeed later consumes.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Server.Services;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.World;
using VelteDor.Shared.Combat;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;

namespace VelteDor.Server.Net;

public partial class UdpGameServer : IDisposable
{
    /// <summary>
    /// After the client legally selects a drive mode or completes an arrival, clear displacement
    /// so the next physics sample cannot be scored against the stale pre-arrival baseline.
    /// </summary>
    private static void ResetMovementBaseline(PlayerSession session)
    {
        // Stores the current position, time and velocity as the reference for the next sample. The
        // staff, in-dock and teleport-arrival paths of ValidateMovementSpeed call this, so
        // movement made while exempt is not scored against an older baseline.
        session.LastWorldPosition = session.WorldPosition;
        session.LastMoveTime = DateTime.UtcNow;
        session.LastSampleVelocity = session.Velocity;
        // Zeroing the strike count means a session starts clean after every exempt sample.
        session.SpeedViolationStrikes = 0;
    }

    /// <summary>
    /// Checks run in a fixed order: not ready, then staff exemption, then dock leash, then teleport
    /// arrival, and only then flight evaluation. Each earlier branch returns before the flight
    /// check is reached.
    /// </summary>
    private void ValidateMovementSpeed(PlayerSession session, IPEndPoint endpoint)
    {
        if (!session.IsReady) return; // Not yet ready, no validation needed

        if (IsGameMasterOrAbove(session))
        {
            // The flag makes the staff exemption log at most once per session, although the
            // exemption itself is applied on every call.
            if (!session.StaffExemptLogged)
            {
                session.StaffExemptLogged = true;
                Console.WriteLine($"[Validation] Player {session.PlayerId} ({session.PlayerName}) is staff ({session.Role}): movement validation is skipped for this session.");
            }

            // Resetting on every call keeps the baseline following a staff member, so nothing is
            // left to score if validation later applies.
            ResetMovementBaseline(session);
            return;
        }

        // Docked: the leash measures distance from the dock anchor position; leaving it undocks.
        if (session.DockedToEntityId != null)
        {
            // The leash compares the distance from the anchor, not from the previous sample. The
            // test is strictly greater, so a ship sitting exactly at DockLeashMeters stays docked.
            double driftAnchor = session.WorldPosition.DistanceTo(session.DockAnchorPosition);
            if (driftAnchor > DockLeashMeters)
            {
                Console.WriteLine($"[Dock] Player {session.PlayerId} ({session.PlayerName}) left the {DockLeashMeters:0}m dock leash — dock cancelled");
                // After undocking, this call returns without resetting the baseline and without
                // evaluating flight.
                HandleUndock(session, "leash");
                return;
            }
            ResetMovementBaseline(session);
            return;
        }

        // The same instant is used for the teleport expiry test and for EvaluateFlight, so both
        // decisions see one time.
        DateTime now = DateTime.UtcNow;

        // Check for teleport/position shift first (before other validation)
        if (session.AllowedTeleport && session.TeleportExpiry.HasValue && now < session.TeleportExpiry.Value)
        {
            // Player has authorization to shift position within the expiry window
            if (session.TeleportTargetWorld != null)
            {
                // Accept the position once it is close to the target
                if (session.WorldPosition.DistanceTo(session.TeleportTargetWorld.Value) < 50.0)
                {
                    // Reached only when the flag is set, an expiry exists, the current time is
                    // before it, a target exists and the ship is strictly within 50 m of it. For
                    // example, 40 m away is accepted, while 60 m away falls through to
                    // EvaluateFlight with the grant still pending. Clearing the flag and target
                    // makes each grant single use. An expired grant is not cleared here; it simply
                    // stops matching.
                    session.AllowedTeleport = false;
                    session.TeleportTargetWorld = null;
                    // The jump is in the past — start the next leg from arrival, not dispatch.
                    _movement.ResetToManoeuvre(session);
                    ResetMovementBaseline(session);
                    if (_verbose) Console.WriteLine($"[Validation] Player {session.PlayerId} legal teleport");
                    return;
                }
            }
        }

        // Only a Kick verdict acts here; any other verdict leaves the session untouched by this
        // method.
        var decision = _movement.EvaluateFlight(session, now);
        if (decision.Verdict == FlightVerdict.Kick)
        {
            Console.WriteLine($"[Kick] Player {session.PlayerId} ({session.PlayerName}) {decision.Message} (mode {MovementDirector.EffectiveMode(session, now)})");
            // KickPlayer also removes the session, so no further validation runs for this
            // endpoint.
            KickPlayer(session, endpoint, decision.Message);
        }
    }

    /// <summary>
    /// Authoritative physics step: advances every session's move mode and position.
    /// </summary>
    private void TickMovement()
    {
        // Every session gets the same fixed step of 1 / TickRateHz seconds (for example 0.05 s at
        // 20 Hz), whatever time actually elapsed. One timestamp is shared by all sessions in the
        // tick.
        DateTime now = DateTime.UtcNow;
        foreach (var (_, session) in _sessions.GetAll())
            _movement.Tick(session, now, 1f / TickRateHz);
    }

    /// <summary>Pushes a movement grant (drive-mode accepted / rejected) to its owner only.</summary>
    private void SendMovementGrant(PlayerSession session, ActionGranted grant)
    {
        // The owner's endpoint is found by a linear scan comparing session references. If the
        // session is no longer registered, nothing is sent.
        foreach (var (endpoint, s) in _sessions.GetAll())
        {
            if (ReferenceEquals(s, session))
            {
                byte[] data = PacketCodec.Encode(NetMsgId.ActionGranted, grant);
                _udpClient.Send(data, data.Length, endpoint);
                return;
            }
        }
    }

    /// <summary>Destroys the player's ship: hit it with more damage than its combined shield + structure.</summary>
    private void DestroyPlayerNow(PlayerSession session)
    {
        // The damage exceeds the two pools by one. With a shield of 30 and a structure of 70, 101
        // is applied. If the ship action service is absent, nothing happens.
        _shipActionService?.ApplyDamage(session, session.CurrentShield + session.CurrentStructure + 1f);
    }

    private void HandleRequestAction(RequestAction request, IPEndPoint remoteEndPoint)
    {
        // The claimed PlayerId must match the session bound to the sending endpoint, so one client
        // cannot act for another.
        var session = _sessions.GetSession(remoteEndPoint);
        if (session == null || request.PlayerId != session.PlayerId)
            return; // ignore spoofed or pre-handshake actions

        if (request.ActionType == "teleport" && request.TargetPosition != null)
        {
            // Teleport is Game Master only.
            if (!IsGameMasterOrAbove(session))
                return;
            // The 5-second window here matches the Duration of 5 sent to the client. A non-staff
            // request is dropped without any reply. A "teleport" request with no target falls
            // through and matches no later branch, so it is ignored.
            session.AllowedTeleport = true;
            session.TeleportExpiry = DateTime.UtcNow.AddSeconds(5);
            session.TeleportTargetWorld = request.TargetPosition;
            var grant = new ActionGranted { ActionType = "teleport", Duration = 5f };
            var data  = PacketCodec.Encode(NetMsgId.ActionGranted, grant);
            _udpClient.Send(data, data.Length, remoteEndPoint);
            if (_verbose) Console.WriteLine($"[Action] Granted teleport to player {session.PlayerId}");
            return;
        }

        // Both drive branches end in the same HandleDriveRequest call with the action type passed
        // through. An unrecognised action type is ignored with no reply.
        if (request.ActionType == "drive_cruise")
        {
            _movement.HandleDriveRequest(session, "drive_cruise", request.TargetPosition, DateTime.UtcNow);
            return;
        }

        if (request.ActionType == "nls_travel" || request.ActionType == "drive_transit" || request.ActionType == "drive_drop")
        {
            _movement.HandleDriveRequest(session, request.ActionType, request.TargetPosition, DateTime.UtcNow);
            return;
        }

        // Overdrive: no target position.
        if (request.ActionType == "overdrive")
            _movement.HandleDriveRequest(session, "overdrive", null, DateTime.UtcNow);
    }

    private void KickPlayer(PlayerSession session, IPEndPoint endpoint, string reason)
    {
        // The order is: log, start saving vitals, send the notice, remove the session. The save is
        // started on the thread pool and not awaited, so it may still be running after the session
        // is removed.
        Console.WriteLine($"[Kick] Player {session.PlayerId} ({session.PlayerName}): {reason}");

        // Save player state on kick
        _ = Task.Run(async () => await PersistSessionVitalsAsync(session, "kick"));

        try
        {
            var notify = new DisconnectNotify
            {
                PlayerId = session.PlayerId,
                Reason   = reason
            };

            // A send failure is caught and logged, so the session is removed even when the client
            // never receives the notice.
            byte[] data = PacketCodec.Encode(NetMsgId.DisconnectNotify, notify);
            _udpClient.Send(data, data.Length, endpoint);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Kick] Failed to send DisconnectNotify: {ex.Message}");
        }

        _sessions.Remove(endpoint);
    }

    /// <summary>
    /// Plain Euclidean distance in single precision; for example, (0,0,0) to (3,4,0) gives 5.
    /// </summary>
    private static float Distance(Vec3f a, Vec3f b)
    {
        float dx = a.X - b.X;
        float dy = a.Y - b.Y;
        float dz = a.Z - b.Z;
        return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Send errors are logged and swallowed, so a failed console reply never propagates to the
    /// caller.
    /// </summary>
    private void SendCommandResponse(IPEndPoint endpoint, bool success, string message)
    {
        try
        {
            var response = new ConsoleResponsePacket
            {
                Success = success,
                Message = message
            };

            byte[] data = PacketCodec.Encode(NetMsgId.ConsoleResponse, response);
            _udpClient.Send(data, data.Length, endpoint);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Command] Failed to send response: {ex.Message}");
        }
    }

    private SemaphoreSlim GetShipDnaSaveLock(Guid accountId)
    {
        // Creates one semaphore per account on first use, with a count of 1, so at most one holder
        // at a time per account. Under a race, GetOrAdd may build an extra semaphore that is then
        // discarded.
        return _shipDnaSaveLocks.GetOrAdd(accountId, _ => new SemaphoreSlim(1, 1));
    }

    // ==================== BLUEPRINT / AUTO-MANUFACTURE HANDLERS ====================

    private async Task HandleSaveBlueprintRequest(SaveBlueprintRequestPacket packet, IPEndPoint remoteEndPoint)
    {
        // The response is built before the try with a null-safe RequestId, and every return inside
        // the try passes through finally, so exactly one SaveBlueprintResponse is sent on each
        // path, including exceptions.
        var response = new SaveBlueprintResponsePacket { RequestId = packet?.RequestId ?? string.Empty };
        try
        {
            var session = _sessions.GetSession(remoteEndPoint);
            Console.WriteLine($"[Blueprint] SaveBlueprintRequest from {session?.PlayerName ?? "?"} requestId={packet.RequestId}");
            if (session == null || !session.IsReady || _inventoryService == null || _blueprintRegistryService == null)
            { response.Error = "Not ready."; return; }

            if (!ClientRequestId.TryParse(packet.RequestId, out var requestId))
            { response.Error = "Invalid request."; return; }

            // The server-side DNA for the session is always decoded. The client's DNA is used only
            // when it is non-blank.
            var fallbackDna = ShipVisualDNA.ResolveStartingDna(session.ShipVisualDNA);
            var dna = !string.IsNullOrWhiteSpace(packet.DnaString) ? packet.DnaString : fallbackDna;

            // Never trust a client DNA with more modules than the server knows for the active ship
            // (stale HUD / wrong ship / pre-rest payload would otherwise clone hull + all modules).
            var (_, requestedList) = ShipVisualDNA.Decode(dna);
            var (_, serverList) = ShipVisualDNA.Decode(fallbackDna);
            // Only module counts are compared. A client DNA with 6 modules against a server DNA
            // with 4 is replaced by the server DNA, while 3 against 4 keeps the client's DNA.
            if (requestedList.Count > serverList.Count)
            {
                Console.WriteLine($"[Blueprint] SaveBlueprint: client DNA has {requestedList.Count} module(s), server session has {serverList.Count}; using server DNA.");
                dna = fallbackDna;
            }

            // Always record the DNA in the registry (immutable snapshot)
            var registryId = await _blueprintRegistryService.RegisterOrGetAsync(dna);
            // The request id is passed through, and a result flagged WasAlreadyApplied is answered
            // as success, just like a fresh save.
            var result = await _inventoryService.SaveEmptyBlueprintAsync(session.AccountId, registryId, dna, requestId, "SaveBlueprint");
            if (!result.Success && !result.WasAlreadyApplied)
            { response.Error = result.Error ?? "Failed to save blueprint."; return; }

            response.Success = true;
            response.BlueprintRegistryId = result.BlueprintRegistryId;
            response.NewStackInstanceId = result.ResultStackId.ToString();
            // The inventory update goes out before the blueprint response, because the response is
            // only sent in finally.
            await SendInventoryUpdateNew(session, remoteEndPoint);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Blueprint] SaveBlueprint failed: {ex}");
            response.Error = "Server error saving blueprint.";
        }
        finally
        {
            SendBlueprintPacket(remoteEndPoint, NetMsgId.SaveBlueprintResponse, response);
        }
    }

    private async Task HandleBuildShipFromBlueprintRequest(BuildShipFromBlueprintRequestPacket packet, IPEndPoint remoteEndPoint)
    {
        // Unlike the save handler, this has no try/finally. Each failure sends its response and
        // returns, and an exception from the service propagates with no reply sent.
        var session = _sessions.GetSession(remoteEndPoint);
        var response = new BuildShipFromBlueprintResponsePacket { RequestId = packet.RequestId };
        if (session == null || !session.IsReady || _shipBlueprintBuildService == null)
        { response.Error = "Not ready."; SendBlueprintPacket(remoteEndPoint, NetMsgId.BuildShipFromBlueprintResponse, response); return; }

        if (!Guid.TryParse(packet.StackInstanceId, out var stackInstanceId) ||
            !ClientRequestId.TryParse(packet.RequestId, out var requestId))
        { response.Error = "Invalid request."; SendBlueprintPacket(remoteEndPoint, NetMsgId.BuildShipFromBlueprintResponse, response); return; }

        // A blank provider id falls back to the session's home provider.
        var serviceProvider = string.IsNullOrWhiteSpace(packet.ServiceProviderId)
            ? session.HomeServiceProviderId
            : packet.ServiceProviderId;

        var startResult = await _shipBlueprintBuildService.StartBuildAsync(
            session.AccountId, stackInstanceId, serviceProvider, requestId, packet.ShipName);

        Console.WriteLine($"[BuildDiag] StartBuildAsync: account={session.AccountId} requestId={requestId} " +
            $"success={startResult.Success} wasAlreadyApplied={startResult.WasAlreadyApplied} error={startResult.Error} " +
            $"readyAtUtcTicks={startResult.ReadyAtUtcTicks} nowTicks={DateTime.UtcNow.Ticks}");

        // As with saving, a WasAlreadyApplied result is reported as success.
        if (!startResult.Success && !startResult.WasAlreadyApplied)
        { response.Error = startResult.Error ?? "Build failed."; SendBlueprintPacket(remoteEndPoint, NetMsgId.BuildShipFromBlueprintResponse, response); return; }

        response.Success = true;
        response.ReadyAtUtcTicks = startResult.ReadyAtUtcTicks;
        response.ShipName = packet.ShipName ?? string.Empty;
        // Here the response precedes the inventory update, the reverse of the save handler.
        SendBlueprintPacket(remoteEndPoint, NetMsgId.BuildShipFromBlueprintResponse, response);

        await SendInventoryUpdateNew(session, remoteEndPoint);
    }

    private async Task HandleBlueprintDnaRequest(BlueprintDnaRequestPacket packet, IPEndPoint remoteEndPoint)
    {
        var session = _sessions.GetSession(remoteEndPoint);
        // Only the registry id is echoed back; this response carries no request id.
        var response = new BlueprintDnaResponsePacket { BlueprintRegistryId = packet.BlueprintRegistryId };
        if (session == null || !session.IsReady || _blueprintRegistryService == null)
        { response.Error = "Not ready."; SendBlueprintPacket(remoteEndPoint, NetMsgId.BlueprintDnaResponse, response); return; }

        var dna = await _blueprintRegistryService.GetDnaAsync(packet.BlueprintRegistryId);
        if (string.IsNullOrWhiteSpace(dna))
        { response.Error = "Blueprint DNA not found."; SendBlueprintPacket(remoteEndPoint, NetMsgId.BlueprintDnaResponse, response); return; }

        response.Success = true;
        response.DnaString = dna;
        SendBlueprintPacket(remoteEndPoint, NetMsgId.BlueprintDnaResponse, response);
        await Task.CompletedTask;
    }

    private async Task HandleGetManufactureSessionRequest(GetManufactureSessionRequestPacket packet, IPEndPoint remoteEndPoint)
    {
        var session = _sessions.GetSession(remoteEndPoint);
        var response = new GetManufactureSessionResponsePacket { RequestId = packet.RequestId };
        if (session == null || !session.IsReady || _playerStateRepository == null)
        { response.Error = "Not ready."; SendBlueprintPacket(remoteEndPoint, NetMsgId.GetManufactureSessionResponse, response); return; }

        // A missing manufacture record is reported as a successful query with Phase "None".
        var manufacture = await _playerStateRepository.GetManufactureSessionAsync(session.AccountId);
        if (manufacture == null)
        {
            Console.WriteLine($"[BuildDiag] GetManufactureSessionRequest: account={session.AccountId} no session (Phase=None)");
            response.Success = true;
            response.Phase = "None";
            SendBlueprintPacket(remoteEndPoint, NetMsgId.GetManufactureSessionResponse, response);
            return;
        }

        Console.WriteLine($"[BuildDiag] GetManufactureSessionRequest: account={session.AccountId} phase={manufacture.Phase} " +
            $"readyAtUtcTicks={manufacture.ReadyAtUtcTicks} nowTicks={DateTime.UtcNow.Ticks} " +
            $"readyElapsed={manufacture.ReadyAtUtcTicks > 0 && DateTime.UtcNow.Ticks >= manufacture.ReadyAtUtcTicks}");

        // A build is completed when this query arrives, not on a timer in this code. It needs
        // Phase "Building" (case-insensitive), a positive ready tick and a current time at or past
        // it. With a ready tick of T, a query at T+1 completes the build, and a ready tick of 0
        // never triggers completion.
        if (string.Equals(manufacture.Phase, "Building", StringComparison.OrdinalIgnoreCase) &&
            manufacture.ReadyAtUtcTicks > 0 &&
            DateTime.UtcNow.Ticks >= manufacture.ReadyAtUtcTicks)
        {
            Console.WriteLine($"[BuildDiag] GetManufactureSessionRequest: account={session.AccountId} auto-completing build now");
            var buildResult = await _shipBlueprintBuildService!.CompleteBuildAsync(session.AccountId, manufacture);
            Console.WriteLine($"[BuildDiag] CompleteBuildAsync result: success={buildResult.Success} error={buildResult.Error}");
            if (buildResult.Success)
            {
                response.Success = true;
                response.Phase = "None";
                // On success the client receives Phase "None", a fresh inventory and a new ship
                // list. The list carries a freshly generated request id because it answers no
                // client request.
                SendBlueprintPacket(remoteEndPoint, NetMsgId.GetManufactureSessionResponse, response);
                await SendInventoryUpdateNew(session, remoteEndPoint);
                // Send the updated ship list so the profile browser shows the new ship.
                var (buildShipList, buildActiveShipId) = await _accountShipService!.ListAsync(session.AccountId);
                SendBlueprintPacket(remoteEndPoint, NetMsgId.AccountShipListResponse, new AccountShipListResponsePacket
                {
                    RequestId     = Guid.NewGuid().ToString("D"),
                    Success       = true,
                    Ships         = buildShipList,
                    ActiveShipSlotId = buildActiveShipId
                });
                return;
            }
            // A failed completion is saved as Phase "Failed" with its message, then reported
            // through the general response below.
            manufacture.Phase = "Failed";
            manufacture.FailureMessage = buildResult.Error ?? "Ship build failed.";
            await _playerStateRepository.SaveManufactureSessionAsync(session.AccountId, manufacture);
        }

        // Success here means the query worked; the build outcome is carried in Phase and
        // FailureMessage.
        response.Success = true;
        response.ShipName = manufacture.ShipName;
        response.ReadyAtUtcTicks = manufacture.ReadyAtUtcTicks;
        response.Phase = manufacture.Phase;
        response.FailureMessage = manufacture.FailureMessage;
        SendBlueprintPacket(remoteEndPoint, NetMsgId.GetManufactureSessionResponse, response);
    }

    // ==================== PHASE: ACCOUNT SHIP PROFILES ====================

    private async Task HandleAccountShipListRequest(
        AccountShipListRequestPacket packet, IPEndPoint remoteEndPoint)
    {
        var session = _sessions.GetSession(remoteEndPoint);
        var response = new AccountShipListResponsePacket { RequestId = packet.RequestId ?? string.Empty };
        // The account-ship handlers check IsAuthenticated, not the IsReady check that the
        // blueprint handlers use.
        if (session == null || !session.IsAuthenticated || _accountShipService == null)
        {
            response.ErrorMessage = "Not authenticated.";
            SendBlueprintPacket(remoteEndPoint, NetMsgId.AccountShipListResponse, response);
            return;
        }
        var (ships, activeShipId) = await _accountShipService.ListAsync(session.AccountId);
        response.Success = true; response.Ships = ships; response.ActiveShipSlotId = activeShipId;
        SendBlueprintPacket(remoteEndPoint, NetMsgId.AccountShipListResponse, response);
    }

    private async Task HandleCreateAccountShipRequest(
        CreateAccountShipRequestPacket packet, IPEndPoint remoteEndPoint)
    {
        var session = _sessions.GetSession(remoteEndPoint);
        var response = new CreateAccountShipResponsePacket { RequestId = packet.RequestId ?? string.Empty };
        if (session == null || !session.IsAuthenticated || _accountShipService == null)
        {
            response.ErrorMessage = "Not authenticated.";
            SendBlueprintPacket(remoteEndPoint, NetMsgId.CreateAccountShipResponse, response);
            return;
        }
        var (ok, err, created) = await _accountShipService.CreateAsync(
            session.AccountId, packet.ShipName ?? string.Empty, session.PlayerName);
        // A null error becomes an empty string, and CreatedShip is set only when the service
        // returned a ship.
        response.Success = ok; response.ErrorMessage = err ?? string.Empty;
        if (created != null) response.CreatedShip = created;
        SendBlueprintPacket(remoteEndPoint, NetMsgId.CreateAccountShipResponse, response);
    }

    private async Task HandleRecycleAccountShipRequest(
        RecycleAccountShipRequestPacket packet, IPEndPoint remoteEndPoint)
    {
        var session = _sessions.GetSession(remoteEndPoint);
        var response = new RecycleAccountShipResponsePacket { RequestId = packet.RequestId ?? string.Empty };
        if (session == null || !session.IsAuthenticated || _accountShipService == null)
        {
            response.ErrorMessage = "Not authenticated.";
            SendBlueprintPacket(remoteEndPoint, NetMsgId.RecycleAccountShipResponse, response);
            return;
        }
        var (ok, err, newActive) = await _accountShipService.RecycleAsync(session.AccountId, packet.ShipSlotId, packet.ServiceProviderId);
        response.Success = ok; response.ErrorMessage = err ?? string.Empty; response.ActiveShipSlotId = newActive;
        SendBlueprintPacket(remoteEndPoint, NetMsgId.RecycleAccountShipResponse, response);
        // The inventory is refreshed only after a successful recycle.
        if (ok) await SendInventoryUpdateNew(session, remoteEndPoint);
    }

    /// <summary>
    /// Applies a module edit to an account ship. When the edited ship is the active one,
    /// its final DNA replaces the session's ship DNA.
    /// </summary>
    private async Task HandleApplyShipModuleEditRequest(
        ApplyShipModuleEditRequestPacket packet, IPEndPoint remoteEndPoint)
    {
        var session = _sessions.GetSession(remoteEndPoint);
        var response = new ApplyShipModuleEditResponsePacket { RequestId = packet.RequestId ?? string.Empty };
        if (session == null || !session.IsAuthenticated || _accountShipService == null)
        {
            response.ErrorMessage = "Not authenticated.";
            SendBlueprintPacket(remoteEndPoint, NetMsgId.ApplyShipModuleEditResponse, response);
            return;
        }
        var (ok, err, readyAt, totalCost) = await _accountShipService.ApplyModuleEditAsync(session.AccountId, packet, _inventoryService, _storePurchaseService);
        response.Success = ok; response.ErrorMessage = err ?? string.Empty;
        response.ReadyAtUtcTicks = readyAt; response.TotalCreditCost = totalCost;
        SendBlueprintPacket(remoteEndPoint, NetMsgId.ApplyShipModuleEditResponse, response);
        if (ok)
        {
            // Mirror the final DNA onto the session when editing the active ship.
            int activeSlotId = session.ActiveShipId > 0 ? session.ActiveShipId : 1;
            if (packet.ShipSlotId == activeSlotId && !string.IsNullOrWhiteSpace(packet.FinalShipDna))
                session.ShipVisualDNA = packet.FinalShipDna;
            await SendInventoryUpdateNew(session, remoteEndPoint);
        }
    }

    private void SendBlueprintPacket<T>(IPEndPoint remoteEndPoint, NetMsgId msgId, T packet)
    {
        // No exception handling here, unlike SendCommandResponse, so an encode or send error
        // reaches the calling handler.
        byte[] data = PacketCodec.Encode(msgId, packet!);
        _udpClient.Send(data, data.Length, remoteEndPoint);
    }

    // ==================== TRADE HANDLERS ====================

    private async Task HandleTradeNearbyPlayersRequest(TradeNearbyPlayersRequest packet, IPEndPoint remoteEndPoint)
    {
        var session = _sessions.GetSession(remoteEndPoint);
        // Both trade handlers drop requests silently when not ready. The trade service receives
        // the endpoint and sends any reply itself.
        if (session == null || !session.IsReady || _tradeService == null)
            return;

        await _tradeService.HandleNearbyPlayersRequest(packet, session, remoteEndPoint);
    }

    private async Task HandleTradeInviteRequest(TradeInviteRequest packet, IPEndPoint remoteEndPoint)
    {
        var session = _sessions.GetSession(remoteEndPoint);
        if (session == null || !session.IsReady || _tradeService == null)
            return;

        await _tradeService.HandleInviteRequest(packet, session, remoteEndPoint);
    }

}
