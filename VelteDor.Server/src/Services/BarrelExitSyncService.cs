/*
 * Stores each player's muzzle offsets relative to the ship, keyed by DNA module index. Accepted
 * client uploads are relayed to the player's zone, and server-side firing resolves a world origin
 * from the stored offsets. Uploads and zone broadcasts are each throttled to once per second per
 * session, using timestamps kept on the PlayerSession. BindBroadcast must be called for relaying
 * to happen, but uploads are stored without it.
 */
using System;
using System.Threading.Tasks;
using VelteDor.Server.Net;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.Protocol.Serialization;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services;

/// <summary>Replicates barrel muzzle-local offsets so other clients ray from correct origins.</summary>
public class BarrelExitSyncService
{
    /// <summary>
    /// MinClientUploadInterval throttles how often a session's offsets can be replaced.
    /// MinZoneBroadcastInterval throttles how often they are relayed to the zone.
    /// </summary>
    private static readonly TimeSpan MinClientUploadInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MinZoneBroadcastInterval = TimeSpan.FromSeconds(1);

    private Func<PlayerSession, byte[], Task>? _broadcastToZone;

    public void BindBroadcast(Func<PlayerSession, byte[], Task> broadcastToZone)
    {
        _broadcastToZone = broadcastToZone;
    }

    public bool TryHandleClientUpload(PlayerSession session, BarrelExitSync request)
    {
        if (session == null || request == null)
            return false;
        // A client may only update its own offsets.
        if (request.PlayerId != session.PlayerId)
            return false;
        if (request.DnaModuleIndices == null || request.OffsetsFromShip == null)
            return false;

        var count = request.DnaModuleIndices.Length;
        // Each module needs three floats. Example: 2 indices require at least 6 offsets. Any
        // floats beyond count*3 are ignored.
        if (count == 0 || request.OffsetsFromShip.Length < count * 3)
            return false;

        var now = DateTime.UtcNow;
        // The throttle only applies once offsets exist, so the first upload, or one after the
        // offsets were cleared, is always accepted.
        if (session.BarrelExitOffsetsFromShip.Count > 0 &&
            now - session.LastBarrelExitClientUploadUtc < MinClientUploadInterval)
            return false;
        session.LastBarrelExitClientUploadUtc = now;

        // The upload replaces the whole set. If a module index is repeated, the later triple wins.
        session.BarrelExitOffsetsFromShip.Clear();
        for (var i = 0; i < count; i++)
        {
            var baseIdx = i * 3;
            session.BarrelExitOffsetsFromShip[request.DnaModuleIndices[i]] = new Vec3f(
                request.OffsetsFromShip[baseIdx],
                request.OffsetsFromShip[baseIdx + 1],
                request.OffsetsFromShip[baseIdx + 2]);
        }

        if (_broadcastToZone != null &&
            now - session.LastBarrelExitZoneBroadcastUtc >= MinZoneBroadcastInterval)
        {
            session.LastBarrelExitZoneBroadcastUtc = now;
            var bcast = BuildBroadcast(session);
            var bytes = PacketCodec.Encode(NetMsgId.BarrelExitSyncBroadcast, bcast);
            // Fire-and-forget: the send is not awaited, so this method returns before delivery
            // completes.
            _ = _broadcastToZone(session, bytes);
        }

        return true;
    }

    public static BarrelExitSync BuildBroadcast(PlayerSession session)
    {
        var n = session.BarrelExitOffsetsFromShip.Count;
        var modules = new byte[n];
        var offsets = new float[n * 3];
        var i = 0;
        // Flattens the dictionary into parallel arrays in its enumeration order. Module i's offset
        // sits at offsets[3i] through offsets[3i+2], which matches the layout that
        // TryHandleClientUpload reads.
        foreach (var kv in session.BarrelExitOffsetsFromShip)
        {
            modules[i] = kv.Key;
            var o = i * 3;
            offsets[o] = kv.Value.X;
            offsets[o + 1] = kv.Value.Y;
            offsets[o + 2] = kv.Value.Z;
            i++;
        }

        return new BarrelExitSync
        {
            PlayerId = session.PlayerId,
            DnaModuleIndices = modules,
            OffsetsFromShip = offsets
        };
    }

    /// <summary>World fire origin for server-authored rays.</summary>
    public static WorldPos ResolveBarrelWorldPosition(PlayerSession session, byte dnaModuleIndex)
    {
        // The stored offset is added to the ship's world position exactly as uploaded. Modules
        // with no entry fire from the ship position itself.
        if (session.BarrelExitOffsetsFromShip.TryGetValue(dnaModuleIndex, out var off))
        {
            var shipWorld = session.WorldPosition;
            return shipWorld.Offset(new Vec3d(off.X, off.Y, off.Z));
        }

        return session.WorldPosition;
    }
}
