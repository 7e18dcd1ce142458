using VelteDor.Data.Entities;

namespace VelteDor.Auth.Services;

/// <summary>
/// The password version an access token is issued under (its "pwd_at" claim): the Unix seconds of the
/// account's last password change, or of its creation when it never changed.
/// </summary>
public static class AccountPasswordVersion
{
    public static long GetUnixSeconds(Account account) => ToUnixSeconds(account.PasswordChangedAt ?? account.CreatedAt);

    /// <summary>
    /// True when the token was issued under the account's current password. A token without the
    /// claim (version -1) is judged by its issue time instead; an account whose password never
    /// changed (server-local rows) accepts every token.
    /// </summary>
    public static bool IsTokenValidForAccount(long tokenVersion, DateTime? issuedAtUtc, Account account)
    {
        if (account.PasswordChangedAt is not DateTime changedAt) return true;
        if (tokenVersion >= 0) return tokenVersion >= ToUnixSeconds(changedAt);
        return issuedAtUtc.HasValue && ToUnixSeconds(issuedAtUtc.Value) >= ToUnixSeconds(changedAt);
    }

    // iat and pwd_at have whole-second resolution, so both sides are compared in whole seconds.
    private static long ToUnixSeconds(DateTime utc) =>
        new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeSeconds();
}
