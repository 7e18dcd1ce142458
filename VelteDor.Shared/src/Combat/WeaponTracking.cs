namespace VelteDor.Shared.Combat;

/// <summary>
/// Tracking penalty: a target sweeping across the line of fire is harder to hit. The sweep angle
/// over the firing window, set against the directional cone, gives the chance a round misses.
/// </summary>
public static class WeaponTracking
{
    /// <summary>A volley never becomes a certain miss.</summary>
    public const float MaxMissChance = 0.9f;

    /// <param name="dx">Shooter-to-target offset, metres.</param>
    /// <param name="rvx">Target velocity relative to the shooter, m/s.</param>
    /// <param name="windowSeconds">Time the round is in flight or the turret tracks.</param>
    public static float MissChance(float dx, float dy, float dz, float rvx, float rvy, float rvz, float windowSeconds)
    {
        float distance = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        if (distance < 1e-3f || windowSeconds <= 0f)
            return 0f;

        // Transverse speed = |r x v| / |r|; the radial part does not move the target off the line.
        float cx = dy * rvz - dz * rvy;
        float cy = dz * rvx - dx * rvz;
        float cz = dx * rvy - dy * rvx;
        float transverse = MathF.Sqrt(cx * cx + cy * cy + cz * cz) / distance;

        float sweepRad = transverse / distance * windowSeconds;
        float coneRad = WeaponConstants.DirectionalConeHalfAngleDeg * MathF.PI / 180f;
        return Math.Clamp(sweepRad / coneRad, 0f, MaxMissChance);
    }
}
