using System;

namespace VelteDor.Shared.Gameplay;

/// <summary>
/// How nimble an NPC is, derived from its bounding radius rather than authored per
/// prefab.
///
/// <para>A small craft turns at about 40 degrees per second and a large one at around 4.</para>
/// </summary>
public static class NpcAgility
{
    /// <summary>Turn rate of the smallest ships.</summary>
    public const float FastestDegPerSec = 40f;

    /// <summary>The floor the rate settles at for the largest ships.</summary>
    public const float SlowestDegPerSec = 4f;

    /// <summary>The radius that pins the fastest end of the scale.</summary>
    private const float SmallRadiusM = 5f;

    /// <summary>
    /// Degrees per second with a power law: double the radius and you lose about forty
    /// percent, and a ship that is huge in absolute terms never collapses to zero. The
    /// floor is applied afterwards so the rate cannot drop beneath it.
    /// </summary>
    public static float TurnRateDegPerSec(float radiusM)
    {
        // Radii below SmallRadiusM are raised to it, so anything 5 m or smaller turns at the full
        // 40. At 10 m the rate is 40 × 0.5^0.75 ≈ 23.8. The 4-degree floor is reached at about 108
        // m.
        float raw = FastestDegPerSec
            * (float)Math.Pow(SmallRadiusM / Math.Max(radiusM, SmallRadiusM), 0.75d);
        return Math.Max(SlowestDegPerSec, Math.Min(FastestDegPerSec, raw));
    }

    /// <summary>
    /// Time taken to reach cruise, growing with the radius and kept between half a second
    /// and two and a half seconds.
    /// </summary>
    public static float SpinUpSeconds(float radiusM)
    {
        // The radius is divided by FastestDegPerSec (40), not by a turn rate. Radius 4 m gives the
        // 0.5 s minimum, 20 m gives 0.9 s, and 84 m or more hits the 2.5 s cap.
        return Math.Max(0.5f, Math.Min(2.5f, 0.4f + radiusM / FastestDegPerSec));
    }
}
