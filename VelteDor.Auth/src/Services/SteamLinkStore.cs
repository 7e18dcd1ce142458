using Microsoft.EntityFrameworkCore;
using Npgsql;
using VelteDor.Data;
using VelteDor.Data.Entities;

namespace VelteDor.Auth.Services;

/// <summary>
/// Steam links, the login-credentials flag and avatar sources of accounts (table AccountSteamLinks).
/// Every call works through the caller's context, so it joins the caller's open transaction.
/// </summary>
public static class SteamLinkStore
{
    public sealed class AvatarRow
    {
        public long? SteamId { get; init; }
        public string? SteamAvatarUrl { get; init; }
        public DateTime? SteamAvatarCheckedAt { get; init; }
        public string? CustomAvatarPath { get; init; }
    }

    /// <summary>The account linked to this Steam id, or null.</summary>
    public static Task<Guid?> FindAccountIdAsync(GameAuthDbContext db, long steamId) =>
        db.AccountSteamLinks.AsNoTracking()
            .Where(l => l.SteamId == steamId)
            .Select(l => (Guid?)l.AccountId)
            .FirstOrDefaultAsync();

    /// <summary>Links the Steam id to the account; <see cref="SteamLinkResult.AlreadyLinked"/> when another account holds it.</summary>
    public static async Task<SteamLinkResult> LinkAsync(GameAuthDbContext db, Guid accountId, long steamId)
    {
        var row = await db.AccountSteamLinks.FirstOrDefaultAsync(l => l.AccountId == accountId);
        if (row == null)
        {
            row = new AccountSteamLink { AccountId = accountId };
            db.AccountSteamLinks.Add(row);
        }
        row.SteamId = steamId;
        try
        {
            await db.SaveChangesAsync();
            return SteamLinkResult.Ok;
        }
        catch (DbUpdateException ex) when (ex.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
        {
            db.Entry(row).State = EntityState.Detached;
            return SteamLinkResult.AlreadyLinked;
        }
    }

    public static async Task SetLoginCredentialsSetAsync(GameAuthDbContext db, Guid accountId, bool value)
    {
        var row = await db.AccountSteamLinks.FirstOrDefaultAsync(l => l.AccountId == accountId);
        if (row == null)
        {
            db.AccountSteamLinks.Add(new AccountSteamLink { AccountId = accountId, LoginCredentialsSet = value });
        }
        else
        {
            row.LoginCredentialsSet = value;
        }
        await db.SaveChangesAsync();
    }

    /// <summary>True when the account can sign in with a password; accounts without a row always can.</summary>
    public static async Task<bool> GetLoginCredentialsSetAsync(GameAuthDbContext db, Guid accountId) =>
        await db.AccountSteamLinks.AsNoTracking()
            .Where(l => l.AccountId == accountId)
            .Select(l => (bool?)l.LoginCredentialsSet)
            .FirstOrDefaultAsync() ?? true;

    /// <summary>The account's Steam id and avatar sources, or null when it has no row.</summary>
    public static Task<AvatarRow?> GetAsync(GameAuthDbContext db, Guid accountId) =>
        db.AccountSteamLinks.AsNoTracking()
            .Where(l => l.AccountId == accountId)
            .Select(l => new AvatarRow
            {
                SteamId = l.SteamId,
                SteamAvatarUrl = l.SteamAvatarUrl,
                SteamAvatarCheckedAt = l.SteamAvatarCheckedAt,
                CustomAvatarPath = l.CustomAvatarPath,
            })
            .FirstOrDefaultAsync();

    /// <summary>Remembers the Steam avatar URL and when it was checked, while the account is still linked to that Steam id.</summary>
    public static Task SetSteamAvatarAsync(GameAuthDbContext db, Guid accountId, long steamId, string url) =>
        db.AccountSteamLinks
            .Where(l => l.AccountId == accountId && l.SteamId == steamId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(l => l.SteamAvatarUrl, url)
                .SetProperty(l => l.SteamAvatarCheckedAt, DateTime.UtcNow));
}
