/*
 * Handles several per-packet and per-tick jobs of the UDP game server: database lookups of service
 * providers, rate-limited rejection and session-expired notices, ping replies, timeout sweeps,
 * asteroid field sends, and the snapshot broadcast wrapper. The handlers share the session table
 * `_sessions` and the single `_udpClient` that every reply goes through. Two endpoint-keyed
 * timestamp maps throttle the notices sent to clients that have no valid session. The fire-event
 * helpers turn each sender's pending fire events into parallel count and flat-index arrays, and
 * the snapshot wrapper measures build time and always drains per-tick state afterwards.
 */
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using VelteDor.Server.Services;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Server.Net;
using VelteDor.Server.Services;
using VelteDor.Server.World;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.World;
using VelteDor.Auth.Security;

namespace VelteDor.Server.Net;
using Microsoft.Extensions.DependencyInjection;
using VelteDor.Data;
using VelteDor.Data.Entities;
using VelteDor.Shared.World;

public partial class UdpGameServer : IDisposable
{
    /// <summary>
    /// Replies only if a database factory is configured and the endpoint owns a session, and only
    /// when some provider covers the position. In every other case, including no provider in range,
    /// nothing is sent.
    /// </summary>
    private async Task HandleServiceProviderRequest(ServiceProviderRequest packet, IPEndPoint remoteEndPoint)
    {
        try
        {
            if (_dbFactory == null) return;
            if (_sessions.GetSession(remoteEndPoint) == null) return;
            await using var db = await _dbFactory.CreateDbContextAsync();

            // Every provider row is loaded and then filtered in memory, so the cost grows with the
            // table size.
            var providers = await db.ServiceProviders.ToListAsync();

            // Calculate distance
            ulong effectiveUniverseSeedForProviders =
                RockIdBridge.UniverseSeedFromSectorSeed(_sectorSeed);

            // Keeps providers whose horizontal distance is within their own ServiceRadius and
            // takes the nearest one. OrderBy is stable, so equal distances resolve to the earlier
            // row in the list.
            var closest = providers
                .Select(p => {
                    // Disregard Y (height) and use X/Z only for bench distance
                    var delta = packet.Pos.DeltaTo(WorldPos.FromCell(p.CellX, p.CellY, p.CellZ, p.PosX, p.PosY, p.PosZ));
                    // Only the horizontal X/Z distance counts. A delta of X=3, Y=100, Z=4 gives 5,
                    // not about 100.1.
                    float dist = (float)Math.Sqrt(delta.X * delta.X + delta.Z * delta.Z);
                    return new { Provider = p, Dist = dist };
                })
                .Where(x => x.Dist <= x.Provider.ServiceRadius)
                .OrderBy(x => x.Dist)
                .FirstOrDefault();

            if (closest != null)
            {
                if (_verbose) Console.WriteLine($"[Service] Found {closest.Provider.DisplayName} at {closest.Dist:F1}m for request {packet.RequestId}");
                
                // Parse services JSON
                List<string> services = new();
                // Malformed JSON falls back to an empty list, and the provider info is still sent.
                try
                {
                    if (!string.IsNullOrEmpty(closest.Provider.ServicesJson))
                        services = System.Text.Json.JsonSerializer.Deserialize<List<string>>(closest.Provider.ServicesJson) ?? new();
                }
                catch { }

                var response = new ServiceProviderInfo
                {
                    RequestId = packet.RequestId,
                    ServiceProviderId = closest.Provider.ServiceProviderId,
                    DisplayName = closest.Provider.DisplayName,
                    ServiceRadius = closest.Provider.ServiceRadius,
                    Services = services
                };

                byte[] respBytes = PacketCodec.Encode(NetMsgId.ServiceProviderInfo, response);
                await _udpClient.SendAsync(respBytes, respBytes.Length, remoteEndPoint);
            }
        }
        catch (Exception ex)
        {
            // Every failure, database or send, is logged and swallowed, so the returned task never
            // faults.
            Console.WriteLine($"[Service] Error handling SP request: {ex.Message}");
        }
    }

    private async Task NotifyTokenRejectedAsync(string accessToken, IPEndPoint remoteEndPoint)
    {
        var nowUtc = DateTime.UtcNow;
        // Throttles notices per endpoint. A retry 1.5 s after the last notice is ignored, while
        // one at 2.1 s gets a fresh notice.
        if (_tokenRejectNotifyUtc.TryGetValue(remoteEndPoint, out var lastNotify) &&
            (nowUtc - lastNotify).TotalSeconds < 2)
        {
            // Client may retry ConnectHello during the response wait; do not spam notifies.
            return;
        }
        // Past 256 entries the whole map is cleared, which also resets the throttle for every
        // endpoint.
        if (_tokenRejectNotifyUtc.Count > 256) _tokenRejectNotifyUtc.Clear();
        _tokenRejectNotifyUtc[remoteEndPoint] = nowUtc;

        // The expired reason is chosen only when a token service exists and reports the token as
        // authentic but expired. Everything else gets the invalid reason.
        bool expired = _tokenService != null && _tokenService.IsExpiredButAuthentic(accessToken);
        string reason = expired ? TokenExpiredReason : TokenInvalidReason;
        Console.WriteLine(
            $"[Connect] REJECTED {remoteEndPoint}: access token {(expired ? "expired" : "not accepted")} - sent {reason}");

        // PlayerId is 0 because no session was established for this endpoint.
        var notify = new DisconnectNotify { PlayerId = 0, Reason = reason };
        byte[] notifyBytes = PacketCodec.Encode(NetMsgId.DisconnectNotify, notify);
        await _udpClient.SendAsync(notifyBytes, notifyBytes.Length, remoteEndPoint);
    }

    private void HandlePing(Ping ping, IPEndPoint remoteEndPoint)
    {
        // The last-heard time is refreshed before the session check, so each ping from a live
        // session pushes back its timeout.
        _sessions.UpdateLastHeard(remoteEndPoint);

        // An unknown endpoint gets a session-expired notice instead of a Pong. It uses the same
        // 2-second throttle and 256-entry reset as token rejects, but in a separate map.
        if (_sessions.GetSession(remoteEndPoint) == null)
        {
            var nowUtc = DateTime.UtcNow;
            if (_sessionExpiredNotifyUtc.TryGetValue(remoteEndPoint, out var last) &&
                (nowUtc - last).TotalSeconds < 2)
            {
                return;
            }
            if (_sessionExpiredNotifyUtc.Count > 256) _sessionExpiredNotifyUtc.Clear();
            _sessionExpiredNotifyUtc[remoteEndPoint] = nowUtc;

            var notify = new DisconnectNotify { PlayerId = 0, Reason = SessionExpiredReason };
            byte[] data = PacketCodec.Encode(NetMsgId.DisconnectNotify, notify);
            _udpClient.Send(data, data.Length, remoteEndPoint);
            Console.WriteLine($"[Session] Ping from unknown endpoint {remoteEndPoint} — sent {SessionExpiredReason}");
            return;
        }

        // Seq and ClientTimeMsUtc are echoed unchanged and the server's Unix-millisecond time is
        // added, letting the client pair the reply with its ping.
        var pong = new Pong
        {
            Seq = ping.Seq,
            ClientTimeMsUtc = ping.ClientTimeMsUtc,
            ServerTimeMsUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        byte[] responseData = PacketCodec.Encode(NetMsgId.Pong, pong);
        _udpClient.Send(responseData, responseData.Length, remoteEndPoint);
    }

    private void HandleTimeouts()
    {
        // RemoveTimedOut yields the sessions it removed. Each one has its open trades notified,
        // and authenticated ones are saved.
        foreach (var (endpoint, session) in _sessions.RemoveTimedOut(_sessionTimeout))
        {
            if (_verbose) Console.WriteLine($"[Disconnect] PlayerId={session.PlayerId} endpoint={endpoint} reason=timeout");
            
            _tradeService?.OnPlayerDisconnected(session.PlayerId);

            if (_dbFactory != null && session.IsAuthenticated)
            {
                // The save runs in the background and is not awaited, so the sweep does not block
                // on the database.
                _ = Task.Run(() => SavePlayerStateAsync(session));
            }
        }
    }


    private void SendAsteroids(IPEndPoint remoteEndPoint)
    {

        // The whole `_asteroids` list goes out in one datagram, and its encoded size is logged.
        var asteroidFieldPacket = new AsteroidField
        {
            Asteroids = _asteroids, 

            ServerTimeMsUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        byte[] asteroidBytes = PacketCodec.Encode(NetMsgId.AsteroidField, asteroidFieldPacket);
        _udpClient.Send(asteroidBytes, asteroidBytes.Length, remoteEndPoint);
        Console.WriteLine($"[Asteroids] Sent {_asteroids.Count} asteroids ({asteroidBytes.Length} bytes) to {remoteEndPoint}");
    }

    private void GenerateAsteroids()
    {
    }


    /// <summary>
    /// Per-fire-event module index counts, parallel to the flat module-indices array
    /// built by <see cref="BuildFireEventModuleIndicesFlat"/>.
    /// </summary>
    private static int[]? BuildFireEventModuleIndexCounts(List<PendingFireEvent> events)
    {
        // Null for no events keeps empty fire data out of the packet.
        if (events.Count == 0) return null;
        var counts = new int[events.Count];
        for (int i = 0; i < events.Count; i++)
            counts[i] = events[i].ModuleIndices?.Length ?? 0;
        return counts;
    }

    /// <summary>
    /// Flat module-indices array of all fire events; the per-event count is stored in a
    /// parallel <see cref="BuildFireEventModuleIndexCounts"/> array so each event's indices
    /// can be sliced back out.
    /// </summary>
    private static int[]? BuildFireEventModuleIndicesFlat(List<PendingFireEvent> events)
    {
        // Null on empty mirrors the count builder, so both arrays are null or non-null together.
        if (events.Count == 0) return null;
        var flat = new List<int>();
        for (int i = 0; i < events.Count; i++)
        {
            if (events[i].ModuleIndices != null) flat.AddRange(events[i].ModuleIndices);
        }
        return flat.ToArray();
    }

    /// <summary>
    /// Builds cached count/flat fire-data arrays for every player session and active
    /// GM-spawned entity that has pending fire events, keyed by player or entity id.
    /// </summary>
    private Dictionary<int, (int[] counts, int[] flat)> BuildFireEventArrayCache(
        List<(IPEndPoint ep, PlayerSession s)> allSessions)
    {
        var cache = new Dictionary<int, (int[] counts, int[] flat)>();
        foreach (var (_, sender) in allSessions)
        {
            // Only senders with pending events get an entry, which is also why the null-forgiving
            // results below cannot be null.
            if (sender.PendingFireEvents.Count == 0) continue;
            cache[sender.PlayerId] = (
                BuildFireEventModuleIndexCounts(sender.PendingFireEvents)!,
                BuildFireEventModuleIndicesFlat(sender.PendingFireEvents)!);
        }
        // GM-spawned entities go into the same dictionary, keyed by EntityId rather than PlayerId.
        foreach (var gmSpawn in _gmSpawnedEntityRegistry.GetAllActive())
        {
            if (gmSpawn.PendingFireEvents.Count == 0) continue;
            cache[gmSpawn.EntityId] = (
                BuildFireEventModuleIndexCounts(gmSpawn.PendingFireEvents)!,
                BuildFireEventModuleIndicesFlat(gmSpawn.PendingFireEvents)!);
        }
        return cache;
    }

    /// <summary>
    /// Spectator subset of fire events — only events from even-numbered bursts with
    /// <c>ShotIndexInBurst</c> of 1 or 2 are kept. Returns null arrays when nothing survives.
    /// </summary>
    private static (int[] sTargets, int[] sTypes, uint[] sMasks, int[]? sCounts, int[]? sFlat)
        BuildSpectatorFireEventData(List<PendingFireEvent> events)
    {
        List<PendingFireEvent>? spectatorEvents = null;
        for (int i = 0; i < events.Count; i++)
        {
            var fe = events[i];
            // Keeps an event only if BurstIndex is even and ShotIndexInBurst is 1 or 2. Burst 4
            // shot 1 survives, while burst 3, shot 3 and shot 0 are all dropped.
            if (fe.BurstIndex % 2 != 0) continue;
            if (fe.ShotIndexInBurst > 2) continue;
            if (fe.ShotIndexInBurst <= 0) continue;
            (spectatorEvents ??= new List<PendingFireEvent>()).Add(fe);
        }
        // When nothing survives, all five arrays are null, despite the non-nullable types of the
        // first three.
        if (spectatorEvents == null || spectatorEvents.Count == 0)
            return (null!, null!, null!, null, null);

        // The target, ammo and hit-mask arrays share indices with the count array, one slot per
        // kept event.
        var sTargets = spectatorEvents.Select(e => e.TargetEntityId).ToArray();
        var sTypes = spectatorEvents.Select(e => e.AmmoDefId).ToArray();
        var sMasks = spectatorEvents.Select(e => e.HitMask).ToArray();
        var sCounts = BuildFireEventModuleIndexCounts(spectatorEvents);
        var sFlat = BuildFireEventModuleIndicesFlat(spectatorEvents);
        return (sTargets, sTypes, sMasks, sCounts, sFlat);
    }

    private void BroadcastSnapshot()
    {
        // The session list is copied once, so the core build and the drain see the same set. With
        // no sessions the tick skips both the drain and the timing.
        var allSessions = _sessions.GetAll().ToList();
        if (allSessions.Count == 0) return;

        // The clock covers the core build plus the drain.
        _snapshotClock.Restart();
        try
        {
            BroadcastSnapshotCore(allSessions);
        }
        finally
        {
            // Draining in finally clears per-tick state even if the core build throws.
            DrainSnapshotTickState(allSessions);
            _snapshotClock.Stop();
            _snapshotBuildTotalMs += _snapshotClock.Elapsed.TotalMilliseconds;
            _snapshotBuildSamples++;
            if (allSessions.Count > _snapshotPeakSessions) _snapshotPeakSessions = allSessions.Count;

            // Every 600 ticks the average is printed and the stats reset. For example, 1200 ms
            // over 600 ticks prints 2.000 ms.
            if (_snapshotBuildSamples >= 600)
            {
                Console.WriteLine(
                    $"[Snapshot] build avg {_snapshotBuildTotalMs / _snapshotBuildSamples:F3} ms " +
                    $"over {_snapshotBuildSamples} ticks, peak {_snapshotPeakSessions} session(s)");
                _snapshotBuildTotalMs = 0;
                _snapshotBuildSamples = 0;
                _snapshotPeakSessions = 0;
            }
        }
    }
}
