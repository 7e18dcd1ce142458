using VelteDor.Shared.Items;

namespace VelteDor.Shared.Gameplay;

/// <summary>
/// Research sample consumption for ship modules.
///
/// A recipe is completed either by one new sample or by enough used samples: the count the catalogue
/// records in ModuleStats.ResearchSamples, else DefaultUsedSamples.
///
/// Pure logic — no instance state — so it is unit-testable.
/// </summary>
public static class ResearchSampleRules
{
    /// <summary>New samples needed to complete a recipe.</summary>
    public const int NewSamples = 1;

    /// <summary>Used samples required to unlock a recipe when the catalogue gives no positive value.</summary>
    public const int DefaultUsedSamples = 3;

    public static int UsedSamples(ModuleStats stats)
    {
        // Zero, negative or missing counts all fall back to the default of 3.
        return stats != null && stats.ResearchSamples > 0
            ? stats.ResearchSamples
            : DefaultUsedSamples;
    }

    /// <summary>
    /// Whether the offered samples complete a recipe: a new sample always completes; used samples
    /// complete it only when the total reaches the required used samples.
    /// </summary>
    public static bool IsComplete(int usedSamplesGiven, bool newSampleGiven, ModuleStats stats)
    {
        // Used samples never add up with a new one; a new sample alone is enough.
        return newSampleGiven || usedSamplesGiven >= UsedSamples(stats);
    }
}
