using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Data.Entities;

namespace VelteDor.Server.Services;

/// <summary>
/// Cached read access to <c>frame_definitions</c>. One GameAuthDbContext query per cache-miss,
/// with a TTL backstop in case an <see cref="InvalidateCacheAsync"/> call is ever missed.
/// </summary>
public class FrameDefinitionService
{
    private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;

    // 5-minute TTL: a missed InvalidateCacheAsync must never make a bad cache entry a forever bug.
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);

    // FrameName -> row, case-insensitive.
    private Dictionary<string, FrameDefinition>? _byName;
    private readonly object _cacheLock = new();
    private DateTime _cacheLoadedAt = DateTime.MinValue;

    public FrameDefinitionService(IDbContextFactory<GameAuthDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Built-in "Shuttle One" frame, used only when the cache has no row for the requested frame.
    /// </summary>
    public static FrameDefinition LegacyShuttleOneFallback() => new FrameDefinition
    {
        FrameName = "Shuttle One",
        DisplayName = "Shuttle One",
        IsDefault = true,
        Mass = 1000f,
        MaxStructure = 100f,
        EnergyCapacity = 1000f,
        EnergyGen = 3f,
        Thermal_Capacity = 1000f,
        Cooling_Capacity_Rate = 20f,
        StorageCapacity = 10f,
    };

    public async Task<FrameDefinition> GetFrameAsync(string frameName, CancellationToken ct = default)
    {
        // Null, empty or blank names resolve to the built-in frame's name before lookup.
        if (string.IsNullOrWhiteSpace(frameName))
            frameName = "Shuttle One";

        await EnsureCacheAsync(ct);

        lock (_cacheLock)
        {
            // Null here when an invalidation ran after the cache load, which then falls through to
            // the fallback.
            if (_byName != null && _byName.TryGetValue(frameName, out var row))
                return row;
        }

        // An unknown name gets the Shuttle One stats too, not an error.
        Console.WriteLine($"[FrameDefinition] No row for '{frameName}', using legacy fallback.");
        return LegacyShuttleOneFallback();
    }

    public async Task InvalidateCacheAsync()
    {
        lock (_cacheLock)
        {
            _byName = null;
            _cacheLoadedAt = DateTime.MinValue;
        }
        await Task.CompletedTask;
    }

    private async Task EnsureCacheAsync(CancellationToken ct)
    {
        // Checked under the lock, but the load below runs outside it, so concurrent misses may
        // each query the database; the last one to finish wins.
        lock (_cacheLock)
        {
            if (_byName != null && (DateTime.UtcNow - _cacheLoadedAt) < CacheTtl)
                return;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var rows = await db.FrameDefinitions.AsNoTracking().ToListAsync(ct);

        lock (_cacheLock)
        {
            // ToDictionary throws if two rows share a FrameName differing only by case.
            _byName = rows.ToDictionary(r => r.FrameName, StringComparer.OrdinalIgnoreCase);
            _cacheLoadedAt = DateTime.UtcNow;
        }
        // Reads _byName outside the lock, after it was assigned above.
        Console.WriteLine($"[FrameDefinition] Loaded {_byName.Count} frame(s) from DB.");
    }
}
