/*
 * Maps a module's visual size onto 1 to 21 and passes it to ModuleSizeSteps for visual and
 * capacity multipliers; sizes above 21 fall back to size 1.
 */
using VelteDor.Shared.Gameplay;

namespace VelteDor.Shared.Gameplay;

public static class ModuleVisualSizeUtility
{
    /// <summary>
    /// The smallest and largest visual size a module can be scaled to.
    /// </summary>
    public const int MinSize = 1;

    public const int MaxSize = 21;

    public static bool TryNormalize(int size, out int normalized)
    {
        // Zero and negative sizes become 1, so the check below can only reject sizes above
        // MaxSize, such as 30.
        normalized = size <= 0 ? 1 : size;

        if (normalized < MinSize || normalized > MaxSize)
        {
            return false;
        }

        return true;
    }

    public static float GetVisualMultiplier(int size)
    {
        return ModuleSizeSteps.Multiplier(TryNormalize(size, out var normalized) ? normalized : 1);
    }

    public static float GetCapacityMultiplier(int size)
    {
        return (float)ModuleSizeSteps.VolumeFactor(TryNormalize(size, out var normalized) ? normalized : 1);
    }
}
