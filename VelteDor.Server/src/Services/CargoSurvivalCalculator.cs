using System;

namespace VelteDor.Server.Services;

/// <summary>
/// Rolls whether cargo survives destruction.
/// </summary>
public static class CargoSurvivalCalculator
{
    /// <summary>
    /// Probability that a stack survives (0–100). Combustible power at or above cargo volume, or no cargo volume → 0% survive.
    /// </summary>
    public static float CalculateCargoSurvivalChance(int totalCombustiblePower, float totalCargoVolume)
    {
        // A near-zero volume counts as empty and also avoids dividing by zero.
        if (totalCargoVolume <= 0.0001f)
            return 0f;
        // Clamped to 0..1, e.g. power 30 and volume 120 gives 25% combust and 75% survive.
        var combustRatio = Math.Clamp((float)totalCombustiblePower / totalCargoVolume, 0f, 1f);
        var combustPercent = combustRatio * 100f;
        return 100f - combustPercent;
    }

    public static bool RollSurvives(float survivalChancePercent, Random rng)
    {
        // The ends are settled without drawing from rng, so 0 and 100 are exact.
        if (survivalChancePercent <= 0f)
            return false;
        if (survivalChancePercent >= 100f)
            return true;
        return rng.NextDouble() * 100.0 < survivalChancePercent;
    }
}
