namespace VelteDor.Data.Entities;

/// <summary>
/// One row per refresh token issued to a device. Only a hash of the token is stored in
/// <see cref="RefreshTokenHash"/>.
/// </summary>
public class AuthSession
{
    /// <summary>
    /// Session key; the raw refresh token is never kept here.
    /// </summary>
    public Guid SessionId { get; set; }
    public Guid AccountId { get; set; }
    public string RefreshTokenHash { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Expiry is compared against DateTime.UtcNow, so store it in UTC.
    /// </summary>
    public DateTime ExpiresAt { get; set; }
    /// <summary>
    /// Non-null marks a revoked session regardless of expiry.
    /// </summary>
    public DateTime? RevokedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }

    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }

    public Account Account { get; set; } = null!;

    /// <summary>
    /// Valid only while unrevoked and before expiry; evaluated on each read, never persisted.
    /// </summary>
    public bool IsValid => RevokedAt is null && ExpiresAt > DateTime.UtcNow;
}
