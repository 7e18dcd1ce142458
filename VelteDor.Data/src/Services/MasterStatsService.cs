/*
 * Builds a MasterStats snapshot for an account from its account row, its ship stats row and the
 * summed used volume of its storage containers, and serves it from MasterStatsCache while the
 * cached copy is fresh. Lookups by username first resolve the account id and then take the id
 * path, so both lookups share one cache. Callers that change the underlying rows can call
 * InvalidateCache so that the next read goes to the database.
 */
using Microsoft.EntityFrameworkCore;
using VelteDor.Shared.Gameplay;

namespace VelteDor.Data.Services;

public sealed class MasterStatsService
{
    private readonly IDbContextFactory<GameAuthDbContext> _dbFactory;
    private readonly MasterStatsCache _cache;

    public MasterStatsService(IDbContextFactory<GameAuthDbContext> dbFactory, MasterStatsCache? cache = null)
    {
        _dbFactory = dbFactory;
        _cache = cache ?? new MasterStatsCache();
    }

    public void InvalidateCache(Guid accountId)
    {
        _cache.Invalidate(accountId);
    }

    public async Task<MasterStats?> GetByAccountIdAsync(Guid accountId, bool bypassCache = false, CancellationToken ct = default)
    {
        // bypassCache only skips the cache read; the fresh result is still stored at the end,
        // which refreshes the cached entry.
        if (!bypassCache && _cache.TryGet(accountId, out var cached))
        {
            return cached;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var account = await db.Accounts
            .AsNoTracking()
            .FirstOrDefaultAsync(a => a.AccountId == accountId, ct);

        // When a row is missing, the method returns null without caching anything, so every such
        // lookup hits the database again.
        if (account is null) return null;

        var shipStats = await db.ShipStats
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.AccountId == accountId, ct);

        if (shipStats is null) return null;

        // An account with no containers sums to 0.
        var storageUsed = await db.StorageContainers
            .AsNoTracking()
            .Where(c => c.OwnerAccountId == accountId)
            .SumAsync(c => c.UsedVolume, ct);

        var stats = Build(account, shipStats, storageUsed);
        _cache.Set(stats);
        return stats;
    }

    public async Task<MasterStats?> GetByUsernameAsync(string username, bool bypassCache = false, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(username)) return null;
        // Matches the stored NormalizedUsername form, so "  Nova " looks up "nova".
        var normalized = username.Trim().ToLowerInvariant();

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var accountId = await db.Accounts
            .AsNoTracking()
            .Where(a => a.NormalizedUsername == normalized)
            .Select(a => a.AccountId)
            .FirstOrDefaultAsync(ct);

        // When no row matches, FirstOrDefault yields Guid.Empty for the selected Guid, which
        // stands for "not found" here.
        if (accountId == Guid.Empty) return null;

        // A separate context is opened inside this call while the current context is still alive.
        return await GetByAccountIdAsync(accountId, bypassCache, ct);
    }

    public static MasterStats Build(Entities.Account account, Entities.ShipStats stats, double storageUsedM3)
    {
        // A positive PassiveEnergyDrain wins: 2.5 with EnergyDrain 4 gives 2.5, while 0 or any
        // negative value falls back to 4.
        var energyDrain = stats.PassiveEnergyDrain > 0f
            ? stats.PassiveEnergyDrain
            : stats.EnergyDrain;

        // UpdatedAt treats LastCalculatedAt as a UTC time by attaching a zero offset.
        return new MasterStats
        {
            AccountId = account.AccountId,
            Username = account.Username,
            Mass = stats.Mass,
            Thrust = stats.Thrust,
            MaxSpeed = stats.MaxSpeed,
            Structure = stats.CurrentStructure,
            StructureMax = stats.MaxStructure,
            Shield = stats.CurrentShield,
            ShieldMax = stats.MaxShield,
            ResPem = stats.ResistancePem,
            ResKinetic = stats.ResistanceKinetic,
            ResHeat = stats.ResistanceHeat,
            RadiationCapacity = stats.RadiationCapacity,
            MaxEnergy = stats.EnergyCapacity,
            CurrentEnergy = stats.CurrentEnergy,
            EnergyGeneration = stats.EnergyGen,
            EnergyConsumption = energyDrain,
            StorageMax = stats.StorageCapacity,
            StorageUsed = (float)storageUsedM3,
            HarvestRate = stats.HarvestSpeed,
            UpdatedAt = new DateTimeOffset(stats.LastCalculatedAt, TimeSpan.Zero),
            Source = "ship_stats"
        };
    }
}
