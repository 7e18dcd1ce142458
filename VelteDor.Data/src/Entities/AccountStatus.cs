namespace VelteDor.Data.Entities;

/// <summary>
/// Lifecycle states for an <c>accounts</c> row.
/// </summary>
public enum AccountStatus
{
    /// <summary>Account is allowed to authenticate and play.</summary>
    Active = 0,

    /// <summary>
    /// Temporarily blocked. Stored so future moderation can revoke a session
    /// without deleting the account history.
    /// </summary>
    Disabled = 1,

    /// <summary>Permanently blocked.</summary>
    Banned = 2
}
