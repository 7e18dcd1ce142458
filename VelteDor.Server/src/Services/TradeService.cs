/*
 * Runs two-player item trades. A stored invite waits for the target's reply, and an accepted
 * invite creates a session kept by id and indexed by both player ids. Offer, lock, confirm and
 * cancel packets then change that session and rebroadcast its state to both sides. Once both
 * players are locked and confirmed, the offered stacks move between the two accounts inside one
 * database transaction, both inventories are resent and the session ends. The registry, send
 * delegate and inventory sender are supplied after construction through the Bind methods; without
 * the registry most handlers return early, and without the send delegate nothing reaches clients.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Server.Net;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services;

/// <summary>
/// Player-to-player trade sessions — invites, shared offers, lock/confirm, and atomic item swap.
/// </summary>
public sealed class TradeService
{
    private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;
    /// <summary>
    /// An invite older than this is dropped by PruneExpiredInvites; the test is strictly greater,
    /// so an invite aged exactly 90 seconds is still kept.
    /// </summary>
    private const double InviteExpirySeconds = 90;
    /// <summary>
    /// Largest distance in meters, within the same sector, allowed between the two players for
    /// invites, session creation, each offer, lock and confirm step, and the final swap.
    /// </summary>
    public const float TradeProximityMeters = 50f;
    /// <summary>
    /// Null until BindSessions runs; handlers check it and bail out or fail, because every player
    /// and endpoint lookup goes through it.
    /// </summary>
    private SessionRegistry? _sessionsRegistry;
    private Action<IPEndPoint, byte[]>? _send;
    /// <summary>
    /// Called after a successful swap to push a fresh inventory to each participant who can still
    /// be found.
    /// </summary>
    private Func<PlayerSession, IPEndPoint, Task>? _sendInventory;
    /// <summary>
    /// A pending invitation from one player to another, kept in _invites under InviteId.
    /// </summary>
    private sealed class TradeInvite
    {
        public Guid InviteId { get; init; }
        public int FromPlayerId { get; init; }
        public int TargetPlayerId { get; init; }
        public string ServiceProviderId { get; init; } = string.Empty;
        public DateTime CreatedUtc { get; init; }
    }
    /// <summary>
    /// Snapshot of a stack taken when it is added to an offer; state packets display it, while the
    /// swap reloads the stack from the database by StackId.
    /// </summary>
    private sealed class TradeOfferEntry
    {
        public Guid StackId { get; set; }
        public int DefinitionId { get; set; }
        public int Units { get; set; }
        public string MetaTag { get; set; } = string.Empty;
        public string? CustomData { get; set; }
    }
    /// <summary>
    /// State of one two-player trade. Offers, Locked and Confirmed each get one entry per
    /// participant when the session is created in HandleInviteReply.
    /// </summary>
    private sealed class TradeSession
    {
        public Guid SessionId { get; init; }
        public int PlayerAId { get; init; }
        public int PlayerBId { get; init; }
        public string ServiceProviderId { get; init; } = string.Empty;
        public Dictionary<int, List<TradeOfferEntry>> Offers { get; } = new();
        public Dictionary<int, bool> Locked { get; } = new();
        public Dictionary<int, bool> Confirmed { get; } = new();
        public float StationPosX { get; set; }
        public float StationPosY { get; set; }
        public float StationPosZ { get; set; }
        /// <summary>
        /// Pose captured at session creation and returned by TryGetTradeMovementLock while the
        /// trade stays open.
        /// </summary>
        public Dictionary<int, WorldPos> FrozenPosition { get; } = new();
        public Dictionary<int, Quatf> FrozenRotation { get; } = new();
        public float StationRadius { get; set; } = TradeProximityMeters;
    }

    private readonly ConcurrentDictionary<Guid, TradeInvite> _invites = new();
    /// <summary>
    /// Active sessions by id; creation adds a session here together with both players' entries in
    /// _playerSessionId, and EndSession removes all three.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TradeSession> _sessions = new();
    /// <summary>
    /// Reverse index from player id to the session that player is in; IsPlayerInActiveTrade and the
    /// "already trading" checks read only this map.
    /// </summary>
    private readonly ConcurrentDictionary<int, Guid> _playerSessionId = new();
    /// <summary>
    /// Holds at most one pending invite per target: a new invite to the same target replaces the
    /// earlier one, and RemoveInvite clears this entry together with _invites.
    /// </summary>
    private readonly ConcurrentDictionary<int, Guid> _pendingInviteByTarget = new();

    public TradeService(IDbContextFactory<GameAuthDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// The three Bind methods must run before packets arrive, or the handlers that depend on them
    /// do nothing.
    /// </summary>
    public void BindSessions(SessionRegistry sessions) => _sessionsRegistry = sessions;
    public void BindSend(Action<IPEndPoint, byte[]> send) => _send = send;
    public void BindSendInventory(Func<PlayerSession, IPEndPoint, Task> sendInventory) => _sendInventory = sendInventory;

    public bool IsPlayerInActiveTrade(int playerId) => _playerSessionId.ContainsKey(playerId);

    /// <summary>Frozen movement for players locked on the trading panel.</summary>
    public bool TryGetTradeMovementLock(int playerId, out WorldPos frozenPosition, out Quatf frozenRotation)
    {
        // Defaults are handed back whenever the result is false.
        frozenPosition = default;
        frozenRotation = default;

        if (!_playerSessionId.TryGetValue(playerId, out var sessionId)
            || !_sessions.TryGetValue(sessionId, out var session))
            return false;

        // Each query also rechecks range: if the player's own session or the partner can't be
        // found, or the two are apart by sector or by more than 50 m, the trade ends for both and
        // no lock is reported. For example, a partner drifting to 60 m ends the trade on the next
        // query.
        if (_sessionsRegistry != null)
        {
            var self = _sessionsRegistry.GetSessionByPlayerId(playerId);
            if (self == null
                || !TryGetTradePartner(session, playerId, out var partner)
                || !ArePlayersWithinTradeRange(self, partner!))
            {
                EndSession(session, "Ships moved too far apart.");
                return false;
            }
        }

        // True only when both pose entries exist for this player; they are written once, when the
        // session is created.
        return session.FrozenPosition.TryGetValue(playerId, out frozenPosition)
               && session.FrozenRotation.TryGetValue(playerId, out frozenRotation);
    }

    public void OnPlayerDisconnected(int playerId)
    {
        // The mapping and the session are removed first, so the removals inside EndSession become
        // no-ops. Passing playerId as the excluded player means only the partner gets the end
        // notice.
        if (_playerSessionId.TryRemove(playerId, out var sessionId)
            && _sessions.TryRemove(sessionId, out var session))
        {
            EndSession(session, "Partner disconnected.", playerId);
            return;
        }

        // A player not in a session loses the first pending invite found where they are sender or
        // target, which also clears that invite's target index entry.
        var invite = _invites.Values.FirstOrDefault(i => i.FromPlayerId == playerId || i.TargetPlayerId == playerId);
        if (invite != null)
            RemoveInvite(invite.InviteId);
    }

    public async Task HandleNearbyPlayersRequest(TradeNearbyPlayersRequest request,
        PlayerSession requester, IPEndPoint endpoint)
    {
        // The response always carries an error text; which text depends only on whether the
        // registry is bound.
        var response = new TradeNearbyPlayersResponse();
        if (_sessionsRegistry == null)
        {
            response.Error = "Trading unavailable.";
            await SendAsync(endpoint, NetMsgId.TradeNearbyPlayersResponse, response);
            return;
        }

        response.Error = "Use radar to trade with nearby pilots.";
        await SendAsync(endpoint, NetMsgId.TradeNearbyPlayersResponse, response);
    }

    public async Task HandleInviteRequest(TradeInviteRequest request, PlayerSession requester, IPEndPoint endpoint)
    {
        // Without a registry no reply is sent, whereas each later failure notifies the requester.
        if (_sessionsRegistry == null) return;

        // Checks run in this order and the first failure is reported to the requester: bad or self
        // target, requester already trading, target offline, target not authenticated or ready,
        // different sector, out of range, target already trading.
        if (request.TargetPlayerId <= 0 || request.TargetPlayerId == requester.PlayerId)
        {
            await NotifyInviteFailed(endpoint, "Player", "Invalid trade target.");
            return;
        }

        if (_playerSessionId.ContainsKey(requester.PlayerId))
        {
            await NotifyInviteFailed(endpoint, "Player", "You are already in a trade.");
            return;
        }

        var target = _sessionsRegistry.GetEndpointByPlayerId(request.TargetPlayerId);
        var targetSession = _sessionsRegistry.GetSessionByPlayerId(request.TargetPlayerId);
        if (target == null || targetSession == null)
        {
            await NotifyInviteFailed(endpoint, "Player", "That player is no longer online.");
            return;
        }

        if (!targetSession.IsAuthenticated || !targetSession.IsReady)
        {
            await NotifyInviteFailed(endpoint, targetSession.PlayerName, "That player is not ready to trade yet.");
            return;
        }

        if (targetSession.CurrentSectorId != requester.CurrentSectorId)
        {
            await NotifyInviteFailed(endpoint, targetSession.PlayerName, $"{targetSession.PlayerName} is not in this sector.");
            return;
        }

        if (!ArePlayersWithinTradeRange(requester, targetSession))
        {
            await NotifyInviteFailed(endpoint, targetSession.PlayerName, "GET CLOSER");
            return;
        }

        if (_playerSessionId.ContainsKey(targetSession.PlayerId))
        {
            await NotifyInviteFailed(endpoint, targetSession.PlayerName, $"{targetSession.PlayerName} is already trading.");
            return;
        }

        // Stale invites are swept first; then any invite still pending for this target is
        // discarded, so the target only ever holds the newest invite.
        PruneExpiredInvites();
        if (_pendingInviteByTarget.TryGetValue(targetSession.PlayerId, out var existingInviteId))
            RemoveInvite(existingInviteId);

        var invite = new TradeInvite
        {
            InviteId = Guid.NewGuid(),
            FromPlayerId = requester.PlayerId,
            TargetPlayerId = targetSession.PlayerId,
            ServiceProviderId = string.Empty,
            CreatedUtc = DateTime.UtcNow
        };

        // Both maps are written so that HandleInviteReply can find the invite by id and a later
        // invite can find it by target.
        _invites[invite.InviteId] = invite;
        _pendingInviteByTarget[targetSession.PlayerId] = invite.InviteId;

        await SendAsync(target, NetMsgId.TradeInviteNotify, new TradeInviteNotify
        {
            InviteId = invite.InviteId,
            FromPlayerId = requester.PlayerId,
            FromPlayerName = requester.PlayerName,
            ServiceProviderId = string.Empty
        });
    }

    public async Task HandleInviteReply(TradeInviteReply reply, PlayerSession responder, IPEndPoint endpoint)
    {
        if (_sessionsRegistry == null) return;
        // Replies to unknown invites, or from anyone other than the invited player, are ignored
        // without a reply.
        if (!_invites.TryGetValue(reply.InviteId, out var invite)) return;
        if (invite.TargetPlayerId != responder.PlayerId) return;

        // The invite is removed before any further check, so it can be answered only once; if the
        // requester has gone offline, the reply is dropped with no message.
        RemoveInvite(invite.InviteId);

        var requesterEndpoint = _sessionsRegistry.GetEndpointByPlayerId(invite.FromPlayerId);
        var requesterSession = _sessionsRegistry.GetSessionByPlayerId(invite.FromPlayerId);
        if (requesterEndpoint == null || requesterSession == null) return;

        if (!reply.Accept)
        {
            await SendAsync(requesterEndpoint, NetMsgId.TradeInviteDeniedNotify, new TradeInviteDeniedNotify
            {
                TargetPlayerName = responder.PlayerName,
                Message = $"{responder.PlayerName} is not looking to trade right now"
            });
            return;
        }

        // Either player may have joined another trade since the invite was sent; in that case, or
        // when they are out of range, the accept is ignored and no one is notified.
        if (_playerSessionId.ContainsKey(invite.FromPlayerId) || _playerSessionId.ContainsKey(invite.TargetPlayerId))
            return;

        if (!ArePlayersWithinTradeRange(requesterSession, responder))
            return;

        var session = new TradeSession
        {
            SessionId = Guid.NewGuid(),
            PlayerAId = invite.FromPlayerId,
            PlayerBId = invite.TargetPlayerId,
            ServiceProviderId = string.Empty,
            StationRadius = TradeProximityMeters
        };

        // Both participants start with an empty offer and unlocked, unconfirmed flags, so every
        // later lookup by either id finds an entry.
        session.Offers[invite.FromPlayerId] = new List<TradeOfferEntry>();
        session.Offers[invite.TargetPlayerId] = new List<TradeOfferEntry>();
        session.Locked[invite.FromPlayerId] = false;
        session.Locked[invite.TargetPlayerId] = false;
        session.Confirmed[invite.FromPlayerId] = false;
        session.Confirmed[invite.TargetPlayerId] = false;

        if (requesterSession != null)
        {
            session.FrozenPosition[invite.FromPlayerId] = requesterSession.WorldPosition;
            session.FrozenRotation[invite.FromPlayerId] = requesterSession.Rotation;
        }
        if (responder != null)
        {
            session.FrozenPosition[invite.TargetPlayerId] = responder.WorldPosition;
            session.FrozenRotation[invite.TargetPlayerId] = responder.Rotation;
        }

        // The session is registered and both players indexed before the first broadcast, so any
        // packet either side sends next finds it.
        _sessions[session.SessionId] = session;
        _playerSessionId[invite.FromPlayerId] = session.SessionId;
        _playerSessionId[invite.TargetPlayerId] = session.SessionId;

        await BroadcastSessionStateAsync(session);
    }

    public async Task HandleOfferUpdate(TradeOfferUpdatePacket packet, PlayerSession player, IPEndPoint endpoint)
    {
        // Guards: the session exists, the sender belongs to it, the sender has not locked their
        // own offer, both players are still in range, and StackId parses as a Guid. Any failure
        // drops the packet silently.
        if (!_sessions.TryGetValue(packet.SessionId, out var session)) return;
        if (!TryGetPlayerSide(session, player.PlayerId, out _)) return;
        if (session.Locked.GetValueOrDefault(player.PlayerId)) return;
        if (!await ValidateAtStationAsync(session, player)) return;
        if (!Guid.TryParse(packet.StackId, out var stackId)) return;

        var offer = session.Offers[player.PlayerId];
        if (packet.Add)
        {
            // Adding a stack that is already offered is ignored.
            if (offer.Any(o => o.StackId == stackId)) return;

            await using var db = await _dbFactory.CreateDbContextAsync();
            var stack = await db.InventoryStacks.Include(s => s.Storage)
                .FirstOrDefaultAsync(s => s.StackId == stackId);
            // The stack must exist and sit in storage owned by the sender's account; stacks with
            // definition id 1 are refused.
            if (stack == null || stack.Storage.OwnerAccountId != player.AccountId) return;
            if (stack.DefinitionId == 1) return;

            // The entry records units and tags as read now; the swap later moves the stack as it
            // stands in the database at that time.
            offer.Add(new TradeOfferEntry
            {
                StackId = stack.StackId,
                DefinitionId = stack.DefinitionId,
                Units = stack.Units,
                MetaTag = stack.MetaTag,
                CustomData = stack.CustomData
            });
        }
        else
        {
            // Removing a stack that is not in the offer changes nothing, but confirmations are
            // still reset and state is still sent.
            offer.RemoveAll(o => o.StackId == stackId);
        }

        // Any change to an offer clears both confirmations, so a confirm always refers to the
        // offers as they stood after the last change.
        ResetConfirmations(session);
        await BroadcastSessionStateAsync(session);
    }

    public async Task HandleLockToggle(TradeLockTogglePacket packet, PlayerSession player, IPEndPoint endpoint)
    {
        if (!_sessions.TryGetValue(packet.SessionId, out var session)) return;
        if (!TryGetPlayerSide(session, player.PlayerId, out _)) return;
        if (!await ValidateAtStationAsync(session, player)) return;

        // The lock flag comes straight from the packet. ResetConfirmations then clears both
        // players' confirms on every toggle, locking included.
        session.Locked[player.PlayerId] = packet.Locked;
        if (!packet.Locked)
            session.Confirmed[player.PlayerId] = false;

        ResetConfirmations(session);
        await BroadcastSessionStateAsync(session);
    }

    public async Task HandleConfirm(TradeConfirmPacket packet, PlayerSession player, IPEndPoint endpoint)
    {
        if (!_sessions.TryGetValue(packet.SessionId, out var session)) return;
        if (!TryGetPlayerSide(session, player.PlayerId, out var partnerId)) return;
        // A confirm is accepted only when both sides are locked; otherwise it is ignored with no
        // broadcast.
        if (!session.Locked.GetValueOrDefault(player.PlayerId) || !session.Locked.GetValueOrDefault(partnerId))
            return;
        if (!await ValidateAtStationAsync(session, player)) return;

        session.Confirmed[player.PlayerId] = true;
        // The first confirmer only triggers a state broadcast so the partner sees it; the second
        // confirm runs the swap. For example, A confirms and both get state, then B confirms and
        // ExecuteTradeAsync runs.
        if (!session.Confirmed.GetValueOrDefault(partnerId))
        {
            await BroadcastSessionStateAsync(session);
            return;
        }

        var (success, error) = await ExecuteTradeAsync(session);
        if (!success)
        {
            // A failed swap ends the session, with the error text such as "Partner inventory is
            // full." as the reason.
            EndSession(session, error ?? "Trade failed.");
            return;
        }

        // Inventories are pushed before the end notice; a participant whose session or endpoint
        // can't be found is skipped.
        if (_sessionsRegistry != null && _sendInventory != null)
        {
            foreach (var participantId in new[] { session.PlayerAId, session.PlayerBId })
            {
                var participant = _sessionsRegistry.GetSessionByPlayerId(participantId);
                var ep = _sessionsRegistry.GetEndpointByPlayerId(participantId);
                if (participant != null && ep != null)
                    await _sendInventory(participant, ep);
            }
        }

        EndSession(session, "Trade completed.", completed: true);
    }

    public Task HandleCancel(TradeCancelPacket packet, PlayerSession player, IPEndPoint endpoint)
    {
        // Only a participant of an existing session can cancel; cancelledByPlayerId lets the
        // canceller get their own wording.
        if (!_sessions.TryGetValue(packet.SessionId, out var session))
            return Task.CompletedTask;
        if (!TryGetPlayerSide(session, player.PlayerId, out _)) return Task.CompletedTask;

        EndSession(session, $"{player.PlayerName} cancelled the trade.", cancelledByPlayerId: player.PlayerId);
        return Task.CompletedTask;
    }

    private async Task<(bool Success, string? Error)> ExecuteTradeAsync(TradeSession session)
    {
        // Range is checked again here because players may have moved after confirming.
        if (_sessionsRegistry == null) return (false, "Trading unavailable.");

        var sessionA = _sessionsRegistry.GetSessionByPlayerId(session.PlayerAId);
        var sessionB = _sessionsRegistry.GetSessionByPlayerId(session.PlayerBId);
        if (sessionA == null || sessionB == null)
            return (false, "Partner offline.");
        if (!ArePlayersWithinTradeRange(sessionA, sessionB))
            return (false, "Players are too far apart.");

        // One context and one transaction cover every move, so either all offered stacks change
        // owner or none do.
        await using var db = await _dbFactory.CreateDbContextAsync();
        await using var txn = await db.Database.BeginTransactionAsync();

        try
        {
            // The plan is built from both offers before anything moves: A's stacks go from A's
            // account to B's, then B's stacks go the other way.
            var movePlan = new List<(Guid fromAccount, Guid toAccount, Guid stackId)>();
            foreach (var entry in session.Offers.GetValueOrDefault(session.PlayerAId) ?? new List<TradeOfferEntry>())
                movePlan.Add((sessionA.AccountId, sessionB.AccountId, entry.StackId));
            foreach (var entry in session.Offers.GetValueOrDefault(session.PlayerBId) ?? new List<TradeOfferEntry>())
                movePlan.Add((sessionB.AccountId, sessionA.AccountId, entry.StackId));

            foreach (var (fromAccount, toAccount, stackId) in movePlan)
            {
                var moved = await MoveStackBetweenAccountsInTxnAsync(db, fromAccount, toAccount, stackId);
                // On the first failed move the transaction is rolled back and that move's error
                // returned; SaveChanges is never reached, so tracked changes are not written.
                if (!moved.Success)
                {
                    await txn.RollbackAsync();
                    return (false, moved.Error);
                }
            }

            // Changes are saved only after every move has succeeded, then committed.
            await db.SaveChangesAsync();
            await txn.CommitAsync();
            return (true, null);
        }
        catch (Exception ex)
        {
            // Any exception also rolls back, and its message becomes the end reason shown to both
            // players.
            await txn.RollbackAsync();
            return (false, ex.Message);
        }
    }

    private async Task<InventoryResult> MoveStackBetweenAccountsInTxnAsync(
        GameAuthDbContext db, Guid fromAccountId, Guid toAccountId, Guid stackId)
    {
        // The stack is reloaded inside the transaction; one that is gone, or now owned by another
        // account, fails with "Trade item no longer available."
        var stack = await db.InventoryStacks.Include(s => s.Storage)
            .FirstOrDefaultAsync(s => s.StackId == stackId);
        if (stack == null || stack.Storage.OwnerAccountId != fromAccountId)
            return InventoryResult.Fail("Trade item no longer available.");

        var def = await db.ItemDefinitions.FindAsync(stack.DefinitionId);
        if (def == null) return InventoryResult.Fail("Item definition not found.");

        // Units come from the tracked original value, as loaded into this context. The moved
        // volume is units times VolumePerUnit: 5 units at 2.0 each gives 10.
        var units = db.Entry(stack).Property(s => s.Units).OriginalValue;
        var deltaVolume = units * def.VolumePerUnit;

        // The destination is chosen before the source is touched, so a full partner inventory
        // fails with no changes made.
        var dest = await FindDestinationContainerAsync(db, toAccountId, deltaVolume);
        if (dest == null) return InventoryResult.Fail("Partner inventory is full.");

        var src = stack.Storage;
        // The source's used volume drops by the same amount, clamped at zero. Version is bumped on
        // both containers to mark the change.
        src.UsedVolume -= deltaVolume;
        if (src.UsedVolume < 0) src.UsedVolume = 0;
        src.Version++;
        // If the current Units exceed the moved amount, the remainder stays; otherwise the stack
        // is removed from the context.
        if (stack.Units > units) stack.Units -= units;
        else db.InventoryStacks.Remove(stack);

        // The merge target is a stack in the destination container with the same definition and
        // MetaTag. After the query, entries this context already marked Deleted are skipped, such
        // as a stack removed by an earlier move in the same trade.
        var destStack = (await db.InventoryStacks.Where(s =>
            s.StorageId == dest.StorageId &&
            s.DefinitionId == stack.DefinitionId &&
            s.MetaTag == stack.MetaTag).ToListAsync())
            .FirstOrDefault(s => db.Entry(s).State != Microsoft.EntityFrameworkCore.EntityState.Deleted);

        if (destStack != null)
            destStack.Units += units;
        else
        {
            // With no match, a new stack with a fresh id copies the definition, tag and custom
            // data; a merged stack keeps its own CustomData.
            db.InventoryStacks.Add(new InventoryStack
            {
                StackId = Guid.NewGuid(),
                StorageId = dest.StorageId,
                DefinitionId = stack.DefinitionId,
                Units = units,
                MetaTag = stack.MetaTag,
                CustomData = stack.CustomData
            });
        }

        dest.UsedVolume += deltaVolume;
        dest.Version++;

        return InventoryResult.Ok();
    }

    /// <summary>
    /// The account's containers are tried with the default first, then those without a ShipSlotId
    /// before those with one. The first where UsedVolume plus the need is at most Capacity wins:
    /// with capacity 100 and 95 used, a need of 5 fits and 6 does not. Null if none fits.
    /// </summary>
    private static async Task<StorageContainer?> FindDestinationContainerAsync(
        GameAuthDbContext db, Guid accountId, double volumeNeeded)
    {
        var containers = await db.StorageContainers
            .Where(c => c.OwnerAccountId == accountId)
            .OrderByDescending(c => c.IsDefault)
            .ThenBy(c => c.ShipSlotId == null ? 0 : 1)
            .ToListAsync();

        foreach (var c in containers)
        {
            if (c.UsedVolume + volumeNeeded <= c.Capacity)
                return c;
        }
        return null;
    }

    /// <summary>
    /// Each player is sent their own view, with the other player as partner.
    /// </summary>
    private async Task BroadcastSessionStateAsync(TradeSession session)
    {
        if (_sessionsRegistry == null) return;

        await SendStateToPlayerAsync(session, session.PlayerAId, session.PlayerBId);
        await SendStateToPlayerAsync(session, session.PlayerBId, session.PlayerAId);
    }

    private async Task SendStateToPlayerAsync(TradeSession session, int viewerId, int partnerId)
    {
        if (_sessionsRegistry == null) return;

        var viewer = _sessionsRegistry.GetEndpointByPlayerId(viewerId);
        var partner = _sessionsRegistry.GetSessionByPlayerId(partnerId);
        // A viewer whose endpoint is gone, or whose partner can't be found, gets no update.
        if (viewer == null || partner == null) return;

        // The partner's items are revealed only once the partner has locked; until then
        // PartnerOffer is an empty list, while SelfOffer always shows the viewer's own items.
        var partnerLocked = session.Locked.GetValueOrDefault(partnerId);
        var state = new TradeSessionStatePacket
        {
            SessionId = session.SessionId,
            PartnerPlayerId = partnerId,
            PartnerPlayerName = partner.PlayerName,
            SelfOffer = ToOfferDtos(session.Offers.GetValueOrDefault(viewerId)),
            PartnerOffer = partnerLocked ? ToOfferDtos(session.Offers.GetValueOrDefault(partnerId)) : new List<TradeOfferItemDto>(),
            SelfLocked = session.Locked.GetValueOrDefault(viewerId),
            PartnerLocked = partnerLocked,
            SelfConfirmed = session.Confirmed.GetValueOrDefault(viewerId),
            PartnerConfirmed = session.Confirmed.GetValueOrDefault(partnerId),
            Active = true
        };

        await SendAsync(viewer, NetMsgId.TradeSessionState, state);
    }

    private static List<TradeOfferItemDto> ToOfferDtos(List<TradeOfferEntry>? entries)
    {
        // A missing offer list becomes an empty list, and a null MetaTag becomes an empty string.
        if (entries == null) return new();
        return entries.Select(e => new TradeOfferItemDto
        {
            StackId = e.StackId.ToString(),
            DefinitionId = e.DefinitionId,
            Quantity = e.Units,
            MetaTag = e.MetaTag ?? string.Empty
        }).ToList();
    }

    /// <summary>
    /// The session and both index entries are removed first, so later packets for it are ignored.
    /// Then each participant with an endpoint, other than excludePlayerId, gets an inactive state
    /// packet.
    /// </summary>
    private void EndSession(TradeSession session, string reason, int excludePlayerId = 0,
        bool completed = false, int cancelledByPlayerId = 0)
    {
        _sessions.TryRemove(session.SessionId, out _);
        _playerSessionId.TryRemove(session.PlayerAId, out _);
        _playerSessionId.TryRemove(session.PlayerBId, out _);

        if (_sessionsRegistry == null) return;

        foreach (var pid in new[] { session.PlayerAId, session.PlayerBId })
        {
            if (excludePlayerId == pid) continue;
            var ep = _sessionsRegistry.GetEndpointByPlayerId(pid);
            if (ep == null) continue;

            var partnerId = pid == session.PlayerAId ? session.PlayerBId : session.PlayerAId;
            var partner = _sessionsRegistry.GetSessionByPlayerId(partnerId);
            // The reason is chosen per recipient: completion overrides everything, the canceller
            // sees "You have canceled the trade.", and the partner sees the reason that names the
            // canceller.
            var displayReason = completed
                ? "Trade completed."
                : cancelledByPlayerId != 0 && pid == cancelledByPlayerId
                    ? "You have canceled the trade."
                    : reason;
            // The returned task is discarded; SendAsync hands the bytes to the send delegate
            // before it returns.
            _ = SendAsync(ep, NetMsgId.TradeSessionState, new TradeSessionStatePacket
            {
                SessionId = session.SessionId,
                PartnerPlayerId = partnerId,
                PartnerPlayerName = partner?.PlayerName ?? "Player",
                Active = false,
                EndReason = displayReason
            });
        }
    }

    private void RemoveInvite(Guid inviteId)
    {
        // Clears the invite from both maps; an id already removed is a no-op.
        if (!_invites.TryRemove(inviteId, out var invite)) return;
        _pendingInviteByTarget.TryRemove(invite.TargetPlayerId, out _);
    }

    private void PruneExpiredInvites()
    {
        // Iterates over a copy so entries can be removed during the loop.
        foreach (var invite in _invites.Values.ToList())
        {
            if ((DateTime.UtcNow - invite.CreatedUtc).TotalSeconds > InviteExpirySeconds)
                RemoveInvite(invite.InviteId);
        }
    }

    private async Task NotifyInviteFailed(IPEndPoint requesterEndpoint, string targetPlayerName, string message)
    {
        await SendAsync(requesterEndpoint, NetMsgId.TradeInviteDeniedNotify, new TradeInviteDeniedNotify
        {
            TargetPlayerName = targetPlayerName,
            Message = message
        });
    }

    private static void ResetConfirmations(TradeSession session)
    {
        // Both flags are cleared, whichever player acted.
        session.Confirmed[session.PlayerAId] = false;
        session.Confirmed[session.PlayerBId] = false;
    }

    /// <summary>
    /// Also yields the partner's id; false when the player is not in this session.
    /// </summary>
    private static bool TryGetPlayerSide(TradeSession session, int playerId, out int partnerId)
    {
        partnerId = 0;
        if (session.PlayerAId == playerId) { partnerId = session.PlayerBId; return true; }
        if (session.PlayerBId == playerId) { partnerId = session.PlayerAId; return true; }
        return false;
    }

    private bool ValidateTradeProximity(TradeSession session, PlayerSession player)
    {
        if (_sessionsRegistry == null) return false;
        if (!TryGetTradePartner(session, player.PlayerId, out var partner)) return false;
        return ArePlayersWithinTradeRange(player, partner!);
    }

    /// <summary>
    /// Only the partner-range check from ValidateTradeProximity decides the result.
    /// </summary>
    private async Task<bool> ValidateAtStationAsync(TradeSession session, PlayerSession player)
    {
        await Task.CompletedTask;
        return ValidateTradeProximity(session, player);
    }

    private static bool ArePlayersWithinTradeRange(PlayerSession a, PlayerSession b)
    {
        // Fails on null, a different sector, or a distance over 50 m; exactly 50 m passes.
        if (a == null || b == null) return false;
        if (a.CurrentSectorId != b.CurrentSectorId) return false;
        return a.WorldPosition.DistanceTo(b.WorldPosition) <= TradeProximityMeters;
    }

    private bool TryGetTradePartner(TradeSession session, int playerId, out PlayerSession? partner)
    {
        partner = null;
        if (_sessionsRegistry == null) return false;

        // The player is assumed to be a participant: any id other than PlayerAId maps to A as the
        // partner.
        var partnerId = session.PlayerAId == playerId ? session.PlayerBId : session.PlayerAId;
        if (partnerId <= 0) return false;

        partner = _sessionsRegistry.GetSessionByPlayerId(partnerId);
        return partner != null;
    }

    private async Task<ServiceProvider?> LoadProviderAsync(string serviceProviderId)
    {
        if (string.IsNullOrWhiteSpace(serviceProviderId)) return null;
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.ServiceProviders.FindAsync(serviceProviderId);
    }

    private static bool HasTradingService(ServiceProvider provider)
    {
        if (string.IsNullOrWhiteSpace(provider.ServicesJson)) return false;
        try
        {
            var services = JsonSerializer.Deserialize<List<string>>(provider.ServicesJson) ?? new List<string>();
            return services.Any(s => string.Equals(s, "Trading", StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    private static bool IsPlayerAtStation(PlayerSession player, ServiceProvider provider)
    {
        var pos = WorldPos.FromCell(provider.CellX, provider.CellY, provider.CellZ,
            provider.PosX, provider.PosY, provider.PosZ);
        return player.WorldPosition.DistanceTo(pos) <= provider.ServiceRadius;
    }

    private static bool IsPlayerAtStoredStation(PlayerSession player, TradeSession session)
    {
        var pos = WorldPos.FromMeters(session.StationPosX, session.StationPosY, session.StationPosZ);
        return player.WorldPosition.DistanceTo(pos) <= session.StationRadius;
    }

    private async Task SendAsync<T>(IPEndPoint endpoint, NetMsgId msgId, T payload)
    {
        // Nothing is sent until BindSend has run; otherwise the payload is encoded by PacketCodec
        // and passed to the bound delegate.
        if (_send == null) return;
        var packet = PacketCodec.Encode(msgId, payload);
        _send(endpoint, packet);
        await Task.CompletedTask;
    }
}
