using Microsoft.EntityFrameworkCore;
using VelteDor.Data;
using VelteDor.Identity;

namespace VelteDor.Auth.Services;

/// <summary>
/// Reads, and raises, the account level stored in Accounts.AccountLevel.
/// The level is only ever raised, never lowered.
/// </summary>
public static class AccountLevelLookup
{
    /// <summary>
    /// The stored level, normalized. An unknown account, an empty id, or a lookup
    /// that cannot be read comes back as 1.
    /// </summary>
    public static async Task<int> GetLevelAsync(GameAuthDbContext db, Guid accountId)
    {
        if (accountId == Guid.Empty)
        {
            return 1;
        }
        try
        {
            // The interpolated id is sent as a query parameter, not spliced into the SQL text.
            var rows = await db.Database
                .SqlQuery<int>($@"SELECT ""AccountLevel"" FROM ""Accounts"" WHERE ""AccountId"" = {accountId}")
                .ToListAsync();
            // Stored values pass through Normalize, so callers never see an out-of-range level.
            return rows.Count > 0 ? AccountLevels.Normalize(rows[0]) : 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[AccountLevel] Could not read the account level ("
                + ex.GetBaseException().Message + "). Treating it as level 1.");
            return 1;
        }
    }

    /// <summary>
    /// Raises the stored level to at least the supplied one, raised only, never
    /// lowered (GREATEST). Returns the level now on file, or null when no account
    /// row was matched.
    /// </summary>
    public static async Task<int?> RaiseAsync(GameAuthDbContext db, Guid accountId, string normalizedEmail, int level)
    {
        // Normalizing first keeps GREATEST from writing an out-of-range level into the row.
        level = AccountLevels.Normalize(level);
        // Without an account id the row is matched by normalized email; a null email matches as an
        // empty string.
        int updated = accountId != Guid.Empty
            ? await db.Database.ExecuteSqlInterpolatedAsync(
                $@"UPDATE ""Accounts"" SET ""AccountLevel"" = GREATEST(""AccountLevel"", {level}) WHERE ""AccountId"" = {accountId}")
            : await db.Database.ExecuteSqlInterpolatedAsync(
                $@"UPDATE ""Accounts"" SET ""AccountLevel"" = GREATEST(""AccountLevel"", {level}) WHERE ""NormalizedEmail"" = {normalizedEmail ?? string.Empty}");
        // Zero rows means no account matched, which differs from a level that was already high
        // enough.
        if (updated == 0)
        {
            return null;
        }
        if (accountId != Guid.Empty)
        {
            // Re-reading returns the level actually on file, which may be above the requested one.
            return await GetLevelAsync(db, accountId);
        }
        // Keyed by email: resolve the row this update matched.
        var matched = await db.Database
            .SqlQuery<Guid>($@"SELECT ""AccountId"" FROM ""Accounts"" WHERE ""NormalizedEmail"" = {normalizedEmail ?? string.Empty}")
            .ToListAsync();
        // If the email row is gone by the time it is re-read, the normalized requested level is
        // returned instead.
        return matched.Count > 0 ? await GetLevelAsync(db, matched[0]) : level;
    }
}
