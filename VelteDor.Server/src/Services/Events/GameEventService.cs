using VelteDor.Data.Entities;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services.Events;

/// <summary>
/// The admin-authored event layer. It owns three things:
/// <para>1. The catalog of triggers used by the registered events, so admins
/// can build events against the real trigger list.</para>
/// <para>2. The ticked loop for server-side triggers —
/// see <see cref="TickAsync"/>.</para>
/// <para>3. Executing a client-reported trigger — see
/// <see cref="HandleClientTriggerAsync"/>.</para>
/// </summary>
public sealed class GameEventService
{
    /// <summary>
    /// Shared by both the client-reported path and the tick loop, so a cooldown started by one
    /// blocks the other for the same player and event.
    /// </summary>
    private readonly List<GameEventDefinition> _events;
    /// <summary>
    /// Keyed by player and event id, so each player's cooldown runs separately per event. Entries
    /// are only ever added or overwritten, never removed.
    /// </summary>
    private readonly Dictionary<(int PlayerId, string EventId), DateTime> _lastFiredUtc = new();

    public GameEventService(List<GameEventDefinition> events)
    {
        _events = events;
    }

    /// <summary>
    /// The catalog of triggers, one entry per distinct trigger id
    /// (case-insensitive) across the registered events, in registration order.
    /// </summary>
    public List<SpawnTriggerCatalogEntryDto> BuildCatalog()
    {
        // Case-insensitive, so "Shooting" and "shooting" across two events give one catalog entry,
        // taken from the first event registered.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<SpawnTriggerCatalogEntryDto> catalog = new();
        foreach (GameEventDefinition definition in _events)
        {
            if (seen.Add(definition.Trigger.TriggerId))
            {
                catalog.Add(definition.ToCatalogEntry());
            }
        }

        return catalog;
    }

    /// <summary>
    /// A client says a client-reported trigger went off on its machine.
    /// Fires every client-reported event bound to that trigger id, subject to
    /// each event's per-player cooldown. The client is never trusted to say
    /// which event fired — only that the trigger happened; the anchor is
    /// resolved by <see cref="ResolveAnchor"/>.
    /// </summary>
    public async Task<SpawnTriggerFiredResponse> HandleClientTriggerAsync(
        Net.PlayerSession session,
        SpawnTriggerFiredRequest request)
    {
        // Surrounding whitespace is trimmed before matching, so " Shooting " finds the same events
        // as "Shooting".
        string triggerId = request.TriggerId?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(triggerId))
        {
            return new SpawnTriggerFiredResponse { Success = false, Error = "Trigger id is required." };
        }

        SpawnTriggerFiredResponse response = new()
        {
            TriggerId = triggerId,
            Success = true
        };

        List<GameEventDefinition> matching = _events
            .Where(e => e.Trigger.Source == GameEventTriggerSource.ClientReported
                        && string.Equals(e.Trigger.TriggerId, triggerId, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // An unbound trigger id still answers Success = true, so the client can report triggers
        // before any event uses them.
        if (matching.Count == 0)
        {
            // No event is bound to this trigger; still report success.
            response.Error = "Trigger registered (no event bound yet).";
            return response;
        }

        foreach (GameEventDefinition definition in matching)
        {
            // A cooled-down event does not stop the loop; the other events bound to the same
            // trigger still get their turn.
            if (IsOnCooldown(session.PlayerId, definition))
            {
                // Error is shared by every matching event, so the last event to set it decides
                // what the client sees.
                response.Error = "Trigger on cooldown.";
                continue;
            }

            // The cooldown is stamped before the effect runs, so an effect that fails or skips
            // still uses up the player's cooldown.
            lock (_lastFiredUtc)
            {
                _lastFiredUtc[(session.PlayerId, definition.EventId)] = DateTime.UtcNow;
            }
            GameEventContext context = new()
            {
                Session = session,
                Anchor = ResolveAnchor(session, request),
                SectorId = session.CurrentSectorId
            };

            GameEventEffectResult result = await ExecuteSafelyAsync(definition, context);
            // With several matching events, the last one that spawned something supplies the
            // returned entity id.
            if (result.SpawnedEntityId != 0)
            {
                response.SpawnedEntityId = result.SpawnedEntityId;
            }

            if (!result.Fired && !string.IsNullOrEmpty(result.Note))
            {
                response.Error = "Trigger registered; " + result.Note;
                Console.WriteLine($"[GameEvent] '{definition.EventId}' reported by player {session.PlayerId} did not fire: {result.Note}");
            }
        }

        return response;
    }

    /// <summary>
    /// Evaluates every server-ticked trigger once and fires the matching
    /// events, subject to each event's per-player cooldown.
    /// </summary>
    public async Task TickAsync(DateTime nowUtc)
    {
        foreach (GameEventDefinition definition in _events)
        {
            // Client-reported triggers have no evaluation step here and only fire through
            // HandleClientTriggerAsync.
            if (definition.Trigger is not IServerTickedTrigger ticked)
            {
                continue;
            }

            IReadOnlyList<GameEventContext> firings;
            try
            {
                firings = await ticked.EvaluateAsync(nowUtc);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GameEvent] Trigger '{definition.Trigger.TriggerId}' threw while evaluating: {ex.Message}");
                // One trigger that throws only skips its own events for this tick; the remaining
                // definitions are still evaluated.
                continue;
            }

            foreach (GameEventContext context in firings)
            {
                if (IsOnCooldown(context.Session.PlayerId, definition))
                {
                    continue;
                }

                // The stamp uses the tick's nowUtc, but IsOnCooldown compares against
                // DateTime.UtcNow, so the elapsed time is measured from two different clocks.
                lock (_lastFiredUtc)
                {
                    _lastFiredUtc[(context.Session.PlayerId, definition.EventId)] = nowUtc;
                }
                await ExecuteSafelyAsync(definition, context);
            }
        }
    }

    private async Task<GameEventEffectResult> ExecuteSafelyAsync(GameEventDefinition definition, GameEventContext context)
    {
        try
        {
            return await definition.Effect.ExecuteAsync(context);
        }
        catch (Exception ex)
        {
            // A failing effect skips just that one event — it never takes
            // the trigger poller or the connection thread with it.
            Console.WriteLine($"[GameEvent] Event '{definition.EventId}' effect failed: {ex}");
            return GameEventEffectResult.Skipped("event failed.");
        }
    }

    private bool IsOnCooldown(int playerId, GameEventDefinition definition)
    {
        // A zero or negative cooldown turns the check off, so the event can fire on every report
        // or tick.
        if (definition.PlayerCooldownSeconds <= 0f)
        {
            return false;
        }

        DateTime lastUtc;
        lock (_lastFiredUtc)
        {
            if (!_lastFiredUtc.TryGetValue((playerId, definition.EventId), out lastUtc))
            {
                return false;
            }
        }

        // Example: with a 60 s cooldown and a last fire 59.5 s ago, the event stays blocked; at 60
        // s it may fire again.
        return (DateTime.UtcNow - lastUtc).TotalSeconds < definition.PlayerCooldownSeconds;
    }

    /// <summary>
    /// Uses the server's tracked position for the player, unless that is still
    /// within a meter of the origin, in which case the client-reported
    /// position is used instead.
    /// </summary>
    private static WorldPos ResolveAnchor(Net.PlayerSession session, SpawnTriggerFiredRequest request)
    {
        WorldPos serverPosition = session.WorldPosition;
        // A position under one meter from the origin is read as not yet tracked, so the client's
        // reported position is used instead.
        if (WorldPos.FromMeters(0, 0, 0).DistanceTo(serverPosition) >= 1.0)
        {
            return serverPosition;
        }

        return request.PlayerPosition;
    }
}
