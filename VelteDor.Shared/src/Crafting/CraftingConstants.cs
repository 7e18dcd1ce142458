using System.Diagnostics.CodeAnalysis;
using VelteDor.Shared.Gameplay;
using VelteDor.Shared.Items;

namespace VelteDor.Shared.Crafting;

/// <summary>Shared crafting tunables.</summary>
public static class CraftingConstants
{
    /// <summary>Default craft duration used when the item definition has no authored CraftingTime.</summary>
    public const long DefaultCraftDurationMs = 10_000;

    /// <summary>Resolves the craft duration for an item definition. Falls back to DefaultCraftDurationMs when definition.CraftingTime is zero or non-positive.</summary>
    public static long GetCraftDurationMs(ItemDefinition? definition)
    {
        if (definition != null && definition.CraftingTime > 0f)
        {
            // Seconds become milliseconds: 2.5 s gives 2500. The cast truncates, so tiny times can
            // come out as 0 and then use the default.
            long ms = (long)(definition.CraftingTime * 1000f);
            // Also catches overflow of very large values, where the cast does not give a positive
            // result.
            if (ms > 0)
                return ms;
        }

        return DefaultCraftDurationMs;
    }

    /// <summary>True only for ItemType.Module.</summary>
    public static bool IsResearchableModule([NotNullWhen(true)] ItemDefinition? definition)
    {
        if (definition == null)
            return false;

        return definition.Type == ItemType.Module;
    }

    /// <summary>Units of the module stack a research consumes: one new sample (<see cref="ResearchSampleRules.NewSamples"/>).</summary>
    public static int GetResearchSampleUnits(ItemDefinition? definition) => ResearchSampleRules.NewSamples;

    /// <summary>Research takes as long as crafting the module (<see cref="GetCraftDurationMs"/>).</summary>
    public static long GetResearchDurationMs(ItemDefinition? definition) => GetCraftDurationMs(definition);
}
