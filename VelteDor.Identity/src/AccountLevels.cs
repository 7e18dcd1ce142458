using System;

namespace VelteDor.Identity;

/// <summary>
/// The account access level, as carried in a verified player token.
/// </summary>
public static class AccountLevels
{
    /// <summary>The free tier.</summary>
    public const int Unlicensed = 1;

    /// <summary>The licensed tier.</summary>
    public const int PilotLicensed = 2;

    /// <summary>
    /// This is the claim that LevelOf reads; a token without it, or with a non-numeric value, is
    /// treated as unlicensed.
    /// </summary>
    public const string ClaimType = "lvl";

    /// <summary>
    /// The prefix put in front of an unlicensed account's public name.
    /// </summary>
    public const string UnlicensedPrefix = "[Unlicensed] ";

    /// <summary>
    /// An account level, accepting nothing below the lowest one: anything less reads as unlicensed.
    /// </summary>
    public static int Normalize(int level) => level >= Unlicensed ? level : Unlicensed;

    /// <summary>
    /// True for the licensed tier and above.
    /// </summary>
    public static bool IsLicensed(int level) => level >= PilotLicensed;

    /// <summary>
    /// Stamps an unlicensed account's public name with <see cref="UnlicensedPrefix"/>. A licensed
    /// account, an empty name and an already-stamped name pass unchanged.
    /// </summary>
    public static string Decorate(string? name, int level) =>
        string.IsNullOrEmpty(name) || IsLicensed(level) || name.StartsWith(UnlicensedPrefix, StringComparison.Ordinal)
            ? name!
            : UnlicensedPrefix + name;
}
