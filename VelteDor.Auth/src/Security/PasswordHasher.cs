/*
 * Hashes passwords with Argon2id using a fresh random salt and this instance's cost settings. It
 * verifies a password by parsing the stored PHC string, deriving again with the cost and salt
 * found there, and comparing the two hashes in constant time. Both paths go through Derive. Salts
 * and hashes are stored as unpadded Base64, so ToB64 and FromB64 must stay exact inverses.
 * Verification reads its cost from the stored string, so changing the constructor settings affects
 * only hashes made afterwards.
 */
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace VelteDor.Auth.Security;

/// <summary>
/// Argon2id password hashing ("argon2id-v1"). Hashes are stored in the PHC string form
/// <c>$argon2id$v=19$m=…,t=…,p=…$salt$hash</c>, so a stored hash carries its own parameters.
/// </summary>
public sealed class PasswordHasher
{
    private const int SaltBytes = 16;
    private const int HashBytes = 32;
    private readonly int _memoryKib;
    private readonly int _iterations;
    private readonly int _parallelism;

    public PasswordHasher(int memoryKib = 19456, int iterations = 2, int parallelism = 1)
    {
        _memoryKib = memoryKib;
        _iterations = iterations;
        _parallelism = parallelism;
    }

    public string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        // HashBytes sets only the length of new hashes. Verification derives as many bytes as the
        // stored hash decodes to.
        var hash = Derive(password, salt, _memoryKib, _iterations, _parallelism, HashBytes);
        return $"$argon2id$v=19$m={_memoryKib},t={_iterations},p={_parallelism}${ToB64(salt)}${ToB64(hash)}";
    }

    /// <summary>False for a wrong password and for any stored value that is not an Argon2id hash (e.g. "").</summary>
    public bool VerifyPassword(string password, string storedHash)
    {
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(storedHash)) return false;
        // "", "argon2id", "v=19", "m=..,t=..,p=..", salt, hash
        var parts = storedHash.Split('$');
        if (parts.Length != 6 || parts[1] != "argon2id" || parts[2] != "v=19") return false;
        // Zero marks a key that never appeared, because any parsed value of zero or below is
        // rejected. A repeated key is accepted, and the last value wins.
        int m = 0, t = 0, p = 0;
        foreach (var kv in parts[3].Split(','))
        {
            var pair = kv.Split('=');
            if (pair.Length != 2 || !int.TryParse(pair[1], out var v) || v <= 0) return false;
            switch (pair[0])
            {
                case "m": m = v; break;
                case "t": t = v; break;
                case "p": p = v; break;
                default: return false;
            }
        }
        // A missing m, t or p gives false rather than falling back to this instance's settings.
        if (m == 0 || t == 0 || p == 0) return false;
        try
        {
            var salt = FromB64(parts[4]);
            var expected = FromB64(parts[5]);
            // The stored hash's own length sets the derived length, so the comparison below is
            // always between equal-length arrays.
            var actual = Derive(password, salt, m, t, p, expected.Length);
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            // Bad Base64 in the salt or hash, or an argument the derivation refuses, counts as a
            // non-match instead of escaping to the caller.
            return false;
        }
    }

    private static byte[] Derive(string password, byte[] salt, int memoryKib, int iterations, int parallelism, int length)
    {
        using var argon = new Argon2id(Encoding.UTF8.GetBytes(password))
        {
            Salt = salt,
            MemorySize = memoryKib,
            Iterations = iterations,
            DegreeOfParallelism = parallelism,
        };
        return argon.GetBytes(length);
    }

    private static string ToB64(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=');

    /// <summary>
    /// Restores the padding that ToB64 trimmed. A 16-byte salt encodes to 24 characters, 22 after
    /// trimming; 22 % 4 = 2, and (4 - 2) % 4 = 2, so two '=' are added back. A 32-byte hash trims
    /// to 43; 43 % 4 = 3, so one '=' is added. A length already divisible by 4 gets (4 - 0) % 4 =
    /// 0.
    /// </summary>
    private static byte[] FromB64(string s) => Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
}
