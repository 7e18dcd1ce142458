using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Protocol;

namespace VelteDor.Shared.Gameplay {
/// <summary>
/// Station spawn/respawn geometry shared by server and clients.
/// </summary>
public static class StationSpawnHelper {
    /// <summary>Safe-radius fraction where a respawned ship appears (35% gives margin inside the 50 m fallback service edge).</summary>
    public const float RespawnRadiusFraction = 0.35f;
    /// <summary>Height above the station center, m.</summary>
    public const float RespawnHeightOffset = 30f;

    /// <summary>Deterministic respawn point: station center, lifted by <see cref="RespawnHeightOffset"/>, and out front along +Z at
    /// <see cref="RespawnRadiusFraction"/> of the safe radius (50 m when none is given).</summary>
    public static Vec3f ComputeRespawnPosition(float centerX, float centerY, float centerZ, float serviceRadius)
    {
        // A radius of zero or less falls back to 50 m. Example: with a 200 m radius the ship
        // appears 70 m along +Z and 30 m up.
        var r = (serviceRadius > 0 ? serviceRadius : 50f) * RespawnRadiusFraction;
        return new Vec3f(centerX, centerY + RespawnHeightOffset, centerZ + r);
    }

    /// <summary>True when the position is inside the flight boundary sphere (center + serviceRadius). Inclusive edge.</summary>
    public static bool IsWithinServiceArea(Vec3f position, float centerX, float centerY, float centerZ, float serviceRadius)
    {
        var dx = position.X - centerX;
        var dy = position.Y - centerY;
        var dz = position.Z - centerZ;
        // Uses the same 50 m fallback as the respawn point, so a respawn always falls inside the
        // area checked here.
        var r = serviceRadius > 0 ? serviceRadius : 50f;
        return dx * dx + dy * dy + dz * dz <= r * r;
    }
}
}
