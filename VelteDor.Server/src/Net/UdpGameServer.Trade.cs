/*
 * Routes trade packets from clients to the trade service and pushes dynamic asteroid spawns to
 * nearby players. Each trade handler finds the sender's session by endpoint, drops the packet if
 * there is no session, the session is not ready, or no trade service exists, and otherwise passes
 * the packet, session and endpoint straight through. The asteroid broadcast filters sessions by
 * sector and distance and records, per session, which asteroid ids were already sent.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Server.Services;
using VelteDor.Shared.World;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Data.Services;
using VelteDor.Auth;


namespace VelteDor.Server.Net;

public partial class UdpGameServer : IDisposable
{
    private static readonly int EnergyDrainIntervalTicks = 30;
    private static readonly TimeSpan AsteroidSpinResendInterval = TimeSpan.FromSeconds(10);

    private async Task BroadcastDynamicAsteroidsInZoneAsync(DynamicAsteroidRecord record)
    {
        foreach (var (ep, session) in _sessions.GetAll())
        {
            if (!session.IsAuthenticated || session.CurrentSectorId != record.SectorId) continue;
            var asteroidPos = record.Data.Position;
            // 1500 is the cut-off distance. A player 1600 away in the same sector is skipped here,
            // but because its id is not recorded yet, a later call can still send the asteroid
            // once the player is close enough.
            if (session.WorldPosition.DistanceTo(ref asteroidPos) > 1500) continue;
            // Add returning false means this session already holds the id, so each player gets a
            // given asteroid at most once. The id is recorded before the send is awaited.
            if (!session.DynamicAsteroidsSent.Add(record.Data.Id)) continue;
            await SendDynamicAsteroidSpawned(ep, record);
        }
    }

    /// <summary>
    /// Immutable bundle of the data chosen for one NPC: its entity id, state, distance, the send
    /// state, and flags for whether DNA is included and whether the NPC reappeared.
    /// </summary>
    private readonly struct NpcSnapshotPick
    {
        public NpcSnapshotPick(int entityId, EntityState state, double distance, bool sendDna, bool reappeared, NpcSendState sendState)
        {
            EntityId = entityId;
            State = state;
            Distance = distance;
            SendDna = sendDna;
            Reappeared = reappeared;
            SendState = sendState;
        }

        public int EntityId { get; }
        public EntityState State { get; }
        public double Distance { get; }
        public bool SendDna { get; }
        public bool Reappeared { get; }
        public NpcSendState SendState { get; }
    }

    /// <summary>
    /// All five trade handlers use the same guard and differ only in which trade service method
    /// they call. A dropped packet gets no reply.
    /// </summary>
    private async Task HandleTradeInviteReply(TradeInviteReply packet, IPEndPoint remoteEndPoint)
    {
        var session = _sessions.GetSession(remoteEndPoint);
        if (session == null || !session.IsReady || _tradeService == null) return;
        await _tradeService.HandleInviteReply(packet, session, remoteEndPoint);
    }

    private async Task HandleTradeOfferUpdate(TradeOfferUpdatePacket packet, IPEndPoint remoteEndPoint)
    {
        var session = _sessions.GetSession(remoteEndPoint);
        if (session == null || !session.IsReady || _tradeService == null) return;
        await _tradeService.HandleOfferUpdate(packet, session, remoteEndPoint);
    }

    private async Task HandleTradeLockToggle(TradeLockTogglePacket packet, IPEndPoint remoteEndPoint)
    {
        var session = _sessions.GetSession(remoteEndPoint);
        if (session == null || !session.IsReady || _tradeService == null) return;
        await _tradeService.HandleLockToggle(packet, session, remoteEndPoint);
    }

    private async Task HandleTradeConfirm(TradeConfirmPacket packet, IPEndPoint remoteEndPoint)
    {
        var session = _sessions.GetSession(remoteEndPoint);
        if (session == null || !session.IsReady || _tradeService == null) return;
        await _tradeService.HandleConfirm(packet, session, remoteEndPoint);
    }

    private async Task HandleTradeCancel(TradeCancelPacket packet, IPEndPoint remoteEndPoint)
    {
        var session = _sessions.GetSession(remoteEndPoint);
        if (session == null || !session.IsReady || _tradeService == null) return;
        await _tradeService.HandleCancel(packet, session, remoteEndPoint);
    }
}
