using System;
using VelteDor.Shared.Items;

namespace VelteDor.Shared.Gameplay;

/// <summary>
/// What a ship weighs and how much structure it has, as a function of the hull volume alone:
///
///     mass      = StarterMassKg    x (V / 5.03)^0.75
///     structure = StarterStructure x (V / 5.03)^0.75
/// </summary>
public static class ShipHullStats
{
    /// <summary>The growth law as a power of the volume ratio to the reference hull.</summary>
    public const double GrowthPower = 0.75;

    /// <summary>Mass and structure of the reference hull (5.03 m³).</summary>
    public const double StarterMassKg = 1600.0;
    public const double StarterStructure = 425.0;

    /// <summary>Mass in kg; zero at non-positive scale (an uninitialised ship has no hull yet).</summary>
    public static double MassKg(double scaleM3) => StarterMassKg * Factor(scaleM3);

    /// <summary>Structure in integrity points; zero at non-positive scale.</summary>
    public static double Structure(double scaleM3) => StarterStructure * Factor(scaleM3);

    /// <summary>
    /// The 0.75 power grows slower than volume: double the reference volume gives 2^0.75 ≈ 1.68,
    /// about 2690 kg and 714 structure.
    /// </summary>
    static double Factor(double scaleM3) => scaleM3 > 0 ? Math.Pow(scaleM3 / ShipSlotLimits.ReferenceScaleM3, GrowthPower) : 0;
}
