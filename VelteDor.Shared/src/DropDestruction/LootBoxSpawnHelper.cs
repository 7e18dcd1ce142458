using System;
using VelteDor.Shared.Protocol;

namespace VelteDor.Shared.DropDestruction;

public static class LootBoxSpawnHelper
{
    /// <summary>
    /// Compute a uniformly-random point on a sphere centered at <paramref name="destroyedPosition"/>
    /// with the given radius, then add the original position.
    /// </summary>
    public static Vec3f ComputeSpawnPosition(Vec3f destroyedPosition, float distanceMeters, Random rng)
    {
        if (distanceMeters <= 0f)
            return destroyedPosition;
        double u = rng.NextDouble();
        double v = rng.NextDouble();
        double theta = 2d * Math.PI * u;
        // acos(2v-1) makes cos φ uniform on [-1, 1], which spreads points evenly over the sphere
        // instead of bunching at the poles.
        double phi = Math.Acos(2d * v - 1d);
        float sinPhi = (float)Math.Sin(phi);
        float dx = sinPhi * (float)Math.Cos(theta) * distanceMeters;
        // Y is the polar axis here; X and Z carry the azimuth.
        float dy = (float)Math.Cos(phi) * distanceMeters;
        float dz = sinPhi * (float)Math.Sin(theta) * distanceMeters;
        return new Vec3f(
            destroyedPosition.X + dx,
            destroyedPosition.Y + dy,
            destroyedPosition.Z + dz);
    }
}
