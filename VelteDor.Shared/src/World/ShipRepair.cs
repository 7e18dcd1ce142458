namespace VelteDor.Shared.World;

/// <summary>
/// The repair arithmetic used when a ship is docked on a Service Dock: a Service Dock repairs a
/// ship's missing points at 1000 points per minute.
/// </summary>
public static class ShipRepair
{
    /// <summary>The module-repair rate of a Service Dock, in ship points per minute.</summary>
    public const float PointsPerMinute = 1000f;

    /// <summary>How close, in metres, a ship must sit to a Service Dock to be served by it.</summary>
    public const float ReachM = 3f;

    /// <summary>The seconds a Service Dock needs to make good <paramref name="missingPoints"/>.</summary>
    public static float SecondsFor(float missingPoints)
    {
        // Zero or negative missing points need no time. This also keeps a negative value from
        // producing a negative duration.
        if (missingPoints <= 0f) return 0f;
        // Points divided by points-per-minute gives minutes, and times 60 gives seconds. For
        // example, 2500 missing points take 2500 / 1000 × 60 = 150 s.
        return missingPoints / PointsPerMinute * 60f;
    }

    /// <summary>True when a ship has been served for long enough, allowing a little tolerance.</summary>
    public static bool TimeServed(double workedSeconds, float requiredSeconds)
        => workedSeconds >= requiredSeconds - TOLERANCE_S;

    /// <summary>The slack, in seconds, allowed on a serve's required time.</summary>
    private const float TOLERANCE_S = 3f;
}
