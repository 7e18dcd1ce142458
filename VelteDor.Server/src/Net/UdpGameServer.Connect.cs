/*
 * Admits a client that sent a ConnectHello, running one ordered pipeline: wire revision check,
 * access-token validation (required or optional), local account lookup or creation with role
 * resolution, then the gate and capacity checks. It then takes over any live session of the same
 * account, binds a session, and for authenticated players loads saved state, ship stats (with
 * fallbacks) and inventory. Finally it sends ConnectAccept and exchanges ship visual DNA between
 * the newcomer, other players and GM-spawned NPCs. Some refusals send a DisconnectNotify with
 * PlayerId 0, while others only return. It works on the shared _sessions table and _udpClient
 * socket.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.EntityFrameworkCore;
using VelteDor.Shared;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Gameplay;
using VelteDor.Server.Services;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Shared.Combat;
using VelteDor.Shared.World;
using VelteDor.Server;
using VelteDor.Auth.Configuration;

namespace VelteDor.Server.Net
{
    public partial class UdpGameServer : IDisposable
    {
        /// <summary>
        /// The steps run in a fixed order: each check can return early, and a session is only bound
        /// after every rejection point has passed, so a refused client never gets a session.
        /// </summary>
        private async Task HandleConnect(IPEndPoint remoteEndPoint, ConnectHello hello)
    {
        // Revision 3 is also the ProtocolVersion written into ConnectAccept below, so the two must
        // be changed together.
        if (hello.ProtocolVersion != 3)
        {
            Console.WriteLine(
                $"[Connect] REJECTED {remoteEndPoint}: wire revision mismatch - " +
                $"client={hello.ProtocolVersion} server=3. " +
                "One side needs updating.");

            // PlayerId is 0 because no session or player id has been assigned to this endpoint
            // yet.
            var mismatch = new DisconnectNotify { PlayerId = 0, Reason = ProtocolMismatchReason };
            var bytes = PacketCodec.Encode(NetMsgId.DisconnectNotify, mismatch);
            await _udpClient.SendAsync(bytes, bytes.Length, remoteEndPoint);
            return;
        }

        // These defaults mean an anonymous client: a Guid.Empty account skips the database lookup,
        // the duplicate-session takeover and the state loading further down.
        Guid connectAccountId = Guid.Empty;
        VelteDor.Shared.Protocol.UserRole connectUserRole = default;
        string connectTokenUsername = string.Empty;
        if (_requireAuth)
        {
            // When auth is required, a missing token ends the attempt silently: no
            // DisconnectNotify is sent back.
            if (string.IsNullOrEmpty(hello.AccessToken))
            {
                if (_verbose)
                    Console.WriteLine($"[Connect] REJECTED {remoteEndPoint}: missing access token");
                return;
            }

            if (_tokenService == null)
            {
                Console.WriteLine($"[ERROR] Token validation required but TokenService is null!");
                return;
            }

            // The out values are only used when validation succeeds; a failed token is handed to
            // NotifyTokenRejectedAsync before returning.
            if (!TryValidateConnectAccessToken(hello.AccessToken, out connectAccountId, out connectUserRole, out connectTokenUsername))
            {
                await NotifyTokenRejectedAsync(hello.AccessToken, remoteEndPoint);
                return;
            }

            if (_verbose)
                Console.WriteLine(
                    $"[Connect] Authenticated: accountId={connectAccountId} Role={connectUserRole} from {remoteEndPoint}");
        }
        else
        {
            // With auth optional, a bad or expired token does not refuse the client; it simply
            // continues as anonymous with an empty account id.
            if (!string.IsNullOrEmpty(hello.AccessToken) && _tokenService != null)
            {
                if (_verbose)
                    Console.WriteLine($"[Connect] Token provided, validating...");
                if (TryValidateConnectAccessToken(hello.AccessToken, out Guid accountId, out var role, out var username))
                {
                    connectAccountId = accountId;
                    connectUserRole = role;
                    connectTokenUsername = username;
                    if (_verbose)
                        Console.WriteLine($"[Connect] Token valid! accountId={connectAccountId} Role={connectUserRole}");
                }
                else if (_verbose)
                {
                    Console.WriteLine($"[Connect] Token validation FAILED (invalid/expired)");
                }
            }
            else if (_verbose)
            {
                bool hasToken = !string.IsNullOrEmpty(hello.AccessToken);
                bool hasTokenService = _tokenService != null;
                Console.WriteLine($"[Connect] No auth: hasToken={hasToken} hasTokenService={hasTokenService}");
            }
        }

        string? connectUsername = null;

        // Stays 0 for anonymous clients and is passed to BindOrCreate as is.
        int admittedPlayerId = 0;
        // If an account id is known but no database factory is configured, admittedPlayerId stays
        // 0 and the PlayerId check below refuses the client.
        if (connectAccountId != Guid.Empty && _dbFactory != null)
        {
            await using var admitDb = await _dbFactory.CreateDbContextAsync();
            var admitted = await admitDb.Accounts
                .FirstOrDefaultAsync(a => a.AccountId == connectAccountId);

            if (admitted == null)
            {
                // A valid token for an account this server has never seen creates the local row,
                // using the username carried in the token.
                admitted = await CreateLocalAccountFromTokenAsync(
                    admitDb, connectAccountId, connectTokenUsername);

                if (admitted == null)
                {
                    Console.WriteLine(
                        $"[Connect] REJECTED {remoteEndPoint}: could not create a local account for {connectAccountId}");
                    return;
                }

                Console.WriteLine(
                    $"[Connect] First join on this server: {admitted.Username} " +
                    $"(AccountId {connectAccountId}, PlayerId {admitted.PlayerId})");
            }

            // Any non-Active status refuses the client without sending it a notice.
            if (admitted.Status != AccountStatus.Active)
            {
                Console.WriteLine(
                    $"[Connect] REJECTED {remoteEndPoint}: account {connectAccountId} is {admitted.Status} on this server");
                return;
            }

            // The role expiry check only runs when the admin bootstrap did not apply, and its
            // change is saved right here.
            if (await ApplyServerAdminBootstrapAsync(admitDb, admitted, connectTokenUsername))
            {
                Console.WriteLine(
                    $"[Connect] {admitted.Username} is this server's Admin (SERVER_ADMIN_ACCOUNT_ID)");
            }
            else if (AccountRoleHelper.ApplyExpiryIfNeeded(admitted))
            {
                await admitDb.SaveChangesAsync();
            }
            // An Admin role from the token always wins; otherwise the role stored on the local
            // account replaces the token's role. For example, a GameMaster token whose account row
            // holds a lower role ends up with that lower role.
            connectUserRole = connectUserRole == VelteDor.Shared.Protocol.UserRole.Admin
                ? connectUserRole
                : admitted.Role;
            admittedPlayerId = admitted.PlayerId;
            if (!string.IsNullOrWhiteSpace(admitted.Username))
                connectUsername = admitted.Username.Trim();
        }

        // Catches both an account row whose PlayerId is not positive and the case of no database
        // factory.
        if (connectAccountId != Guid.Empty && admittedPlayerId <= 0)
        {
            Console.WriteLine($"[Connect] REJECTED {remoteEndPoint}: account {connectAccountId} has no PlayerId");
            return;
        }

        var admin = AdminSettings;
        // Relies on UserRole ordering: when the gates are closed, only GameMaster and higher roles
        // get in.
        if (admin != null &&
            !admin.GatesOpen &&
            connectUserRole < VelteDor.Shared.Protocol.UserRole.GameMaster)
        {
            Console.WriteLine(
                $"[Connect] REJECTED {remoteEndPoint}: the gates are closed " +
                $"({connectUsername} is {connectUserRole}).");

            var refusal = new DisconnectNotify { PlayerId = 0, Reason = GatesClosedReason };
            var bytes = PacketCodec.Encode(NetMsgId.DisconnectNotify, refusal);
            await _udpClient.SendAsync(bytes, bytes.Length, remoteEndPoint);
            return;
        }

        // Gets the local account's trimmed username when there is one, and falls back to the
        // token's username otherwise.
        TryAdoptHostAccessPass(hello.AccessToken, connectUserRole, connectUsername ?? connectTokenUsername);

        // The capacity check is skipped when the account already has a session, because that
        // session is replaced below and the player count does not grow. Staff are measured against
        // IsFullForStaff, whose ceiling the log shows as AbsoluteMax.
        if (Capacity != null &&
            !_sessions.HasSessionForAccount(connectAccountId) &&
            (connectUserRole >= VelteDor.Shared.Protocol.UserRole.GameMaster
                ? Capacity.IsFullForStaff(_sessions.PlayerCount)
                : Capacity.IsFull(_sessions.PlayerCount)))
        {
            Console.WriteLine(
                $"[Connect] REJECTED {remoteEndPoint}: the server is full " +
                $"({_sessions.PlayerCount}/{Capacity.MaxPlayers}" +
                (connectUserRole >= VelteDor.Shared.Protocol.UserRole.GameMaster
                    ? $", staff ceiling {Capacity.AbsoluteMax}"
                    : string.Empty) + ").");

            var refusal = new DisconnectNotify { PlayerId = 0, Reason = ServerFullReason };
            var bytes = PacketCodec.Encode(NetMsgId.DisconnectNotify, refusal);
            await _udpClient.SendAsync(bytes, bytes.Length, remoteEndPoint);
            return;
        }

        // Holds the pose of a live session being replaced, so a player who reconnects mid-flight
        // keeps their current place rather than the last saved one.
        bool savedStateReplacedLiveSession = false;
        var savedStateReplacementPosition = default(VelteDor.Shared.World.WorldPos);
        var savedStateReplacementRotation = default(VelteDor.Shared.Protocol.Quatf);


        if (connectAccountId != Guid.Empty)
        {
            // The old session is removed before BindOrCreate so the new one does not collide with
            // it. Its vitals are persisted before LoadPlayerStateAsync reads the saved state back.
            var existingByAccount = _sessions.RemoveByAccountId(connectAccountId);
            if (existingByAccount != null)
            {
                var (oldEndpoint, oldSession) = existingByAccount.Value;
                savedStateReplacedLiveSession = oldSession.HasKnownPosition;
                savedStateReplacementPosition = oldSession.WorldPosition;
                savedStateReplacementRotation = oldSession.Rotation;

                await PersistSessionVitalsAsync(oldSession, "reconnect");


                // A different endpoint means a second client holds the account, so the old one is
                // kicked. The same endpoint is treated as that client reconnecting, with no kick.
                if (!oldEndpoint.Equals(remoteEndPoint))
                {
                    if (_verbose)
                        Console.WriteLine($"[Connect] Kicking duplicate session for account {connectAccountId} (PlayerId {oldSession.PlayerId}) from {oldEndpoint}");

                    KickPlayer(oldSession, oldEndpoint, "New connection detected");
                }
                else if (_verbose)
                {
                    Console.WriteLine($"[Connect] Same-endpoint reconnect from {oldEndpoint}, reusing session data");
                }
            }
        }

        var session = _sessions.BindOrCreate(
            remoteEndPoint,
            hello.PlayerName,
            hello.RequestedSectorId,
            connectAccountId,
            admittedPlayerId);
        session.Role = connectUserRole;
        // The token is kept only on authenticated sessions; anonymous sessions hold null.
        session.AccessToken = session.IsAuthenticated ? hello.AccessToken : null;
        session.TutorialInProgress = hello.TutorialInProgress;
        if (!string.IsNullOrWhiteSpace(connectUsername))
            session.PlayerName = connectUsername.Length > 24 ? connectUsername.Substring(0, 24) : connectUsername;

        // True when the session was last heard less than a second ago. It only gates the verbose
        // log line.
        bool freshSession = session.LastHeardUtc == DateTime.UtcNow
            || (DateTime.UtcNow - session.LastHeardUtc).TotalSeconds < 1.0;
        if (freshSession && _verbose)
        {
            string identity = session.IsAuthenticated ? $"accountId={session.AccountId}" : "unauthenticated";
            Console.WriteLine($"[Connect] PlayerId={session.PlayerId} name={session.PlayerName} sector={session.CurrentSectorId} {identity} endpoint={remoteEndPoint}");
        }

        ShipStats? shipStats = null;

        // Anonymous sessions skip state, stats and inventory, so shipStats stays null. Their
        // ConnectAccept then carries no ShipStats and no stats update is sent.
        if (session.IsAuthenticated)
        {
            try
            {
                await LoadPlayerStateAsync(session);
                // LoadPlayerStateAsync sets the pose from saved data; this puts back the pose
                // captured from the replaced live session.
                if (savedStateReplacedLiveSession)
                {
                    session.WorldPosition = savedStateReplacementPosition;
                    session.Rotation = savedStateReplacementRotation;
                    Console.WriteLine(
                        $"[Connect] {session.PlayerName}: replaced a live session - keeping its " +
                        $"position {savedStateReplacementPosition} instead of the saved one.");
                }
                // healToFull is false so the structure loaded from saved state is kept rather than
                // reset to full.
                var recalculatedShipStats = await RecalcSessionStatsAsync(
                    session,
                    ShipVisualDNA.ResolveStartingDna(session.ShipVisualDNA),
                    healToFull: false);
                shipStats = recalculatedShipStats;
            }

            catch (Exception ex)
            {
                // A failure here is logged and the connection goes on; shipStats can stay null and
                // MaxStructure zero, which the block below handles.
                Console.WriteLine($"[Connect] ERROR loading player state: {ex.Message}");
            }

            // A maximum structure of zero or less means stats never resolved, so they are
            // recomputed from the default starting hull (null DNA).
            if (session.MaxStructure <= 0f)
            {
                Console.WriteLine(
                    $"[Connect] {session.PlayerName} has no ship stats (structure 0/0). " +
                    "Retrying with the default hull.");
                try
                {
                    var retried = await RecalcSessionStatsAsync(
                        session,
                        ShipVisualDNA.ResolveStartingDna(null),
                        healToFull: false);
                    shipStats = retried;
                }

                catch (Exception ex)
                {
                    Console.WriteLine($"[Connect] Default-hull recalculation also failed: {ex.Message}");
                }

                if (session.MaxStructure <= 0f)
                {
                    // Last resort: the fallback frame's MaxStructure is used and current structure
                    // is set to full, so the ship never joins with a 0 maximum.
                    session.MaxStructure =
                        VelteDor.Server.Services.FrameDefinitionService
                            .LegacyShuttleOneFallback().MaxStructure;
                    session.CurrentStructure = session.MaxStructure;
                    Console.WriteLine(
                        $"[Connect] Falling back to the frame's base structure " +
                        $"({session.MaxStructure:F0}) for {session.PlayerName}. " +
                        "Check frame_definitions and the item database on this server.");
                }
            }

            try
            {
                // Which inventory message format is sent depends on whether an inventory service
                // is configured. A failure here does not stop the connect.
                if (_inventoryService != null)
                    await SendInventoryUpdateNew(session, remoteEndPoint);
                else
                    await SendInventoryUpdate(session, remoteEndPoint);
            }

            catch (Exception ex)
            {
                Console.WriteLine($"[Connect] ERROR sending inventory: {ex} (Continuing connection)");
            }
        }

        // Marks the session live and anchors the tutorial spawn to the final pose, after any
        // live-session pose has been restored.
        session.IsReady = true;
        session.HasKnownPosition = true;
        session.SectorSeed = _sectorSeed;
        session.TutorialSpawnAnchor = WorldPosConvert.ToVec3f(session.WorldPosition);
        session.TutorialSpawnForward =
            VelteDor.Shared.Tutorial.TutorialAsteroidPlacement
                .ForwardFromRotation(session.Rotation);
        session.HasTutorialSpawnAnchor = true;
        // Refreshes the last-heard time so the new session is not treated as idle right away.
        _sessions.UpdateLastHeard(remoteEndPoint);

        // Stamps the current server time and tick so the client can line up its clock with the
        // server's. The sector seed also yields the universe seed.
        var connectAccept = new ConnectAccept
        {
            ProtocolVersion = 3,
            PlayerId = session.PlayerId,
            ServerTickRateHz = TickRateHz,
            SnapshotRateHz = SnapshotRateHz,
            SectorId = session.CurrentSectorId,
            SectorSeed = _sectorSeed,
            ServerTimeMsUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ServerTickAtSend = _serverTick,
            SpawnPosition = session.WorldPosition,
            SpawnRotation = session.Rotation,
            ShipVisualDNA = session.ShipVisualDNA,
            ShipStats = shipStats != null
                ? ShipStatsService.ToSnapshot(shipStats, session)
                : null,
            SessionRole = (int)session.Role,
            WorldChecksum = GeneratorVersion.Checksum(),
            UniverseSeed = RockIdBridge.UniverseSeedFromSectorSeed(_sectorSeed),
        };
        var acceptBytes = PacketCodec.Encode(NetMsgId.ConnectAccept, connectAccept);
        // Sent synchronously and before any other packet below, so ConnectAccept leaves first.
        _udpClient.Send(acceptBytes, acceptBytes.Length, remoteEndPoint);

        // A separate stats update follows the accept only when stats were resolved.
        if (shipStats != null)
            SendShipStatsUpdate(remoteEndPoint, shipStats, session);


        // A player with ship stats who joins at zero structure and is not already awaiting
        // reconstruction has the destruction handled again, so the client sees its ship as destroyed.
        if (shipStats != null && session.CurrentStructure <= 0f && !session.AwaitingReconstruction)
        {
            Console.WriteLine($"[Destruction] {session.PlayerName} connected at 0 structure — re-sending destruction event.");
            _playerDestructionService?.TryHandleDestruction(session);
        }

        // The newcomer is sent its own ship DNA in the same UpdateShipVisuals form it receives for
        // other entities.
        if (!string.IsNullOrEmpty(session.ShipVisualDNA))
        {
            var selfVisualPacket = new UpdateShipVisualsPacket
            {
                EntityId = session.PlayerId,
                DnaString = session.ShipVisualDNA,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            var sendBytes = PacketCodec.Encode(NetMsgId.UpdateShipVisuals, selfVisualPacket);
            _udpClient.Send(sendBytes, sendBytes.Length, remoteEndPoint);
            if (_verbose)
                Console.WriteLine($"[Connect] Sent self UpdateShipVisuals ({session.ShipVisualDNA.Length} chars) to PlayerId={session.PlayerId}");
        }

        // This one snapshot, which leaves out the newcomer and players awaiting reconstruction,
        // drives both directions of the visuals exchange. It is not filtered by sector.
        var existing = _sessions.GetAll()
            .Where(kv => kv.Item2.PlayerId != session.PlayerId && !kv.Item2.AwaitingReconstruction)
            .ToList();

        foreach (var (_, otherSession) in existing)
        {

            // Players without DNA are skipped; the newcomer gets no visuals packet for them.
            if (!string.IsNullOrEmpty(otherSession.ShipVisualDNA))
            {
                var visualsPacket = new UpdateShipVisualsPacket
                {
                    EntityId = otherSession.PlayerId,
                    DnaString = otherSession.ShipVisualDNA,
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                };
                var visualsBytes = PacketCodec.Encode(NetMsgId.UpdateShipVisuals, visualsPacket);
                _udpClient.Send(visualsBytes, visualsBytes.Length, remoteEndPoint);
            }
        }

        // GM-spawned NPCs are limited to the newcomer's current sector, unlike the player list
        // above.
        foreach (var gmNpc in _gmSpawnedEntityRegistry
            .GetActiveInSector(session.CurrentSectorId))
        {
            if (!string.IsNullOrEmpty(gmNpc.ShipDna))
                SendShipVisualsTo(remoteEndPoint, gmNpc.EntityId, gmNpc.ShipDna);
        }

        // The newcomer's DNA is encoded once and sent to every endpoint in the snapshot, so
        // existing players can draw the new ship.
        if (!string.IsNullOrEmpty(session.ShipVisualDNA))
        {
            var newPlayerVisualPacket = new UpdateShipVisualsPacket
            {
                EntityId = session.PlayerId,
                DnaString = session.ShipVisualDNA,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            var newPlayerVisualBytes = PacketCodec.Encode(NetMsgId.UpdateShipVisuals, newPlayerVisualPacket);
            foreach (var (otherEndPoint, _) in existing)
            {
                _udpClient.Send(newPlayerVisualBytes, newPlayerVisualBytes.Length, otherEndPoint);
            }
        }
    }
    }
}
