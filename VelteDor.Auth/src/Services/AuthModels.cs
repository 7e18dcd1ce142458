using VelteDor.Data;

namespace VelteDor.Auth.Services;

/// <summary>Per-key sliding window limiter. Up to <c>maxAttempts</c> calls per <c>window</c>
/// for any one key; the rest are refused. Only a record older than the window is
/// forgotten.</summary>
public sealed class AddressRateLimiter
{
    private readonly int _limit;
    private readonly TimeSpan _window;
    private readonly object _gate = new();
    private readonly Dictionary<string, List<DateTime>> _seen = new();

    public AddressRateLimiter(int maxAttempts, TimeSpan window)
    {
        _limit = maxAttempts;
        _window = window;
    }

    public bool Allow(string key)
    {
        var now = DateTime.UtcNow;
        var cutoff = now - _window;
        lock (_gate)
        {
            // Past 512 keys, keys whose records are all stale are dropped so the map
            // cannot grow without bound.
            if (_seen.Count > 512)
            {
                // ToList copies the keys first, since the dictionary cannot be changed while it is
                // enumerated.
                foreach (var gone in _seen.Where(kv => kv.Value.All(t => t < cutoff))
                                          .Select(kv => kv.Key).ToList())
                {
                    _seen.Remove(gone);
                }
            }
            if (!_seen.TryGetValue(key, out var hits))
            {
                // The first call for a key is always allowed, even when the limit is zero or less.
                _seen[key] = new List<DateTime> { now };
                return true;
            }
            // Stale entries are pruned before counting, so a key unlocks as soon as its oldest
            // call leaves the window.
            hits.RemoveAll(t => t < cutoff);
            // A refused call is not recorded, so retrying while blocked does not extend the block.
            if (hits.Count >= _limit)
            {
                return false;
            }
            // With a limit of 3 and a one-minute window, a fourth call within that minute is
            // refused.
            hits.Add(now);
            return true;
        }
    }
}

public class AuthResult
{
    public AuthResultType ResultType { get; set; }
    public string Message { get; set; }
    public Guid? AccountId { get; set; }
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public int ExpiresInSeconds { get; set; }
    public bool ForceLogout { get; set; }
    public string DisplayName { get; set; }
    public bool Created { get; set; }

    /// <summary>
    /// Only Success counts; PendingVerification also carries an account id but is not a success.
    /// </summary>
    public bool IsSuccess => ResultType == AuthResultType.Success;

    public static AuthResult Success(Guid accountId, string accessToken, string refreshToken, int expiresIn) => new()
    {
        ResultType = AuthResultType.Success, AccountId = accountId, AccessToken = accessToken,
        RefreshToken = refreshToken, ExpiresInSeconds = expiresIn,
    };

    public static AuthResult Failure(AuthResultType type, string message) => new() { ResultType = type, Message = message };

    /// <summary>No session yet: carries only the account id and a message, without
    /// tokens.</summary>
    public static AuthResult PendingVerification(Guid accountId, string message) => new()
    {
        ResultType = AuthResultType.PendingVerification, AccountId = accountId, Message = message,
    };
}

public class CheckUsernameResult
{
    public bool Exists { get; set; }
    public bool CanRegister { get; set; }
    public string Message { get; set; }
}
