using VelteDor.Shared.Protocol;

namespace VelteDor.Server.Services;

/// <summary>
/// Heading/velocity steering helpers: spherical-linear heading rotation (arc SLERP on the unit
/// sphere) and bounded velocity ramping so ships
/// accelerate/decelerate instead of snapping to full speed.
/// </summary>
public static class NpcSteering
{
    public const float DefaultMaxTurnRateDegPerSec = 70f;
    public const float CombatMaxTurnRateDegPerSec = 110f;
    public const float MinArcTurnRateDegPerSec = 4f;

    /// <summary>
    /// Caps heading turn when linear acceleration acts as a radial centripetal term on velocity.
    /// Curve tangent rate ≈ min(hullArcCap, accel/speed); floored at 4 °/s so arrivals stay smooth.
    /// </summary>
    public static float ArcTurnRateLimitDegPerSec(
        float baseRateDegPerSec,
        float accelerationMps2,
        float speedMps)
    {
        if (accelerationMps2 <= 0f)
            return baseRateDegPerSec;
        // Turn rate is accel/speed in rad/s; speed floored at 1 to avoid dividing by zero.
        // Example: 10 m/s² at 20 m/s gives 0.5 rad/s ≈ 28.6 °/s.
        float accelDeg = accelerationMps2 / MathF.Max(speedMps, 1f) * (180f / MathF.PI);
        return MathF.Min(
            baseRateDegPerSec,
            MathF.Max(accelDeg, MinArcTurnRateDegPerSec));
    }

    /// <summary>Rotates <paramref name="currentDir"/> toward <paramref name="desiredDir"/> by at most
    /// <paramref name="maxTurnRateDegPerSec"/> degrees of arc over <paramref name="deltaSeconds"/>,
    /// along the shortest geodesic (SLERP). Snaps when already aligned or already within budget.</summary>
    public static Vec3f SteerDirection(
        Vec3f currentDir,
        Vec3f desiredDir,
        float maxTurnRateDegPerSec,
        float deltaSeconds)
    {
        Vec3f cur = Normalize(currentDir);
        Vec3f des = Normalize(desiredDir);
        // Clamp guards Acos against dot products drifting just past ±1, which would return NaN.
        float angleRadians = MathF.Acos(Math.Clamp(Dot(cur, des), -1f, 1f));
        float angleDegrees = angleRadians * (180f / MathF.PI);
        float maxStepRadians = MathF.Max(0f, maxTurnRateDegPerSec) * MathF.Max(0f, deltaSeconds)
            * (MathF.PI / 180f);

        // Under 0.05° counts as aligned; a zero or negative rate or delta never turns.
        if (angleRadians <= 0.05f * (MathF.PI / 180f) || maxStepRadians <= 0f)
            return cur;
        // Snapping to the target avoids overshoot when the remaining arc fits this tick's budget.
        if (angleRadians <= maxStepRadians)
            return des;

        float sinTotal = MathF.Sin(angleRadians);
        // Near 180° the slerp weights divide by a tiny sine and the great-circle plane is
        // undefined.
        if (sinTotal < 1e-4f)
        {
            // Near-antiparallel: pick any axis perpendicular to cur, rotate around it.
            Vec3f axis = MathF.Abs(cur.X) < 0.9f
                ? new Vec3f { X = 1f, Y = 0f, Z = 0f }
                : new Vec3f { X = 0f, Y = 1f, Z = 0f };
            // The chosen axis is at most 0.9 aligned with cur on its component, so the cross
            // product stays well away from zero length.
            Vec3f perp = Normalize(Cross(cur, axis));
            return RotateAroundAxis(cur, perp, maxStepRadians);
        }

        // t is in (0,1) because the step is strictly below the angle here. Example: 90° apart, 35°
        // budget gives t ≈ 0.39.
        float t = maxStepRadians / angleRadians;
        float wCur = MathF.Sin((1f - t) * angleRadians) / sinTotal;
        float wDes = MathF.Sin(t * angleRadians) / sinTotal;
        // Renormalized to remove float drift from the weighted sum.
        return Normalize(new Vec3f
        {
            X = cur.X * wCur + des.X * wDes,
            Y = cur.Y * wCur + des.Y * wDes,
            Z = cur.Z * wCur + des.Z * wDes
        });
    }

    /// <summary>Moves <paramref name="current"/> toward <paramref name="desired"/> by at most
    /// <paramref name="maxDeltaMps"/> (metres per second this tick). Returns <paramref name="desired"/>
    /// once within budget.</summary>
    public static Vec3f MoveVelocityToward(Vec3f current, Vec3f desired, float maxDeltaMps)
    {
        Vec3f delta = new() { X = desired.X - current.X, Y = desired.Y - current.Y, Z = desired.Z - current.Z };
        float gap = Length(delta);
        // The tiny-gap check also stops a zero or negative budget from dividing by zero.
        if (gap <= maxDeltaMps || gap < 1e-6f)
            return desired;
        // Scale is below 1 here, so the step is exactly maxDeltaMps along the straight line.
        float scale = maxDeltaMps / gap;
        return new Vec3f
        {
            X = current.X + delta.X * scale,
            Y = current.Y + delta.Y * scale,
            Z = current.Z + delta.Z * scale
        };
    }

    /// <summary>Unit direction of the current velocity vector, or <paramref name="fallback"/> when
    /// nearly stopped — heading follows velocity, not raw input.</summary>
    public static Vec3f HeadingFromVelocity(Vec3f velocity, Vec3f fallback)
    {
        float speed = Length(velocity);
        // Below 0.05 m/s the direction is noise, so the fallback keeps the heading stable.
        if (speed <= 0.05f)
            return fallback;
        return new Vec3f { X = velocity.X / speed, Y = velocity.Y / speed, Z = velocity.Z / speed };
    }

    private static Vec3f Normalize(Vec3f v)
    {
        float length = Length(v);
        // Degenerate vectors map to +X so callers always receive a unit vector.
        if (length <= 1e-5f)
            return new Vec3f { X = 1f, Y = 0f, Z = 0f };
        return new Vec3f { X = v.X / length, Y = v.Y / length, Z = v.Z / length };
    }

    private static Vec3f Cross(Vec3f a, Vec3f b)
        => new()
        {
            X = a.Y * b.Z - a.Z * b.Y,
            Y = a.Z * b.X - a.X * b.Z,
            Z = a.X * b.Y - a.Y * b.X
        };

    /// <summary>Rotates <paramref name="v"/> about unit <paramref name="axis"/> by <paramref name="angleRad"/>
    /// (Rodrigues' rotation formula).</summary>
    private static Vec3f RotateAroundAxis(Vec3f v, Vec3f axis, float angleRad)
    {
        float cos = MathF.Cos(angleRad);
        float sin = MathF.Sin(angleRad);
        Vec3f cross = Cross(axis, v);
        // Axis must be unit length for this projection term to be correct.
        float dot = Dot(axis, v) * (1f - cos);
        return new Vec3f
        {
            X = v.X * cos + cross.X * sin + axis.X * dot,
            Y = v.Y * cos + cross.Y * sin + axis.Y * dot,
            Z = v.Z * cos + cross.Z * sin + axis.Z * dot
        };
    }

    private static float Dot(Vec3f a, Vec3f b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    private static float Length(Vec3f v) => MathF.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
}
