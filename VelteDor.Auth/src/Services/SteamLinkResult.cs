namespace VelteDor.Auth.Services;

/// <summary>Outcome of <see cref="SteamLinkStore.LinkAsync"/>.</summary>
public enum SteamLinkResult
{
    Ok = 0,
    /// <summary>The Steam id is already linked to an account (e.g. by a concurrent login).</summary>
    AlreadyLinked,
}
