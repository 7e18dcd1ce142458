namespace VelteDor.Shared.Combat;

/// <summary>
/// Per-round hit rolls for a volley. Bit i of a hit mask is set when round i of the volley hits;
/// volleys longer than 32 rounds report their first 32 in the mask.
/// </summary>
public static class WeaponAccuracy
{
    /// <summary>Mask with the first <paramref name="shotCount"/> rounds marked as hits.</summary>
    public static uint AllHitsMask(int shotCount)
    {
        if (shotCount <= 0)
            return 0u;
        return shotCount >= 32 ? uint.MaxValue : (1u << shotCount) - 1u;
    }

    /// <summary>Rolls each round against <paramref name="missChance"/> (0..1).</summary>
    public static (uint HitMask, int Hits) RollVolley(int shotCount, float missChance, Random? rng = null)
    {
        rng ??= Random.Shared;
        float miss = Math.Clamp(missChance, 0f, 1f);
        uint mask = 0u;
        int hits = 0;
        for (int i = 0; i < shotCount; i++)
        {
            if (rng.NextDouble() < miss)
                continue;
            hits++;
            if (i < 32)
                mask |= 1u << i;
        }
        return (mask, hits);
    }
}
