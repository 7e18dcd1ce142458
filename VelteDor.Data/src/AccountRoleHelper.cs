/*
 * Demotes accounts whose temporary role has lapsed and computes midnight-aligned expiry dates;
 * changes are made only to the in-memory Account.
 */
using VelteDor.Data.Entities;
using VelteDor.Shared.Protocol;

namespace VelteDor.Data;

public static class AccountRoleHelper
{
    public const UserRole LowestRole = UserRole.Player;

    /// <summary>
    /// A null RoleExpiresAt means the role never expires; the exact expiry instant already counts
    /// as expired.
    /// </summary>
    public static bool IsExpired(Account account) =>
        account.RoleExpiresAt.HasValue && DateTime.UtcNow >= account.RoleExpiresAt.Value;

    public static bool ApplyExpiryIfNeeded(Account account)
    {
        if (!IsExpired(account))
            return false;

        account.Role = LowestRole;
        // Clearing the expiry makes repeat calls return false.
        account.RoleExpiresAt = null;
        account.UpdatedAt = DateTime.UtcNow;
        return true;
    }

    /// <summary>
    /// Computes an expiry timestamp aligned to UTC midnight so roles expire predictably.
    /// </summary>
    public static DateTime ComputeExpiryUtc(int durationDays)
    {
        if (durationDays <= 0)
            throw new ArgumentOutOfRangeException(nameof(durationDays), "Duration must be positive for temporary roles.");

        // Calling with 1 at 23:00 UTC expires one hour later, at the next midnight.
        var today = DateTime.UtcNow.Date;
        return today.AddDays(durationDays);
    }
}
