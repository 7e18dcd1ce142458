using System;

namespace VelteDor.Shared.Gameplay;

/// <summary>
/// The size steps a module can be built at. Steps 1..11 grow from 1x to 10x; steps 12..21 shrink from
/// 0.8x to 0.1x.
/// </summary>
public static class ModuleSizeSteps
{
    public const int MinStep = 1;
    public const int LargestStep = 11;
    public const int SmallestStep = 21;

    /// <summary>
    /// Index is step − 1. Steps 1..11 rise in size and 12..21 fall, so size order runs 21 … 12, 1 …
    /// 11.
    /// </summary>
    static readonly float[] Multipliers = { 1f, 1.25f, 1.5f, 2f, 2.5f, 3f, 4f, 5f, 6f, 8f, 10f, 0.8f, 0.67f, 0.5f, 0.4f, 0.33f, 0.25f, 0.2f, 0.17f, 0.125f, 0.1f };

    public static int MaxStep => Multipliers.Length;

    public static bool IsValid(int step) => step >= MinStep && step <= MaxStep;

    /// <summary>Linear size multiplier of a step; an invalid step reads as step 1.</summary>
    public static float Multiplier(int step) => Multipliers[IsValid(step) ? step - 1 : 0];

    /// <summary>The next step up (direction &gt; 0) or down (direction &lt; 0) in size order, stopping at
    /// the largest and smallest steps.</summary>
    public static int Neighbour(int step, int direction)
    {
        if (!IsValid(step))
        {
            // An invalid step is treated as step 1 before moving.
            step = MinStep;
        }

        if (direction > 0)
        {
            if (step == LargestStep)
                return step;
            if (step <= LargestStep)
                return step + 1;
            // In the shrinking range, going up means a lower step number; from step 12 (0.8x) the
            // next size up is step 1 (1x).
            if (step != LargestStep + 1)
                return step - 1;
            return MinStep;
        }

        if (direction < 0)
        {
            if (step == SmallestStep)
                return step;
            // In the shrinking range, going down means a higher step number, up to step 21.
            if (step > LargestStep)
                return step + 1;
            if (step != MinStep)
                return step - 1;
            // Below step 1 (1x) the next size down is step 12 (0.8x).
            return LargestStep + 1;
        }

        return step;
    }

    /// <summary>Volume factor of a step: the cube of its linear multiplier.</summary>
    public static double VolumeFactor(int step)
    {
        double multiplier = Multiplier(step);
        return multiplier * multiplier * multiplier;
    }

    public static double Capacity(double capacityAtStep1, int step) => capacityAtStep1 * VolumeFactor(step);

    /// <summary>Build units at a step. Weapons cost the same at every size; everything else scales with
    /// volume, at least one unit.</summary>
    public static long BuildUnits(long unitsAtStep1, int step, bool isWeapon)
    {
        if (unitsAtStep1 <= 0)
            return 0;
        if (!isWeapon)
            return Math.Max(1L, (long)Math.Ceiling(unitsAtStep1 * VolumeFactor(step) - 1e-6));
        return unitsAtStep1;
    }

    /// <summary>Units returned by recycling: 60% of the build units.</summary>
    public static long RecycleUnits(long buildUnits) => buildUnits > 0 ? buildUnits * 60 / 100 : 0;
}
