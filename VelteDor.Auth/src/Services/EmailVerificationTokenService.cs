/*
 * Issues and checks email-verification tokens. CreateToken joins the account id, the email and the
 * issue time in Unix seconds with '|', appends a lowercase hex HMAC-SHA256 of that text, and
 * Base64url-encodes the result. ParseToken undoes those steps in reverse order. Both use one key
 * derived in the constructor, so a token parses only under the same secret.
 */
using System.Security.Cryptography;
using System.Text;

namespace VelteDor.Auth.Services;

// Signed email-verification tokens. They bind an account id and a normalized
// email together with the issue time and expire after a fixed age. They are
// stateless: nothing is stored, the HMAC signature is the proof.
public sealed class EmailVerificationTokenService
{
    private const string Salt = "0gna.account.email-verify";
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);
    private readonly byte[] _key;

    public EmailVerificationTokenService(string secret)
    {
        if (string.IsNullOrWhiteSpace(secret))
            throw new ArgumentException("Secret is required", nameof(secret));
        // The key is SHA-256 of salt, colon and secret, so the same secret yields the same 32-byte
        // key after a restart.
        _key = SHA256.HashData(Encoding.UTF8.GetBytes(Salt + ":" + secret));
    }

    public string CreateToken(Guid accountId, string normalizedEmail)
    {
        var issued = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var payload = $"{accountId:D}|{normalizedEmail}|{issued}";
        var signature = Sign(payload);
        var combined = payload + "|" + signature;
        return Base64UrlEncode(Encoding.UTF8.GetBytes(combined));
    }

    public (Guid AccountId, string Email)? ParseToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;

        byte[] bytes;
        try
        {
            bytes = Base64UrlDecode(token.Trim());
        }
        catch
        {
            return null;
        }

        var combined = Encoding.UTF8.GetString(bytes);
        // Splitting at the last '|' is sound because the hex signature never contains one. An
        // email containing '|' still verifies, but it then fails the three-part check below.
        var separator = combined.LastIndexOf('|');
        if (separator <= 0) return null;

        var payload = combined[..separator];
        var signature = combined[(separator + 1)..];
        var expected = Sign(payload);
        // A fixed-time comparison keeps the duration of this check from depending on how many
        // leading characters match.
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(expected),
                Encoding.UTF8.GetBytes(signature)))
            return null;

        var parts = payload.Split('|');
        if (parts.Length != 3)
            return null;
        if (!Guid.TryParse(parts[0], out var accountId))
            return null;
        if (!long.TryParse(parts[2], out var issuedUnix))
            return null;
        var issued = DateTimeOffset.FromUnixTimeSeconds(issuedUnix);
        // For example, a token issued eight days ago gives a difference greater than seven days,
        // so it returns null.
        if (DateTimeOffset.UtcNow - issued > MaxAge)
            return null;

        return (accountId, parts[1]);
    }

    private string Sign(string payload)
    {
        using var hmac = new HMACSHA256(_key);
        var mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(mac).ToLowerInvariant();
    }

    private static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64UrlDecode(string input)
    {
        var s = input.Replace('-', '+').Replace('_', '/');
        // A remainder of 2 or 3 gets padding and 0 needs none. A remainder of 1 is never valid
        // Base64, so FromBase64String throws, and ParseToken turns that into null.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }
}
