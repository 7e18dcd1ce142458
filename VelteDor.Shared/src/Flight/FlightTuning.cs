using System;

namespace VelteDor.Shared.Flight;

/// <summary>
/// Tunable constants read by the flight integrator every step. Mutable on purpose.
/// </summary>
public static class FlightTuning
{
    public const float SpeedOfLightMps = 299_792_458f;

    public const float LegacyVelocityRotationCoupling = 0.5f;
    public const float LegacySteeringLateralBleedPerSec = 1f;

    public const float ThrottleLockEngageRatio = 1f;
    public const float ThrottleLockReleaseRatio = 0.9f;

    public static float RotationRateRadPerSec = 1f;

    /// <summary>
    /// Attitude response vs ship mass as a signed exponent: 0 = no mass effect, positive =
    /// heavier ships respond slower, negative = heavier ships respond faster.
    /// </summary>
    public static float RotationMassExponent = 0f;

    /// <summary>
    /// The reference mass — a ship at this mass gets rotation factor 1.
    /// </summary>
    public static float RotationReferenceMassKg = 2100f;

    /// <summary>
    /// Clamp on the mass factor — a very light ship must not spin infinitely fast, a very large
    /// one must not stop turning.
    /// </summary>
    public static float RotationFactorMin = 0.35f;
    public static float RotationFactorMax = 2.0f;

    /// <summary>
    /// Rotation-rate factor for a ship of the given mass: (reference / mass) ^ exponent,
    /// clamped to [RotationFactorMin, RotationFactorMax]; 1 when the exponent is not positive
    /// or the mass is unknown.
    /// </summary>
    public static float RotationFactorFor(float massKg)
    {
        // A non-positive exponent switches the mass effect off entirely, even though the tuning
        // comment describes negative values.
        if (RotationMassExponent <= 0f || massKg <= 1f)
        {
            return 1f;
        }

        // With exponent 1 and a 4200 kg ship: (2100/4200)^1 = 0.5, which lies inside the [0.35, 2]
        // clamp.
        float factor = MathF.Pow(RotationReferenceMassKg / massKg, RotationMassExponent);
        if (factor < RotationFactorMin)
        {
            factor = RotationFactorMin;
        }

        if (factor > RotationFactorMax)
        {
            factor = RotationFactorMax;
        }

        return factor;
    }

    public static float VelocityRotationCoupling = 0f;
    public static float SteeringLateralBleedPerSec = 0f;

    /// <summary>
    /// Switch the legacy handling model on/off in one call by setting both handling values.
    /// </summary>
    public static void SetLegacyHandling(bool on)
    {
        // These match LegacyVelocityRotationCoupling and LegacySteeringLateralBleedPerSec, and the
        // two must be kept equal by hand.
        VelocityRotationCoupling = on ? 0.5f : 0f;
        SteeringLateralBleedPerSec = on ? 1.0f : 0f;
    }

    public static float OverLimiterDragPerSec = 0f;
    public static float BrakeStopSpeedMps = 0.6f;
    public static float BrakeBurnAlignDegrees = 14f;

    /// <summary>
    /// The brake-time range: below BrakeSlowSpeedMps the target is BrakeTargetSeconds, rising
    /// toward BrakeMaxSeconds as the speed approaches BrakeStretchFullSpeedMps.
    /// </summary>
    public static float BrakeTargetSeconds = 30f;
    public static float BrakeSlowSpeedMps = 1_000f;
    public static float BrakeMaxSeconds = 60f;

    /// <summary>
    /// The stretch anchor for the brake target: a speed at or past it reserves BrakeMaxSeconds.
    /// </summary>
    public static float BrakeStretchFullSpeedMps = 100_000f;

    /// <summary>
    /// The brake time for a speed, interpolated on a log scale between BrakeSlowSpeedMps
    /// (BrakeTargetSeconds) and BrakeStretchFullSpeedMps (BrakeMaxSeconds).
    /// </summary>
    public static float BrakeStopSeconds(float speedMps)
    {
        // The second test stops a zero or negative log denominator when the range is mis-tuned.
        if (speedMps <= BrakeSlowSpeedMps || BrakeStretchFullSpeedMps <= BrakeSlowSpeedMps)
        {
            return BrakeTargetSeconds;
        }

        // With the defaults, 10 000 m/s gives t = ln10/ln100 = 0.5, so the brake time is 30 +
        // 30·0.5 = 45 s.
        float t = MathF.Log(speedMps / BrakeSlowSpeedMps) / MathF.Log(BrakeStretchFullSpeedMps / BrakeSlowSpeedMps);
        if (t > 1f)
        {
            t = 1f;
        }

        return BrakeTargetSeconds + ((BrakeMaxSeconds - BrakeTargetSeconds) * t);
    }

    public static float BrakeAimFraction = 0.85f;
    public static float BrakeMinRemainingSeconds = 2f;

    public static float OverburnHeatMultiplierMax = 8f;

    /// <summary>
    /// Clamps a heat multiplier into [1, OverburnHeatMultiplierMax].
    /// </summary>
    public static float OverburnHeatMultiplier(float multiplier)
    {
        if (multiplier <= 1f)
        {
            return 1f;
        }

        return multiplier < OverburnHeatMultiplierMax ? multiplier : OverburnHeatMultiplierMax;
    }

    public static float OverburnTaperStartRatio = 0.2f;
    public static float OverburnTaperEndRatio = 0.45f;

    /// <summary>
    /// The heat taper: 1 up to the start ratio, linear to zero at the end ratio.
    /// </summary>
    public static float OverburnTaper(float heatRatio)
    {
        if (heatRatio <= OverburnTaperStartRatio)
        {
            return 1f;
        }

        // A degenerate range (end ≤ start) cuts straight to zero and never divides by a
        // non-positive width.
        return heatRatio >= OverburnTaperEndRatio || OverburnTaperEndRatio <= OverburnTaperStartRatio
            ? 0f
            : (OverburnTaperEndRatio - heatRatio) / (OverburnTaperEndRatio - OverburnTaperStartRatio);
    }

    public static float ReportedBurnMax => OverburnHeatMultiplierMax;

    /// <summary>
    /// Steering (pitch/yaw) input clamp — the max fraction of full rotation a single steering
    /// command can request.
    /// </summary>
    public static float SteerClamp = 0.75f;
    public static float SteerSpeed = 2f;

    /// <summary>
    /// Mouse-steering shaping: offsets inside the dead zone give no input; past it each degree
    /// is worth SteerGainPerDegree, up to SteerClamp.
    /// </summary>
    public static float SteerDeadZoneDegrees = 1.5f;
    /// <summary>
    /// 0.75 / 0.0222… = 33.75°, so a full SteerClamp is reached at about 33.75° of offset.
    /// </summary>
    public static float SteerGainPerDegree = 0.022222223f;
}
