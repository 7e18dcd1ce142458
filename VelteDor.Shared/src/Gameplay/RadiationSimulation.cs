using System;

namespace VelteDor.Shared.Gameplay;

/// <summary>
/// Pure thresholds and efficiency maths for the drive's radiation tank.
///
/// <para>A tank with no capacity fitted (capacity zero) reads as empty while it holds
/// nothing and as full once it holds any amount. The pool ceiling for such a tank exists
/// only so there is still a limit to clamp to; no state check reads it.</para>
/// </summary>
public static class RadiationSimulation
{
    public const float WarningThreshold = 0.7f;
    public const float SaturationThreshold = 0.9f;
    public const float ContainmentFailureThreshold = 1.0f;
    public const float MeltdownThreshold = 1.5f;
    /// <summary>Pool limit as a multiple of capacity; the same 1.5 as the Meltdown threshold above.</summary>
    public const float CatastrophicLimitMultiplier = 1.5f;
    public const float NoCapacityPoolCeiling = 1000f;

    /// <summary>
    /// Seconds between the radiation breaching the meltdown threshold and the hull taking damage.
    /// </summary>
    public const float MeltdownDestructionDelaySeconds = 5f;

    /// <summary>Absorption efficiency the ramp approaches as the tank nears full capacity.</summary>
    public const float SaturationMinAbsorption = 0.25f;

    /// <summary>Heat generated on top of the drive's own heat above the saturation threshold.</summary>
    public const float SaturationMaxHeatBtuPerSec = 20f;

    public static float MaxPool(float capacity)
    {
        // With capacity 100 the pool may reach 150, the meltdown ratio. Without capacity the pool
        // is limited to 1000 instead.
        return capacity > 0f
            ? capacity * CatastrophicLimitMultiplier
            : NoCapacityPoolCeiling;
    }

    public static float FillRatio(float current, float capacity)
    {
        // With zero or negative capacity the ratio is only 0 or 1, so such a tank shows
        // ContainmentFailure once it holds anything and can never reach Meltdown.
        return capacity <= 0f ? (current > 0f ? 1f : 0f) : current / capacity;
    }

    public static RadiationState GetState(float current, float capacity)
    {
        var ratio = FillRatio(current, capacity);
        // Thresholds are tested highest first. Reordering them would report a lower state for
        // large ratios.
        if (ratio >= MeltdownThreshold)
        {
            return RadiationState.Meltdown;
        }

        if (ratio >= ContainmentFailureThreshold)
        {
            return RadiationState.ContainmentFailure;
        }

        if (ratio >= SaturationThreshold)
        {
            return RadiationState.Saturation;
        }

        return ratio >= WarningThreshold ? RadiationState.Warning : RadiationState.Nominal;
    }

    /// <summary>
    /// Efficiency ramps linearly from 1.0 at the saturation threshold towards 0.25 near full
    /// capacity; at or above full capacity nothing is absorbed.
    /// </summary>
    public static float AbsorptionEfficiency(float storedRatio)
    {
        if (storedRatio < SaturationThreshold)
        {
            return 1f;
        }

        // At or above full capacity nothing is absorbed. This sits before the ramp so t never goes
        // past 1.
        if (storedRatio >= ContainmentFailureThreshold)
        {
            return 0f;
        }

        var t = (storedRatio - SaturationThreshold) / (ContainmentFailureThreshold - SaturationThreshold);
        // At a ratio of 0.95, t is 0.5 and efficiency is 0.625. The 0.25 floor itself is never
        // returned, because 1.0 already yields 0.
        return 1f + (SaturationMinAbsorption - 1f) * t;
    }

    /// <summary>
    /// Heat added from the moment the tank crosses the saturation threshold, ramping to the
    /// maximum by full capacity. A tank at or below the saturation threshold costs nothing extra.
    /// </summary>
    public static float SaturationHeatBtuPerSec(float ratio)
    {
        if (ratio <= SaturationThreshold)
        {
            return 0f;
        }

        // Clamped so that ratios past full capacity stay at the 20 BTU/s maximum. At 0.95 the
        // extra heat is 10.
        var t = Math.Min(1f, (ratio - SaturationThreshold) / (ContainmentFailureThreshold - SaturationThreshold));
        return SaturationMaxHeatBtuPerSec * t;
    }

    /// <summary>Panel text for each state.</summary>
    public static string StateLabel(RadiationState state)
    {
        switch (state)
        {
            case RadiationState.Warning:
                return "WARNING";
            case RadiationState.Saturation:
                return "SATURATION";
            case RadiationState.ContainmentFailure:
                return "CONTAINMENT FAILURE";
            case RadiationState.Meltdown:
                return "MELTDOWN";
            // Nominal, and any value outside the enum, reads as "NOMINAL".
            default:
                return "NOMINAL";
        }
    }
}
