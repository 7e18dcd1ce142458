using VelteDor.Shared.Protocol;

namespace VelteDor.Data.Entities;

/// <summary>
/// One login account (<c>Accounts</c> table). Names and emails are matched through their
/// trimmed, lower-cased Normalized* columns, each unique.
/// </summary>
public class Account
{
    /// <summary>
    /// Account key; server-local rows take it from the JWT <c>sub</c> claim.
    /// </summary>
    public Guid AccountId { get; set; }

    /// <summary>
    /// Numeric player id from <c>player_id_seq</c> (see <see cref="PlayerIdAllocator"/>).
    /// </summary>
    public int PlayerId { get; set; }

    public string Username { get; set; } = string.Empty;
    public string NormalizedUsername { get; set; } = string.Empty;

    /// <summary>
    /// Optional public name shown instead of <see cref="Username"/>.
    /// </summary>
    public string? DisplayName { get; set; }

    public string Email { get; set; } = string.Empty;
    public string NormalizedEmail { get; set; } = string.Empty;
    public bool EmailVerified { get; set; }

    /// <summary>
    /// Encoded password hash labelled by <see cref="PasswordAlgo"/>; both empty on server-local rows.
    /// </summary>
    public string PasswordHash { get; set; } = string.Empty;
    public string PasswordAlgo { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? LastLoginAt { get; set; }

    /// <summary>
    /// Moved on every password change; tokens issued before it stop being valid.
    /// </summary>
    public DateTime? PasswordChangedAt { get; set; }

    public AccountStatus Status { get; set; }

    /// <summary>
    /// Stored as its int value.
    /// </summary>
    public UserRole Role { get; set; }

    /// <summary>
    /// Null means the role never expires (see <see cref="AccountRoleHelper"/>).
    /// </summary>
    public DateTime? RoleExpiresAt { get; set; }

    /// <summary>
    /// Read and raised only through raw SQL (AccessPassLookup, AccountLevelLookup).
    /// </summary>
    public bool HasAccessPass { get; set; }
    public int AccountLevel { get; set; } = 1;

    public ICollection<AuthSession> AuthSessions { get; set; } = new List<AuthSession>();
}
