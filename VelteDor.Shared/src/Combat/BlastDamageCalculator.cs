namespace VelteDor.Shared.Combat;

/// <summary>Rocket blast rules: when a rocket counts as arrived and how damage falls off.</summary>
public static class BlastDamageCalculator
{
    /// <summary>A rocket within this distance of its target detonates on it.</summary>
    public const float ImpactRadiusMeters = 3f;

    /// <summary>
    /// Full damage at the centre, falling linearly to nothing at the blast radius.
    /// </summary>
    public static float DamageAtDistance(float damage, float blastRadius, float distance)
    {
        if (damage <= 0f || blastRadius <= 0f || distance > blastRadius)
            return 0f;
        return damage * (1f - Math.Max(0f, distance) / blastRadius);
    }
}
