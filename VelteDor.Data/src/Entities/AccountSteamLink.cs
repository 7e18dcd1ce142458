namespace VelteDor.Data.Entities;

/// <summary>
/// An account's Steam link and avatar sources, one row per account (table "AccountSteamLinks").
/// Read and written by Auth's SteamLinkStore. No row means a password account with no Steam link.
/// </summary>
public class AccountSteamLink
{
    public Guid AccountId { get; set; }
    /// <summary>Steam 64-bit id; unique, so one Steam id links to one account.</summary>
    public long? SteamId { get; set; }
    /// <summary>False for a Steam-created account until it sets a username and password.</summary>
    public bool LoginCredentialsSet { get; set; } = true;
    public string? SteamAvatarUrl { get; set; }
    public DateTime? SteamAvatarCheckedAt { get; set; }
    /// <summary>Path of an uploaded avatar, relative to the upload directory.</summary>
    public string? CustomAvatarPath { get; set; }

    public Account Account { get; set; } = null!;
}
