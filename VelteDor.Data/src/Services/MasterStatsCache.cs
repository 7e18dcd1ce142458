/*
 * Keeps the latest MasterStats per account in memory for a short time so that repeated reads skip
 * the database. Entries expire lazily when they are read, and writers replace or drop them.
 */
using VelteDor.Shared.Gameplay;

namespace VelteDor.Data.Services;

public sealed class MasterStatsCache
{
    private readonly TimeSpan _ttl;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, CacheEntry> _entries = new();

    public MasterStatsCache(TimeSpan? ttl = null)
    {
        _ttl = ttl ?? TimeSpan.FromSeconds(5);
    }

    public bool TryGet(Guid accountId, out MasterStats stats)
    {
        stats = null!;
        if (!_entries.TryGetValue(accountId, out var entry)) return false;

        // An entry expires only when its age is strictly above the TTL, so with the 5 s default an
        // entry stored exactly 5 s ago is still returned.
        if (DateTime.UtcNow - entry.StoredAt > _ttl)
        {
            _entries.TryRemove(accountId, out _);
            return false;
        }

        stats = entry.Stats;
        return true;
    }

    public void Set(MasterStats stats)
    {
        var entry = new CacheEntry(stats, DateTime.UtcNow);
        _entries[stats.AccountId] = entry;
    }

    public void Invalidate(Guid accountId)
    {
        _entries.TryRemove(accountId, out _);
    }

    private readonly record struct CacheEntry(MasterStats Stats, DateTime StoredAt);
}
