/*
 * Keeps one player session per network endpoint in a concurrent dictionary and serves it to the
 * rest of the server. BindOrCreate is the connect path: it reuses the endpoint's session when the
 * supplied identity matches and refreshes its name, sector and ready flag, or otherwise builds a
 * new session. The new session gets the persistent player id if one is given, or else an id drawn
 * from a locked counter. Lookups by endpoint are direct, while lookups by player id or account
 * scan every session. Timeouts rely on callers refreshing LastHeardUtc through UpdateLastHeard,
 * and RemoveTimedOut returns what it evicts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using VelteDor.Shared.World;

namespace VelteDor.Server.Net;

public class SessionRegistry
{
    /// <summary>
    /// IPEndPoint compares address and port by value, so a packet from the same address and port
    /// finds the same session.
    /// </summary>
    private readonly ConcurrentDictionary<IPEndPoint, PlayerSession> _sessions = new();
    /// <summary>
    /// Ephemeral ids start at 100000 and are only advanced under _playerIdLock, so two concurrent
    /// connects cannot draw the same id.
    /// </summary>
    private int _nextEphemeralPlayerId = 100000;
    private readonly object _playerIdLock = new();

    // Creates or finds the session of an endpoint. A reconnect from the same endpoint with the same
    // identity keeps its session, while a different account or persistent player id on the same endpoint
    // gets a fresh session instead of taking over the previous one's position and sector.
    public PlayerSession BindOrCreate(IPEndPoint endpoint, string playerName, int requestedSectorId, Guid accountId = default, int persistentPlayerId = 0)
    {
        // A mismatch counts only for values the caller supplied: an empty accountId or a
        // persistentPlayerId of 0 never forces a new session. For example, an endpoint holding
        // player 7 that reconnects with persistent id 9 loses its old session and gets a fresh one
        // for player 9.
        if (_sessions.TryGetValue(endpoint, out var existing) &&
            ((accountId != Guid.Empty && existing.AccountId != accountId) ||
             (persistentPlayerId > 0 && existing.PlayerId != persistentPlayerId)))
        {
            Console.WriteLine($"[Session] Endpoint {endpoint} identity change: " +
                              $"player {existing.PlayerId} account {existing.AccountId} -> player {persistentPlayerId} account {accountId}");
            _sessions.TryRemove(endpoint, out _);
            // Clearing the reference sends the flow into the creation branch below, as if the
            // endpoint were unknown.
            existing = null;
        }

        if (existing == null)
        {
            // A positive persistent id keeps the given account; the ephemeral path stores
            // Guid.Empty as the account whatever was passed.
            var created = persistentPlayerId > 0
                ? CreateSession(playerName, requestedSectorId, accountId, persistentPlayerId)
                : CreateEphemeralSession(playerName, requestedSectorId);
            _sessions[endpoint] = created;
            return created;
        }

        // On reuse, the ids are overwritten only when supplied, while name, sector and last-heard
        // time are always refreshed and IsReady goes back to false.
        if (persistentPlayerId > 0)
        {
            existing.PlayerId = persistentPlayerId;
        }
        if (accountId != Guid.Empty)
        {
            existing.AccountId = accountId;
        }
        existing.PlayerName = SanitizePlayerName(playerName);
        existing.CurrentSectorId = requestedSectorId;
        existing.LastHeardUtc = DateTime.UtcNow;
        existing.IsReady = false;
        return existing;
    }

    // Backward-compatible wrapper used by existing code paths.
    public PlayerSession GetOrCreate(IPEndPoint endpoint, string playerName, int requestedSectorId, Guid accountId = default, int persistentPlayerId = 0)
    {
        return BindOrCreate(endpoint, playerName, requestedSectorId, accountId, persistentPlayerId);
    }

    /// <summary>
    /// Builds a session at the world origin with identity rotation (0,0,0,1) and zero velocity;
    /// BindOrCreate calls it only with a positive id, so the throw is reached only through a direct
    /// call with id 0 or less.
    /// </summary>
    private static PlayerSession CreateSession(string playerName, int requestedSectorId, Guid accountId, int persistentPlayerId)
    {
        int playerId;
        if (persistentPlayerId > 0)
        {
            playerId = persistentPlayerId;
        }
        else
        {
            // No authenticated character id was supplied.
            throw new InvalidOperationException("Authenticated connect requires a persistent player id.");
        }

        return new PlayerSession
        {
            PlayerId = playerId,
            AccountId = accountId,
            PlayerName = SanitizePlayerName(playerName),
            CurrentSectorId = requestedSectorId,
            LastHeardUtc = DateTime.UtcNow,
            WorldPosition = WorldPos.FromMeters(0, 0, 0),
            Rotation = new Shared.Protocol.Quatf(0, 0, 0, 1),
            Velocity = new Shared.Protocol.Vec3f(0, 0, 0),
        };
    }

    private PlayerSession CreateEphemeralSession(string playerName, int requestedSectorId)
    {
        int playerId;
        lock (_playerIdLock)
        {
            // Post-increment hands out the current value: the first ephemeral session gets 100000,
            // the next 100001.
            playerId = _nextEphemeralPlayerId++;
        }
        return new PlayerSession
        {
            PlayerId = playerId,
            AccountId = Guid.Empty,
            PlayerName = SanitizePlayerName(playerName),
            CurrentSectorId = requestedSectorId,
            LastHeardUtc = DateTime.UtcNow,
            WorldPosition = WorldPos.FromMeters(0, 0, 0),
            Rotation = new Shared.Protocol.Quatf(0, 0, 0, 1),
            Velocity = new Shared.Protocol.Vec3f(0, 0, 0),
        };
    }

    // Returns the session for an endpoint, or null if none exists.
    public PlayerSession GetSession(IPEndPoint endpoint)
    {
        _sessions.TryGetValue(endpoint, out var session);
        return session;
    }

    public int PlayerCount => _sessions.Count;

    /// <summary>
    /// True while the world holds a session for this authenticated account.
    /// </summary>
    public bool HasSessionForAccount(Guid accountId)
    {
        // Guid.Empty never matches, even though every ephemeral session stores it.
        if (accountId == Guid.Empty)
        {
            return false;
        }

        foreach (var session in _sessions.Values)
        {
            if (session.AccountId == accountId)
            {
                return true;
            }
        }

        return false;
    }

    public PlayerSession GetSessionByPlayerId(int playerId)
    {
        // Ids of 0 or less return null without scanning; if several sessions share an id,
        // whichever the enumeration reaches first is returned.
        if (playerId <= 0)
        {
            return null;
        }

        foreach (var kvp in _sessions)
        {
            if (kvp.Value.PlayerId == playerId)
            {
                return kvp.Value;
            }
        }

        return null;
    }

    public IPEndPoint GetEndpointByPlayerId(int playerId)
    {
        if (playerId <= 0)
        {
            return null;
        }

        foreach (var kvp in _sessions)
        {
            if (kvp.Value.PlayerId == playerId)
            {
                return kvp.Key;
            }
        }

        return null;
    }

    public void UpdateLastHeard(IPEndPoint endpoint)
    {
        // Unknown endpoints are ignored; this timestamp is the one RemoveTimedOut measures
        // against.
        if (_sessions.TryGetValue(endpoint, out var session))
        {
            session.LastHeardUtc = DateTime.UtcNow;
        }
    }

    public bool Remove(IPEndPoint endpoint)
    {
        return _sessions.TryRemove(endpoint, out _);
    }

    public IEnumerable<(IPEndPoint Endpoint, PlayerSession Session)> GetAll()
    {
        // Enumerates the live dictionary lazily rather than a copy, so changes made during
        // enumeration may or may not show up.
        return _sessions.Select(kvp => (kvp.Key, kvp.Value));
    }

    // Removes and returns every timed-out session, so the caller can evict each player from their sector.
    public List<(IPEndPoint Endpoint, PlayerSession Session)> RemoveTimedOut(TimeSpan timeout)
    {
        var now = DateTime.UtcNow;
        var removed = new List<(IPEndPoint, PlayerSession)>();
        foreach (var kvp in _sessions)
        {
            // The comparison is strict: with a 30 s timeout, a session last heard exactly 30 s ago
            // stays. TryRemove succeeds for only one caller, so a session is returned by at most
            // one removal.
            if (now - kvp.Value.LastHeardUtc > timeout
                && _sessions.TryRemove(kvp.Key, out var session))
            {
                removed.Add((kvp.Key, session));
            }
        }
        return removed;
    }

    public (IPEndPoint Endpoint, PlayerSession Session)? RemoveByAccountId(Guid accountId)
    {
        if (accountId == Guid.Empty)
        {
            return null;
        }

        // With no match, FirstOrDefault yields a default pair whose Value is null, which is what
        // the check below relies on.
        var entry = _sessions.FirstOrDefault(kvp => kvp.Value.AccountId == accountId);
        if (entry.Value != null)
        {
            _sessions.TryRemove(entry.Key, out var session);
            return (entry.Key, session);
        }

        return null;
    }

    public (IPEndPoint Endpoint, PlayerSession Session)? RemoveByPlayerId(int playerId)
    {
        var entry = _sessions.FirstOrDefault(kvp => kvp.Value.PlayerId == playerId);
        // A pair is returned only when this call actually removed the entry.
        if (entry.Value != null && _sessions.TryRemove(entry.Key, out var session))
        {
            return (entry.Key, session);
        }

        return null;
    }

    /// <summary>
    /// Null, empty or whitespace-only names become "Player"; otherwise the name is trimmed and cut
    /// to 24 characters, so "  Alice  " becomes "Alice" and a 30-character name keeps its first 24.
    /// </summary>
    private static string SanitizePlayerName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Player";
        }
        name = name.Trim();
        return name.Length <= 24 ? name : name[..24];
    }
}
