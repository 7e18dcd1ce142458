using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace VelteDor.Auth.Services;

/// <summary>
/// Sign-ups waiting for their emailed code, in memory and keyed by normalized email. An entry
/// lives 10 minutes (the time the email states) and allows a fixed number of code guesses.
/// </summary>
public sealed class PendingRegistrationStore
{
    public static readonly TimeSpan TimeToLive = TimeSpan.FromMinutes(10);
    public const int MaxCodeAttempts = 5;

    private readonly ConcurrentDictionary<string, Entry> _entries = new();

    /// <summary>A 4-digit code, 0000-9999.</summary>
    public static string GenerateCode() => RandomNumberGenerator.GetInt32(0, 10_000).ToString("D4");

    /// <summary>Stores (or replaces) the pending sign-up for this email with a fresh code.</summary>
    public void Put(string username, string normalizedUsername, string email, string normalizedEmail, string passwordHash, string code)
    {
        _entries[normalizedEmail] = new Entry
        {
            Username = username,
            NormalizedUsername = normalizedUsername,
            Email = email,
            NormalizedEmail = normalizedEmail,
            PasswordHash = passwordHash,
            Code = code,
            ExpiresAt = DateTime.UtcNow + TimeToLive,
        };
    }

    /// <summary>The live entry, or null when there is none or it has expired.</summary>
    public Entry? TryGet(string normalizedEmail)
    {
        if (!_entries.TryGetValue(normalizedEmail, out var entry)) return null;
        if (entry.ExpiresAt > DateTime.UtcNow) return entry;
        _entries.TryRemove(new KeyValuePair<string, Entry>(normalizedEmail, entry));
        return null;
    }

    /// <summary>Counts one code guess; false once the entry's guesses are used up (or it is gone).</summary>
    public bool TryReserveAttempt(string normalizedEmail)
    {
        var entry = TryGet(normalizedEmail);
        if (entry == null) return false;
        return Interlocked.Increment(ref entry.Attempts) <= MaxCodeAttempts;
    }

    public void Remove(string normalizedEmail) => _entries.TryRemove(normalizedEmail, out _);

    /// <summary>Gives the live entry a new code, a new lifetime and fresh guesses; null when there is none.</summary>
    public Entry? RefreshCode(string normalizedEmail)
    {
        var entry = TryGet(normalizedEmail);
        if (entry == null) return null;
        Put(entry.Username, entry.NormalizedUsername, entry.Email, entry.NormalizedEmail, entry.PasswordHash, GenerateCode());
        return TryGet(normalizedEmail);
    }

    public sealed class Entry
    {
        public string Username { get; init; } = string.Empty;
        public string NormalizedUsername { get; init; } = string.Empty;
        public string Email { get; init; } = string.Empty;
        public string NormalizedEmail { get; init; } = string.Empty;
        public string PasswordHash { get; init; } = string.Empty;
        public string Code { get; init; } = string.Empty;
        public DateTime ExpiresAt { get; init; }
        internal int Attempts;
    }
}
