/*
 * Two movement checks share this file. SpeedEnvelope compares the average speed between two
 * samples with the mode's cap, times the speed multiplier, times a 1.25 margin. SpeedLegality
 * keeps a caller-owned LegalityState that Step updates with samples in time order: the first
 * sample, or one after a gap of more than 20 s, only re-anchors the state. Later samples feed a
 * token bucket that weighs speed gain against thrust, gravity and any unexpired Grant credit. They
 * also feed fading path sums that weigh distance moved against the distance the reported speeds
 * cover.
 */
namespace VelteDor.Shared.Flight;

/// <summary>
/// Speed cap check on observed movement: the mode's drive cap times the speed multiplier,
/// with a margin.
/// </summary>
public static class SpeedEnvelope
{
    public const double MinSampleSeconds = 0.05;
    public const double CapMargin = 1.25;

    public static double CapMps(MovementMode mode, float speedMultiplier)
    {
        // A zero, negative or NaN multiplier fails the test and falls back to 1.
        double multiplier = speedMultiplier > 0f ? speedMultiplier : 1d;
        return DriveProfile.CapMps(mode) * multiplier;
    }

    /// <summary>
    /// Judge the speed between two samples against the cap. Samples closer than
    /// MinSampleSeconds are not evaluated.
    /// </summary>
    public static EnvelopeResult Evaluate(in MovementSample prev, in MovementSample cur, in EnvelopeLimits limits)
    {
        EnvelopeResult r = default;
        double dt = cur.TimeSec - prev.TimeSec;
        // A zero or negative dt (repeated or out-of-order samples) also lands here, so a tiny
        // interval cannot blow up the measured speed.
        if (dt < MinSampleSeconds)
        {
            r.Evaluated = false;
            return r;
        }

        r.Evaluated = true;
        // Straight-line distance over the interval, so a curved path reads slower than it was
        // flown.
        double measuredMps = prev.Position.DistanceTo(cur.Position) / dt;
        r.MeasuredMps = measuredMps;
        if (limits.Mode == MovementMode.None)
        {
            r.CapMps = double.PositiveInfinity;
            r.Verdict = EnvelopeVerdict.Ok;
            return r;
        }

        // With a mode cap of 100 m/s and a multiplier of 2, the limit is 100 × 2 × 1.25 = 250 m/s.
        double cap = CapMps(limits.Mode, limits.SpeedMultiplier) * CapMargin;
        r.CapMps = cap;
        if (measuredMps > cap)
        {
            r.Verdict = EnvelopeVerdict.Violation;
            r.Reason = $"speed {measuredMps:F1} m/s over the {limits.Mode} cap {cap:F1} m/s";
            return r;
        }

        r.Verdict = EnvelopeVerdict.Ok;
        return r;
    }
}

/// <summary>
/// The server's plausibility check on observed movement: a token bucket on speed gain against
/// what thrust and gravity allow, plus a decaying check of distance moved against the reported
/// speeds. Granted credit covers a legitimate boost until it expires.
/// </summary>
public static class SpeedLegality
{
    /// <summary>Clears the state.</summary>
    public static void Reset(ref LegalityState s)
    {
        s = default;
    }

    /// <summary>Grant extra allowed speed gain until <paramref name="nowSec"/> + <paramref name="ttlSec"/>.</summary>
    public static void Grant(ref LegalityState s, double mps, double nowSec, double ttlSec)
    {
        // The negated test rejects zero, negative and NaN amounts as well as infinity.
        if (!(mps > 0) || double.IsInfinity(mps))
        {
            return;
        }

        // Expired credit is dropped before the new amount is added; the expiry only ever moves
        // later.
        double held = s.GrantMps > 0d && nowSec <= s.GrantExpiresSec ? s.GrantMps : 0d;
        s.GrantMps = held + mps;
        s.GrantExpiresSec = System.Math.Max(s.GrantExpiresSec, nowSec + ttlSec);
    }

    /// <summary>
    /// Judge one movement sample. On the first usable sample it (re)anchors and reports
    /// inconclusive.
    /// </summary>
    public static LegalityResult Step(ref LegalityState s, in LegalitySample cur, bool restartPath)
    {
        LegalityResult r = default;
        double speed = cur.Velocity.Magnitude;
        if (double.IsNaN(speed) || double.IsInfinity(speed) || double.IsNaN(cur.TimeSec))
        {
            r.Verdict = LegalityVerdict.Violation;
            r.Evaluated = true;
            r.Reason = "non-finite velocity";
            return r;
        }

        // Returns the default result: Evaluated false and the default verdict.
        if (!s.Started)
        {
            Begin(ref s, cur, speed);
            return r;
        }

        double dt = cur.TimeSec - s.LastTimeSec;
        // Last* is not updated here, so the next sample measures against the older anchor and the
        // interval keeps growing.
        if (dt < SpeedEnvelope.MinSampleSeconds)
        {
            return r;
        }

        // After a long gap the bucket and path sums restart rather than judging one huge interval.
        if (dt > 20d)
        {
            Begin(ref s, cur, speed);
            return r;
        }

        r.Evaluated = true;
        double dist = s.LastPosition.DistanceTo(cur.Position);
        if (double.IsNaN(dist) || double.IsInfinity(dist))
        {
            r.Verdict = LegalityVerdict.Violation;
            r.Reason = "non-finite position";
            return r;
        }

        double measuredMps = dist / dt;
        r.MeasuredMps = measuredMps;

        // Physics the drive stream can claim.
        double thrust = cur.ThrustAccelMps2 > 0f ? cur.ThrustAccelMps2 : 40d;
        double mult = cur.SpeedMultiplier > 1f ? cur.SpeedMultiplier : 1d;
        double g = System.Math.Max(s.LastGravityMps2, (double)cur.GravityMps2);
        // Example: thrust 40, gravity 10 and multiplier 1 give accel 1.5×40 + 1.5×10 = 75. With dt
        // 0.5 the allowed gain is 37.5 m/s.
        double accel = ((1.5 * thrust) + (1.5 * g)) * mult;
        double allowedGainMps = accel * dt;
        r.AllowedGainMps = allowedGainMps;
        double actualGainMps = speed - s.LastSpeed;
        r.ActualGainMps = actualGainMps;

        // Bucket: token income per dt plus credits; debit the speed gain.
        double burst = 80d + (0.5 * accel);
        // Stored tokens are capped at the burst, which is 117.5 for accel 75. A negative balance
        // carries over as debt.
        double instIncomeMps = System.Math.Min(burst, s.BucketMps);
        double heldGrant = s.GrantMps > 0d && cur.TimeSec <= s.GrantExpiresSec ? s.GrantMps : 0d;
        double grantAvail = heldGrant;
        // Grant credit pays only for the gain beyond the stored tokens plus this step's allowance.
        // It is capped by what is held, and the used part is deducted.
        double grantUsedMps = System.Math.Min(System.Math.Max(actualGainMps - (instIncomeMps + allowedGainMps), 0d), grantAvail);
        s.GrantMps = heldGrant - grantUsedMps;
        // Example: bucket 80, allowance 37.5, gain 150 and no grant give −32.5 tokens. That is
        // 32.5 m/s unexplained, which is Suspicious. The −1000 floor keeps the debt bounded.
        double newTokens = instIncomeMps + allowedGainMps + grantUsedMps - actualGainMps;
        s.BucketMps = System.Math.Max(System.Math.Min(newTokens, burst), -1000d);

        double unexplained = newTokens < 0d ? -newTokens : 0d;
        r.UnexplainedGainMps = unexplained;
        r.Verdict = LegalityVerdict.Ok;
        string? reason = null;
        if (unexplained >= 500d)
        {
            r.Verdict = LegalityVerdict.Violation;
            reason = $"speed rose {unexplained:F0} m/s more than thrust and gravity allow"
                + $" (this step +{actualGainMps:F1} m/s against {allowedGainMps:F1} allowed in {dt:F2} s)";
        }
        else if (unexplained > 0d)
        {
            r.Verdict = LegalityVerdict.Suspicious;
            reason = $"speed rose {unexplained:F1} m/s more than thrust and gravity allow"
                + $" (this step +{actualGainMps:F1} m/s against {allowedGainMps:F1} allowed in {dt:F2} s)";
        }

        if (restartPath)
        {
            // Only the path sums restart; the bucket and the grant are kept.
            ClearPath(ref s, speed);
        }
        else
        {
            // Older path evidence decays with a 4 s time constant.
            double fade = System.Math.Exp(-dt / 4d);
            // Trapezoid distance implied by the previous and current reported speeds.
            double step = 0.5 * (s.LastSpeed + speed) * dt;
            s.OverM = (s.OverM * fade) + (dist - step);
            s.ReportedM = (s.ReportedM * fade) + step;
            // The allowance grows by a quarter of accel·dt² plus 25 m of slack per second.
            s.AllowanceM = (s.AllowanceM * fade) + (0.25 * accel * dt * dt) + (25d * dt);
            s.PeakSpeed = System.Math.Max(System.Math.Max(s.LastSpeed, speed), s.PeakSpeed * fade);
            double overAllowance = s.AllowanceM + (0.03 * s.ReportedM);
            // The residual also forgives 0.12 s of peak speed; physicsOver does not.
            double residual = s.OverM - (overAllowance + (0.12 * s.PeakSpeed));
            double physicsOver = s.OverM - overAllowance;
            double radiusCap = System.Math.Max(s.ReportedM, 1d * s.PeakSpeed);
            r.UnexplainedPathM = residual > 0d ? residual : 0d;
            string? pathReason = null;
            if (residual > 0d)
            {
                pathReason = $"moved {s.OverM:F0} m further than the {s.ReportedM:F0} m its reported speeds"
                    + $" cover (peak {s.PeakSpeed:F0} m/s)";
            }

            // A Violation needs at least 500 m of excess beyond the allowance, and excess of at
            // least three quarters of the larger of the reported distance and the peak speed. At
            // 5000 m it is also flagged as a teleport.
            if (physicsOver >= 500d && s.OverM >= 0.75 * radiusCap)
            {
                r.Verdict = LegalityVerdict.Violation;
                r.Teleport = physicsOver >= 5000d;
                reason = pathReason;
            }
            else if (residual > 0d && r.Verdict != LegalityVerdict.Violation)
            {
                r.Verdict = LegalityVerdict.Suspicious;
                reason = reason is null ? pathReason : reason + "; " + pathReason;
            }
        }

        s.LastTimeSec = cur.TimeSec;
        s.LastPosition = cur.Position;
        s.LastSpeed = speed;
        s.LastGravityMps2 = cur.GravityMps2;
        r.Reason = reason;
        return r;
    }

    private static void Begin(ref LegalityState s, in LegalitySample cur, double speed)
    {
        s.Started = true;
        s.LastTimeSec = cur.TimeSec;
        s.LastPosition = cur.Position;
        s.LastSpeed = speed;
        s.LastGravityMps2 = cur.GravityMps2;
        // The bucket starts at 80, the burst's floor when accel is zero.
        s.BucketMps = 80d;
        ClearPath(ref s, speed);
    }

    private static void ClearPath(ref LegalityState s, double speed)
    {
        s.OverM = 0d;
        s.ReportedM = 0d;
        s.AllowanceM = 0d;
        s.PeakSpeed = speed;
    }
}
