using System.Globalization;
using VelteDor.Shared.Gameplay;

namespace VelteDor.Shared.Crafting;

/// <summary>
/// The size step a module is crafted at (<see cref="ModuleSizeSteps"/>) and the stack MetaTag that
/// keeps modules of different sizes in separate stacks.
/// </summary>
public static class ModuleCraftScaleUtility
{
    public const string MetaTagPrefix = "size:";

    /// <summary>0 or less reads as step 1; false for steps past the last one.</summary>
    public static bool TryNormalizeScaleIndex(int scaleIndex, out int normalized) =>
        ModuleVisualSizeUtility.TryNormalize(scaleIndex, out normalized);

    /// <summary>Empty at step 1, so standard modules stack with every other standard module.</summary>
    public static string BuildMetaTag(int scaleIndex) =>
        scaleIndex <= ModuleSizeSteps.MinStep
            ? string.Empty
            : MetaTagPrefix + scaleIndex.ToString(CultureInfo.InvariantCulture);
}
