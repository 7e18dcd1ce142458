using System;

namespace VelteDor.Identity;

/// <summary>
/// A logged-in player, proven by a login token the platform signed.
/// </summary>
/// <param name="AccountId">The account's id, from the token's subject.</param>
/// <param name="Username">The name the player logged in with.</param>
/// <param name="HasAccessPass">True when the token carries the access-pass claim.</param>
/// <param name="Role">The role number from the token; 0 when absent.</param>
/// <param name="AccountLevel">1 = unlicensed, 2 = licensed - see <see cref="AccountLevels.UnlicensedPrefix"/>.</param>
public readonly record struct PlayerIdentity(Guid AccountId, string Username, bool HasAccessPass, int Role, int AccountLevel = AccountLevels.Unlicensed)
{
    /// <summary>
    /// The player-facing name: <see cref="Username"/>, stamped for an unlicensed account.
    /// </summary>
    public string PublicName => AccountLevels.Decorate(Username, AccountLevel);
}
