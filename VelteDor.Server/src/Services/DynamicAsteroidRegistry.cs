/*
 * Keeps an in-memory table of dynamic asteroid records keyed by asteroid id, with city and sector
 * queries that scan every record. Callers take an id from AllocateId, build a record whose Data.Id
 * carries it, then Register it. TakeExpired later pulls out the records whose expiry time has
 * passed. Every public method holds one shared lock, so the id counter and the table stay
 * consistent across threads.
 */
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Server.Services;

public sealed class DynamicAsteroidRegistry
{
    /// <summary>Base id for dynamic asteroids (1000, 1001, …).</summary>
    public const int IdBase = 1000;
    public const int MaxPerCity = 100;
    public static readonly TimeSpan Lifespan = TimeSpan.FromHours(2);

    private readonly object _lock = new();
    private readonly Dictionary<int, DynamicAsteroidRecord> _byId = new();
    /// <summary>
    /// This counter only grows, and ClearAll does not reset it, so ids are not handed out again
    /// after a clear.
    /// </summary>
    private int _nextId = IdBase;

    public int CountForCity(int cityId)
    {
        lock (_lock)
        {
            int c = 0;
            foreach (var r in _byId.Values)
                if (r.CityId == cityId) c++;
            return c;
        }
    }

    public List<AsteroidData> GetForCity(int cityId)
    {
        lock (_lock)
        {
            // A fresh list is returned, so callers can iterate it after the lock is released.
            var list = new List<AsteroidData>();
            foreach (var r in _byId.Values)
            {
                if (r.CityId == cityId)
                    list.Add(r.Data);
            }

            return list;
        }
    }

    public List<DynamicAsteroidRecord> GetForSector(int sectorId)
    {
        lock (_lock)
        {
            var list = new List<DynamicAsteroidRecord>();
            foreach (var r in _byId.Values)
            {
                if (r.SectorId == sectorId)
                    list.Add(r);
            }

            return list;
        }
    }

    public bool TryGet(int asteroidId, out DynamicAsteroidRecord record)
    {
        lock (_lock)
            return _byId.TryGetValue(asteroidId, out record!);
    }

    public int AllocateId()
    {
        lock (_lock)
        {
            var id = _nextId;
            _nextId++;
            return id;
        }
    }

    public void ClearAll()
    {
        lock (_lock)
            _byId.Clear();
    }

    public void Register(DynamicAsteroidRecord record)
    {
        lock (_lock)
            _byId[record.Data.Id] = record;
    }

    public bool Remove(int asteroidId)
    {
        lock (_lock)
            return _byId.Remove(asteroidId);
    }

    /// <summary>Remove expired records and return them.</summary>
    public List<DynamicAsteroidRecord> TakeExpired(DateTime nowUtc)
    {
        lock (_lock)
        {
            var expired = new List<DynamicAsteroidRecord>();
            foreach (var r in _byId.Values)
            {
                // An expiry equal to nowUtc counts as expired, so a record expiring at 10:00 is
                // taken by a call at 10:00.
                if (nowUtc >= r.ExpiresUtc)
                    expired.Add(r);
            }

            // Removal waits until the scan ends because changing the dictionary while enumerating
            // its values throws.
            foreach (var r in expired)
                _byId.Remove(r.Data.Id);

            return expired;
        }
    }
}

public sealed class DynamicAsteroidRecord
{
    public required AsteroidData Data { get; init; }
    public required int SectorId { get; init; }
    public required int SectorSeed { get; init; }
    public required int CityId { get; init; }
    public required DateTime ExpiresUtc { get; init; }
}
