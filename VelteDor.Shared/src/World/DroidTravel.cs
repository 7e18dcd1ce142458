using System;

namespace VelteDor.Shared.World;

/// <summary>
/// How a droid gets around: pure timing math shared by server and client.
/// The ER-1 drives at 3 m/s by remote and 2 m/s autonomously; the ER-1F
/// cruises at 15 m/s and carries loads at 10 m/s. Trip time is
/// proportional to the straight-line distance times a detour factor.
/// </summary>
public static class DroidTravel
{
    /// <summary>The M.O.D ER-1's manual remote-drive speed (m/s).</summary>
    public const float ManualWalkMps = 3f;

    /// <summary>The M.O.D ER-1's autonomous task-chain travel speed (m/s).</summary>
    public const float AutonomousWalkMps = 2f;

    public const float MaxRiseMps = 3f;
    public const float DetourFactor = 1.5f;
    public const float MinTripSeconds = 1f;
    public const float LevelChangeM = 2f;

    /// <summary>The M.O.D ER-1 Data Core name.</summary>
    public const string Er1ItemName = "M.O.D ER-1";

    /// <summary>The ER-1F variant's Data Core name.</summary>
    public const string Er1FItemName = "C.P.D ER-1F";

    /// <summary>The ER-1F's character id.</summary>
    public const string Er1FCharacterId = "ER1F";

    /// <summary>The ER-1F's cruise speed (m/s).</summary>
    public const float Er1FCruiseMps = 15f;

    /// <summary>The ER-1F's LOADED carry speed (m/s).</summary>
    public const float Er1FLoadedMps = 10f;

    /// <returns>The trip time in seconds at the autonomous walk speed (floored at 1 s).</returns>
    public static float TripSeconds(float straightLineM)
    {
        // Negative distances count as 0. Example: 10 m becomes 15 m routed, which takes 7.5 s at 2
        // m/s.
        var routed = Math.Max(0f, straightLineM) * DetourFactor;
        return Math.Max(MinTripSeconds, routed / AutonomousWalkMps);
    }

    /// <summary>
    /// Whether the given Data Core item is an ER-1 or an ER-1F.
    /// </summary>
    public static bool IsEr1Family(string? itemName)
    {
        return string.Equals(itemName, Er1ItemName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(itemName, Er1FItemName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the ER-1F counts; it picks the ER-1F speeds and character id.
    /// </summary>
    public static bool IsDeliveryOnly(string? itemName)
    {
        return string.Equals(itemName, Er1FItemName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The remote-drive speed (m/s) of the given Data Core item.
    /// </summary>
    public static float ManualMpsOf(string? itemName)
    {
        return IsDeliveryOnly(itemName) ? Er1FCruiseMps : ManualWalkMps;
    }

    /// <summary>
    /// The autonomous task-chain speed (m/s) of the given Data Core item:
    /// the ER-1F cruises at 15 m/s empty and 10 m/s while
    /// <paramref name="carrying"/>; any other body keeps 2 m/s.
    /// </summary>
    public static float AutonomousMpsOf(string? itemName, bool carrying)
    {
        if (!IsDeliveryOnly(itemName))
        {
            return AutonomousWalkMps;
        }

        return carrying ? Er1FLoadedMps : Er1FCruiseMps;
    }

    /// <summary>
    /// The character id of the given Data Core item: "ER1F" for the ER-1F,
    /// "ER1" for anything else.
    /// </summary>
    public static string CharacterIdOf(string? itemName)
    {
        return IsDeliveryOnly(itemName) ? Er1FCharacterId : "ER1";
    }

    /// <summary>
    /// Seconds for an autonomous move of a straight-line distance.
    /// </summary>
    public static float TripSeconds(float straightLineM, float speedMps)
    {
        var routed = Math.Max(0f, straightLineM) * DetourFactor;
        // Speed is floored at 0.1 m/s, so zero or negative speeds cannot divide by zero or go
        // negative; the longest trip is 15 s per metre.
        return Math.Max(MinTripSeconds, routed / Math.Max(0.1f, speedMps));
    }

    /// <summary>
    /// How a droid travels: ER-1 family droids hover, anything else drives
    /// on the ground.
    /// </summary>
    public static DroidTravelMode ModeOf(string? itemName)
    {
        return IsEr1Family(itemName) ? DroidTravelMode.Hover : DroidTravelMode.Ground;
    }

    /// <summary>
    /// Whether a droid of the given mode can reach a destination level
    /// without crossing the ground: hover ignores elevation, ground
    /// traversal stops at a 2 m ledge.
    /// </summary>
    public static bool CanReach(DroidTravelMode mode, float fromY, float toY)
    {
        // The 2 m limit is inclusive, and the height difference counts in either direction.
        return mode == DroidTravelMode.Hover || Math.Abs(toY - fromY) <= LevelChangeM;
    }
}
