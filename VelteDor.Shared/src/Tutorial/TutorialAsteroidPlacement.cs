/*
 * Builds the tutorial asteroid at a seeded random point behind a given forward direction, and
 * turns a rotation into its forward vector. Create reverses the forward and builds a right and up
 * axis around it. It then offsets the anchor by 350 to 400 m along that reversed axis, plus up to
 * 90 m of jitter along each side axis. Every random value comes from one seeded Random, drawn in a
 * fixed order.
 */
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.World;

namespace VelteDor.Shared.Tutorial;

/// <summary>
/// Tutorial Asteroid 01 — fixed id for tutorial field resource practice.
/// Spawns 350–400 m from the player opposite the ship's body-forward (-Z body axis), with lateral and vertical jitter.
/// </summary>
public static class TutorialAsteroidPlacement
{
    public const int TutorialAsteroidId = 501;
    public const float MinDistanceMeters = 350f;
    public const float MaxDistanceMeters = 400f;
    public const float BehindLateralSpreadMeters = 90f;

    /// <summary>
    /// Defaults the forward to +Z, so the asteroid lands on the -Z side of the anchor.
    /// </summary>
    public static AsteroidData Create(WorldPos anchorPosition, int placementSeed)
        => Create(anchorPosition, new Vec3f(0f, 0f, 1f), placementSeed);

    public static AsteroidData Create(WorldPos anchorPosition, Vec3f spawnForward, int placementSeed)
    {
        var rng = new Random(placementSeed);
        // Example: NextDouble 0.5 gives 350 + 0.5 * 50 = 375 m.
        float distance = MinDistanceMeters + (float)rng.NextDouble() * (MaxDistanceMeters - MinDistanceMeters);
        // A near-zero forward falls back to +Z before negation, so the asteroid is still placed
        // behind the anchor.
        Vec3f forward = Negate(Normalize(spawnForward, new Vec3f(0f, 0f, 1f)));
        // Near vertical, world up would be almost parallel to forward and give a degenerate cross
        // product, so +Z serves as the reference instead.
        Vec3f refUp = MathF.Abs(forward.Y) < 0.95f ? new Vec3f(0f, 1f, 0f) : new Vec3f(0f, 0f, 1f);
        Vec3f right = Normalize(Cross(refUp, forward), new Vec3f(1f, 0f, 0f));
        Vec3f up = Normalize(Cross(forward, right), refUp);

        // Lateral and vertical each span -90 to +90 m. Reordering these draws changes the result
        // for a given seed.
        float lateral = (float)(rng.NextDouble() * 2d - 1d) * BehindLateralSpreadMeters;
        float vertical = (float)(rng.NextDouble() * 2d - 1d) * BehindLateralSpreadMeters;

        float x = forward.X * distance + right.X * lateral + up.X * vertical;
        float y = forward.Y * distance + right.Y * lateral + up.Y * vertical;
        float z = forward.Z * distance + right.Z * lateral + up.Z * vertical;

        return new AsteroidData
        {
            Id = TutorialAsteroidId,
            Position = anchorPosition.Offset(new Vec3d(x, y, z)),
            Rotation = new Quatf(
                (float)rng.NextDouble(),
                (float)rng.NextDouble(),
                (float)rng.NextDouble(),
                (float)rng.NextDouble()),
            Scale = AsteroidScaleRoll.RollScale(rng),
            TypeId = rng.Next(0, 10)
        };
    }

    /// <summary>
    /// Unity (left-handed, Y-up): model forward is <c>rotation * Vector3.forward</c>.
    /// </summary>
    public static Vec3f ForwardFromRotation(Quatf rotation)
    {
        float qx = rotation.X;
        float qy = rotation.Y;
        float qz = rotation.Z;
        float qw = rotation.W;

        // The quaternion applied to (0,0,1); the identity rotation gives (0,0,1).
        float fx = 2f * (qx * qz + qw * qy);
        float fy = 2f * (qy * qz - qw * qx);
        float fz = 1f - 2f * (qx * qx + qy * qy);
        return Normalize(new Vec3f(fx, fy, fz), new Vec3f(0f, 0f, 1f));
    }

    private static Vec3f Normalize(Vec3f value, Vec3f fallback)
    {
        float lenSq = value.X * value.X + value.Y * value.Y + value.Z * value.Z;
        // A squared length below 1e-6 (a length under 0.001) returns the fallback instead of
        // dividing by nearly zero.
        if (lenSq < 1e-6f)
            return fallback;
        float inv = 1f / MathF.Sqrt(lenSq);
        return new Vec3f(value.X * inv, value.Y * inv, value.Z * inv);
    }

    private static Vec3f Negate(Vec3f value) => new(-value.X, -value.Y, -value.Z);

    private static Vec3f Cross(Vec3f a, Vec3f b) => new(
        a.Y * b.Z - a.Z * b.Y,
        a.Z * b.X - a.X * b.Z,
        a.X * b.Y - a.Y * b.X);
}
