using System;
using VelteDor.Shared.Flight;

namespace VelteDor.Shared.Flight {
/// <summary>
/// Bounded steering and braking, shared by client and server.
/// </summary>
public static class FlightAssist {
    /// <summary>Bounded steering: each proportional channel is dead-zoned and clamped at +/-<see cref="FlightTuning.SteerClamp"/>;
    /// the bank input is always 0. <see cref="SteerOutput.AngleDegrees"/> stays the TRUE angle so callers can reason in real units.</summary>
    public static SteerOutput SteerToward(in FQuat orientation, FVec3 desiredDirection)
    {
        var result = default(SteerOutput);
        var desired = desiredDirection.Normalized();
        // A zero-length or unnormalisable input gives neutral steering with an angle of 0.
        if (desired.SqrMagnitude < 0.5f) {
            return result;
        }
        var local = orientation.InverseRotate(desired);
        var yawError = MathF.Atan2(local.X, local.Z) * FlightCore.Rad2Deg;
        var pitchError = -MathF.Atan2(local.Y, local.Z) * FlightCore.Rad2Deg;
        // A tiny error inside the dead zone gives no input, which stops jitter around the target.
        var yawDz = MathF.Abs(yawError) < FlightTuning.SteerDeadZoneDegrees ? 0f : Clamp(yawError * FlightTuning.SteerGainPerDegree, -FlightTuning.SteerClamp, FlightTuning.SteerClamp);
        var pitchDz = MathF.Abs(pitchError) < FlightTuning.SteerDeadZoneDegrees ? 0f : Clamp(pitchError * FlightTuning.SteerGainPerDegree, -FlightTuning.SteerClamp, FlightTuning.SteerClamp);
        result.Yaw = yawDz * FlightTuning.SteerSpeed;
        result.Pitch = pitchDz * FlightTuning.SteerSpeed;
        result.AngleDegrees = FVec3.AngleDegrees(orientation.Rotate(FVec3.Forward), desired);
        return result;
    }

    /// <summary>One frame of braking: the target stop time is fixed on the first frame from the current speed, the ship
    /// points at retrograde, and once aligned thrust is boosted so the stop completes within
    /// TargetSeconds*<see cref="FlightTuning.BrakeAimFraction"/>; throttle-lock is bypassed. Below
    /// <see cref="FlightTuning.BrakeMinRemainingSeconds"/> of remaining time the previous boost is held.
    /// The brake drives with LimiterMps open. <paramref name="done"/> at standstill.</summary>
    public static FlightControls BrakeControls(in FlightState s, in FlightShip ship, float dt, ref BrakeProgress progress, out bool done)
    {
        var c = default(FlightControls);
        // Setting the limiter to infinity means the limiter and its drag never slow the brake.
        c.LimiterMps = float.PositiveInfinity;
        var speed = s.Velocity.Magnitude;
        if (speed < FlightTuning.BrakeStopSpeedMps) {
            done = true;
            return c;
        }
        done = false;
        if (progress.TargetSeconds <= 0f) {
            progress.TargetSeconds = FlightTuning.BrakeStopSeconds(speed);
        }
        progress.ElapsedSeconds += dt;
        var steer = SteerToward(in s.Orientation, -s.Velocity);
        c.Pitch = steer.Pitch;
        c.Yaw = steer.Yaw;
        var baseAccel = ship.AccelMps2 * ship.ThrustFactor;
        // Until the nose is within the align angle of retrograde, or when there is no thrust, the
        // brake only turns.
        if (steer.AngleDegrees > FlightTuning.BrakeBurnAlignDegrees || baseAccel <= 0f)
        {
            return c;
        }
        var remaining = progress.TargetSeconds * FlightTuning.BrakeAimFraction - progress.ElapsedSeconds;
        float mult;
        if (remaining >= FlightTuning.BrakeMinRemainingSeconds || progress.Multiplier <= 0f)
        {
            // Thrust needed to stop in the remaining time. A floor on that time caps the boost as
            // the deadline nears.
            mult = speed / (baseAccel * (remaining > FlightTuning.BrakeMinRemainingSeconds ? remaining : FlightTuning.BrakeMinRemainingSeconds));
        }
        else
        {
            // Close to the deadline, the previous boost is held so the multiplier does not spike.
            mult = progress.Multiplier;
        }
        if (mult < 1f)
        {
            mult = 1f;
        }
        progress.Multiplier = mult;
        c.ExtraBurn = mult - 1f;
        c.IgnoreThrottleLock = true;
        var rate = baseAccel * mult;
        // Throttle is cut back so that a single frame never pushes past zero speed.
        c.Thrust01 = Clamp(speed / (rate * dt), 0f, 1f);
        return c;
    }

    /// <summary>
    /// Unit direction of the velocity change that turns <paramref name="velocity"/> into <paramref name="desiredVelocity"/>,
    /// for use with <see cref="SteerToward"/>.
    /// </summary>
    public static FVec3 VelocityCorrectionDirection(FVec3 velocity, FVec3 desiredVelocity)
    {
        return (desiredVelocity - velocity).Normalized();
    }

    private static float Clamp(float v, float lo, float hi)
    {
        return v < lo ? lo : (v > hi ? hi : v);
    }
}
}
