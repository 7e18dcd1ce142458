/*
 * Fans death reports out to independent per-consumer queues. Each Subscribe call registers a new
 * subscription, Publish copies a report into every registered subscription while holding the feed
 * lock, and each consumer later pulls its own backlog with Drain.
 */
using VelteDor.Shared.World;

namespace VelteDor.Server.Services.Events;

/// <summary>Server-internal report of an NPC/structure death for trigger consumers (patrol respawn, etc.).</summary>
public readonly record struct EntityDeathReport(
    string TemplateId,
    int EntityId,
    WorldPos Position,
    int SectorId,
    int KillerPlayerId);

public sealed class EntityDeathFeed
{
    private readonly object _lock = new();
    private readonly List<EntityDeathSubscription> _subscribers = [];

    public EntityDeathSubscription Subscribe()
    {
        var sub = new EntityDeathSubscription();
        lock (_lock)
            _subscribers.Add(sub);
        return sub;
    }

    public void Publish(EntityDeathReport report)
    {
        lock (_lock)
        {
            foreach (var sub in _subscribers)
                sub.Enqueue(report);
        }
    }
}

public sealed class EntityDeathSubscription
{
    private const int MaxPending = 256;
    private readonly object _lock = new();
    private readonly Queue<EntityDeathReport> _pending = new();

    internal void Enqueue(EntityDeathReport report)
    {
        lock (_lock)
        {
            // When 256 reports are pending, the oldest one is dropped before the new one is added,
            // so a consumer that stops draining loses its earliest deaths instead of growing
            // without bound; the 257th report evicts the first.
            if (_pending.Count >= MaxPending)
                _pending.Dequeue();
            _pending.Enqueue(report);
        }
    }

    public List<EntityDeathReport> Drain()
    {
        lock (_lock)
        {
            if (_pending.Count == 0)
                return [];
            // Copies the queue in arrival order, so the caller can iterate without holding the
            // lock.
            var list = new List<EntityDeathReport>(_pending);
            _pending.Clear();
            return list;
        }
    }
}
