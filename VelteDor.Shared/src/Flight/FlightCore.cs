using System;
using VelteDor.Shared.Flight;

namespace VelteDor.Shared.Flight {
/// <summary>
/// The one flight-math step, shared by client and server so they can never diverge. Pure, no I/O, no
/// System.Random.
/// </summary>
public static class FlightCore {
    public const float Rad2Deg = 57.295776f;
    public const float StandardGravity = 9.80665F;

    /// <summary>
    /// Rotation authority (rad/s) at the current mass: the ship's explicit rate when set, otherwise the tuned rate
    /// scaled by the mass curve (FlightTuning.RotationFactorFor).
    /// </summary>
    public static float EffectiveRotationRate(in FlightShip ship)
    {
        return ship.RotationRateRadPerSec > 0f ? ship.RotationRateRadPerSec : FlightTuning.RotationRateRadPerSec * FlightTuning.RotationFactorFor(ship.MassKg);
    }

    /// <summary>
    /// The rotation delta a step applies for controls <paramref name="c"/> on ship <paramref name="ship"/> over
    /// <paramref name="dt"/>; identity when all inputs are neutral.
    /// </summary>
    public static FQuat RotationDelta(in FlightControls c, in FlightShip ship, float dt)
    {
        var rate = EffectiveRotationRate(in ship) * dt * Rad2Deg;
        var pitch = c.Pitch * rate;
        var yaw = c.Yaw * rate;
        var roll = c.Roll * rate;
        if (pitch == 0f && yaw == 0f && roll == 0f) {
            return FQuat.Identity;
        }
        return FQuat.EulerUnity(pitch, yaw, roll);
    }

    /// <summary>
    /// One sim frame: rotation block, then StepLinear.
    /// </summary>
    public static void Step(ref FlightState s, in FlightControls c, in FlightShip ship, in FlightEnvironment env, float dt, out FlightFrame frame)
    {
        var dq = RotationDelta(in c, in ship, dt);
        // Renormalising every frame stops floating-point drift from accumulating in the
        // quaternion.
        s.Orientation = (s.Orientation * dq).Normalized();
        StepLinear(ref s, in c, in ship, in env, in dq, dt, out frame);
    }

    /// <summary>
    /// The linear half of Step: VelocityRotationCoupling (rotates velocity by a fraction of the same delta), lateral
    /// bleed while steering, the drive integrate + limiter rule, Burn01, over-limiter drag, gravity, environment
    /// drag + StressG, heat, and the light-speed clamp.
    /// </summary>
    public static void StepLinear(ref FlightState s, in FlightControls c, in FlightShip ship, in FlightEnvironment env, in FQuat rotationDelta, float dt, out FlightFrame frame)
    {
        frame = default(FlightFrame);
        var velocity = s.Velocity;
        var forward = s.Orientation.Rotate(FVec3.Forward);
        var rotating = c.Pitch * c.Pitch + c.Yaw * c.Yaw + c.Roll * c.Roll > 1e-6F;
        // Turning carries part of the velocity round with the nose, using the same delta the
        // orientation just took.
        if (FlightTuning.VelocityRotationCoupling > 0f & rotating && velocity.SqrMagnitude > 1e-3f) {
            var dq = rotationDelta.Fraction(FlightTuning.VelocityRotationCoupling);
            velocity = dq.Rotate(velocity);
        }
        if (FlightTuning.SteeringLateralBleedPerSec > 0f & rotating && velocity.SqrMagnitude > 0.01f) {
            var along = FVec3.Dot(velocity, forward);
            var lateral = velocity - forward * along;
            // Sideways velocity halves every 1/SteeringLateralBleedPerSec seconds while steering.
            var keep = MathF.Pow(0.5f, dt * FlightTuning.SteeringLateralBleedPerSec);
            velocity = forward * along + lateral * keep;
        }
        var speed = velocity.Magnitude;
        var throttle = c.Thrust01 < 0f ? 0f : (c.Thrust01 > 1f ? 1f : c.Thrust01);
        var boost = 1f + (c.ExtraBurn > 0f ? c.ExtraBurn : 0f);
        var accel = ship.AccelMps2 * ship.ThrustFactor * boost;
        if (s.ThrottleLocked && !c.IgnoreThrottleLock || accel <= 0f) {
            accel = 0f;
        }
        var desired = velocity + forward * (throttle * accel * dt);
        var limiter = c.LimiterMps < 0f ? 0f : c.LimiterMps;
        var mag = desired.Magnitude;
        // Thrust may not raise speed above the limiter, and never brings it below the current
        // speed; a ship already over the limiter keeps its speed.
        if (mag > limiter && mag > speed) {
            var clamp = speed > limiter ? speed : limiter;
            desired *= clamp / mag;
        }
        var rate = ship.AccelMps2 * boost * dt;
        var effectiveBurn = rate > 0f ? (desired - velocity).Magnitude / rate : 0f;
        if (effectiveBurn > throttle) {
            effectiveBurn = throttle;
        }
        // Only a finite limiter leads to active braking back down toward it, at up to one frame of
        // thrust.
        if (limiter < 299_792_458f) {
            var overshoot = desired.Magnitude - limiter;
            if (overshoot > 1e-4f && accel > 0f) {
                var distance = accel * dt;
                if (distance > overshoot) {
                    distance = overshoot;
                }
                desired *= (desired.Magnitude - distance) / desired.Magnitude;
                effectiveBurn += rate > 0f ? distance / rate : 0f;
                if (effectiveBurn > 1f) {
                    effectiveBurn = 1f;
                }
            }
        }
        frame.Burn01 = effectiveBurn;
        velocity = desired;
        if (FlightTuning.OverLimiterDragPerSec > 0f) {
            var mag2 = velocity.Magnitude;
            if (mag2 > limiter && mag2 > 0f) {
                var newMag = mag2 * MathF.Exp(-FlightTuning.OverLimiterDragPerSec * dt);
                if (newMag < limiter) {
                    newMag = limiter;
                }
                velocity *= newMag / mag2;
            }
        }
        velocity += env.Gravity * dt;
        var speed2 = velocity.Magnitude;
        if (env.DragK > 0f && speed2 > 0f) {
            var decel = env.DragK * speed2 * speed2;
            frame.DragDecelMps2 = decel;
            frame.StressG = decel / StandardGravity;
            // Implicit step for drag ∝ v², which stays stable and cannot reverse the velocity even
            // when DragK·v·dt is large.
            var newSpeed = speed2 / (1f + env.DragK * speed2 * dt);
            velocity *= newSpeed / speed2;
        }
        if (env.HeatK > 0f) {
            // Heat input uses the speed after gravity, before drag.
            frame.HeatInputBtuPerSec = env.HeatK * speed2 * speed2 * speed2;
        }
        var final = velocity.Magnitude;
        // A final clamp at light speed, whatever gravity or boost added.
        if (final > 299_792_458f) {
            velocity *= 299_792_458f / final;
        }
        s.Velocity = velocity;
        frame.SpeedMps = velocity.Magnitude;
    }

    /// <summary>
    /// Radius of the arc the drive turns through at <paramref name="speedMps"/>, v^2/a. Infinite with no acceleration.
    /// </summary>
    public static float ArcRadiusM(float speedMps, float accelMps2)
    {
        return accelMps2 > 0f ? speedMps * speedMps / accelMps2 : float.PositiveInfinity;
    }

    /// <summary>
    /// Meters the drive covers before speed hits rest, decelerating at <paramref name="accelMps2"/>.
    /// </summary>
    public static float StopDistanceM(float speedMps, float accelMps2)
    {
        return accelMps2 > 0f ? speedMps * speedMps / (2f * accelMps2) : float.PositiveInfinity;
    }

    /// <summary>
    /// Delta-v, m/s, that turns a velocity of <paramref name="speedMps"/> through <paramref name="degrees"/>:
    /// 2 v sin(theta/2).
    /// </summary>
    public static float TurnDeltaVMps(float speedMps, float degrees)
    {
        return 2f * speedMps * MathF.Sin(MathF.Abs(degrees) * 0.5f / Rad2Deg);
    }
}
}
