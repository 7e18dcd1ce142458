using System;
using System.Collections.Generic;

namespace VelteDor.Shared.Gameplay;

/// <summary>
/// Station repair pricing. Each worn hour costs two credits, summed over all modules and
/// rounded up once, so a module that has used about eight and a quarter hours costs 17.
/// Negative worn values count as zero.
/// </summary>
public static class PartRepair
{
    public const int CreditsPerWornHour = 2;

    public static int CreditsFor(IEnumerable<float> wornMinutes)
    {
        double totalMinutes = 0;
        if (wornMinutes != null)
        {
            foreach (var minutes in wornMinutes)
            {
                // Negative wear is clamped, so it cannot offset wear on other modules.
                totalMinutes += Math.Max(0f, minutes);
            }
        }

        // 495 minutes gives 8.25 h × 2 = 16.5, which rounds up to 17. The epsilon stops
        // floating-point noise from turning an exact whole number, such as 60 minutes becoming
        // 2.0000000001, into 3. A null sequence costs 0.
        return (int)Math.Ceiling(totalMinutes / 60.0 * CreditsPerWornHour - 1e-9);
    }
}
