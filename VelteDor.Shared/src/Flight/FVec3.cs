using System;

namespace VelteDor.Shared.Flight;

/// Single-precision 3-vector (metres, m/s, m/s² — component meaning is the caller's
/// business).
public struct FVec3
{
    public float X;
    public float Y;
    public float Z;

    public FVec3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static FVec3 Zero => new(0f, 0f, 0f);
    public static FVec3 Forward => new(0f, 0f, 1f);
    public static FVec3 Up => new(0f, 1f, 0f);
    public static FVec3 Right => new(1f, 0f, 0f);

    public float SqrMagnitude => X * X + Y * Y + Z * Z;
    public float Magnitude => MathF.Sqrt(X * X + Y * Y + Z * Z);

    /// Unit vector in this direction, or <paramref name="fallback"/> when the length is
    /// negligible — a zero vector has no direction.
    public FVec3 Normalized(FVec3 fallback)
    {
        float mag = Magnitude;
        // Below this length the reciprocal would blow up toward infinity, so the caller's fallback
        // stands in for a direction.
        if (mag < 1e-6f) return fallback;
        float inv = 1f / mag;
        return new FVec3(X * inv, Y * inv, Z * inv);
    }

    /// <summary>
    /// A negligible vector normalises to Zero, so callers that need a real direction must pass
    /// their own fallback.
    /// </summary>
    public FVec3 Normalized() => Normalized(Zero);

    public static FVec3 operator +(FVec3 a, FVec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static FVec3 operator -(FVec3 a, FVec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static FVec3 operator -(FVec3 a) => new(-a.X, -a.Y, -a.Z);
    public static FVec3 operator *(FVec3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
    public static FVec3 operator *(float s, FVec3 a) => new(a.X * s, a.Y * s, a.Z * s);
    /// <summary>
    /// One reciprocal and three multiplies; a zero divisor gives infinities or NaN, since nothing
    /// guards it.
    /// </summary>
    public static FVec3 operator /(FVec3 a, float s)
    {
        float inv = 1f / s;
        return new FVec3(a.X * inv, a.Y * inv, a.Z * inv);
    }

    public static float Dot(FVec3 a, FVec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// Right-handed cross product.
    public static FVec3 Cross(FVec3 a, FVec3 b) => new(
        (a.Y * b.Z) - (a.Z * b.Y),
        (a.Z * b.X) - (a.X * b.Z),
        (a.X * b.Y) - (a.Y * b.X));

    /// Angle between the two directions, degrees. 0 when either is zero, so a zero
    /// vector never becomes NaN.
    public static float AngleDegrees(FVec3 a, FVec3 b)
    {
        float am = a.Magnitude;
        float bm = b.Magnitude;
        if (am < 1e-6f || bm < 1e-6f) return 0f;
        // Rounding can push the cosine just past ±1 for parallel vectors, and Acos would then
        // return NaN, hence the clamp.
        float cos = Dot(a, b) / (am * bm);
        if (cos > 1f) cos = 1f;
        if (cos < -1f) cos = -1f;
        return MathF.Acos(cos) * (180f / MathF.PI);
    }

    public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
}

/// Single-precision unit quaternion carrying the ship's orientation in the working frame.
public struct FQuat
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public FQuat(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public static FQuat Identity => new(0f, 0f, 0f, 1f);

    /// Hamilton product — composes rotations: applying <c>a * b</c> to a vector rotates by
    /// <c>b</c> first and then <c>a</c>.
    public static FQuat operator *(FQuat a, FQuat b) => new(
        (a.W * b.X) + (a.X * b.W) + (a.Y * b.Z) - (a.Z * b.Y),
        (a.W * b.Y) + (a.Y * b.W) + (a.Z * b.X) - (a.X * b.Z),
        (a.W * b.Z) + (a.Z * b.W) + (a.X * b.Y) - (a.Y * b.X),
        (a.W * b.W) - (a.X * b.X) - (a.Y * b.Y) - (a.Z * b.Z));

    public FQuat Normalized()
    {
        float mag = MathF.Sqrt(X * X + Y * Y + Z * Z + W * W);
        // A near-zero quaternion has no rotation to recover, so it falls back to Identity instead
        // of dividing by almost nothing.
        if (mag < 1e-9f) return Identity;
        float inv = 1f / mag;
        return new FQuat(X * inv, Y * inv, Z * inv, W * inv);
    }

    /// Conjugate of a unit quaternion — its inverse rotation — no renormalise needed.
    public FQuat Conjugate => new(-X, -Y, -Z, W);

    /// Rotate <paramref name="v"/> by this (unit) quaternion, via <c>v + 2·cross(q.xyz, (q.xyz×v) + q.w·v)</c>.
    public FVec3 Rotate(FVec3 v)
    {
        float x = X;
        float y = Y;
        float z = Z;
        float w = W;
        // t = 2·(q.xyz × v); the result is v + w·t + q.xyz × t, which is the usual fast form of
        // q·v·q*.
        float tx = 2f * ((y * v.Z) - (z * v.Y));
        float ty = 2f * ((z * v.X) - (x * v.Z));
        float tz = 2f * ((x * v.Y) - (y * v.X));
        return new FVec3(
            v.X + (w * tx) + ((y * tz) - (z * ty)),
            v.Y + (w * ty) + ((z * tx) - (x * tz)),
            v.Z + (w * tz) + ((x * ty) - (y * tx)));
    }

    /// Rotate a vector by the inverse of this rotation.
    public FVec3 InverseRotate(FVec3 v) => Conjugate.Rotate(v);

    /// Axis–angle quaternion. <paramref name="degrees"/> is in degrees; <paramref name="axis"/> is normalised first, defaulting to +Z when degenerate.
    public static FQuat AngleAxis(float degrees, FVec3 axis)
    {
        FVec3 a = axis.Normalized(FVec3.Forward);
        // Half the angle in radians: degrees·π/180/2. For example, 90° gives π/4, so W = cos(π/4)
        // ≈ 0.707.
        float half = degrees * (MathF.PI / 360f);
        float s = MathF.Sin(half);
        return new FQuat(a.X * s, a.Y * s, a.Z * s, MathF.Cos(half));
    }

    /// Unity-style Euler orientation: Y about Up, then X about Right, then Z about Forward — all degrees.
    public static FQuat EulerUnity(float xDegrees, float yDegrees, float zDegrees) =>
        AngleAxis(yDegrees, FVec3.Up) * AngleAxis(xDegrees, FVec3.Right) * AngleAxis(zDegrees, FVec3.Forward);

    /// The rotation from the identity to the given fraction of this (normalised) quaternion's angle, about the same axis.
    public FQuat Fraction(float fraction)
    {
        FQuat q = Normalized();
        float c = q.W;
        // W of a renormalised quaternion can still sit a hair outside [-1, 1]; the clamp keeps
        // Acos finite.
        if (c > 1f) c = 1f;
        if (c < -1f) c = -1f;
        float theta = 2f * MathF.Acos(c);
        // s = sin(θ/2) is the length of the vector part; near zero the axis is undefined and the
        // rotation is close to identity.
        float s = MathF.Sqrt(MathF.Max(0f, 1f - (c * c)));
        if (s < 1e-6f) return Identity;
        FVec3 axis = new(q.X / s, q.Y / s, q.Z / s);
        // θ is in radians and AngleAxis takes degrees. For a 90° rotation with a fraction of 0.5,
        // this gives 45° about the same axis.
        return AngleAxis(theta * fraction * (180f / MathF.PI), axis);
    }
}
