using System;
using VelteDor.Shared.Flight;

namespace VelteDor.Shared.Flight {
/// <summary>
/// Per-mode caps and transit's costs (light 299,792,458 m/s; transit ceiling 0.99 c = 296,794,533.42 m/s).
/// These values, clamps, and formulas are a single source of truth for server and client and must not diverge.
/// </summary>
public static class DriveProfile {
    /// <summary>Speed of light, m/s: the velocity cap outside transit.</summary>
    public const double SpeedOfLightMps = 299_792_458.0;

    /// <summary>Ship ceiling in transit, 0.99c, m/s.</summary>
    public const double TransitMaxMps = 296_794_533.42;

    /// <summary>Speed the spool-up starts from at the least, m/s.</summary>
    public const double SpoolStartSpeedMps = 50_000.0;

    /// <summary>e-folding time of the spool-up curve, seconds.</summary>
    public const double SpoolTimeConstantSeconds = 0.92;

    /// <summary>Exit speed, m/s, the momentum taken onto normal flight.</summary>
    public const float ExitSpeedMps = 30f;

    /// <summary>Heat generation while transiting, BTU/s.</summary>
    public const float TransitHeatBtuPerSec = 12f;

    /// <summary>Energy draw while transiting, MJ/s.</summary>
    public const float TransitEnergyMjPerSec = 3f;

    /// <summary>Grace period after engaging, seconds.</summary>
    public const double ForcedDropGraceSeconds = 2.5;

    /// <summary>Rest after a transit disengage during which transit cannot re-engage, seconds.</summary>
    public const double ReengageCooldownSeconds = 1.0;

    /// <summary>True for the drive mode (transit).</summary>
    public static bool IsDrive(MovementMode mode) => mode == MovementMode.Transit;

    /// <summary>Velocity cap for the mode: transit's ceiling, light's otherwise.</summary>
    public static double CapMps(MovementMode mode) => mode == MovementMode.Transit ? TransitMaxMps : SpeedOfLightMps;

    /// <summary>
    /// Other modes neither add heat nor draw energy.
    /// </summary>
    public static float HeatBtuPerSec(MovementMode mode) => mode == MovementMode.Transit ? TransitHeatBtuPerSec : 0f;

    public static float EnergyMjPerSec(MovementMode mode) => mode == MovementMode.Transit ? TransitEnergyMjPerSec : 0f;

    /// <summary>Speed credited <paramref name="secondsSinceEngage"/> seconds after the engage: exponential growth from the
    /// larger of <see cref="SpoolStartSpeedMps"/> and <paramref name="startSpeedMps"/>, with e-folding time
    /// <see cref="SpoolTimeConstantSeconds"/>, capped at the mode's cap.</summary>
    public static double SpoolSpeedMps(MovementMode mode, double secondsSinceEngage, double startSpeedMps)
    {
        var cap = CapMps(mode);
        // Spool-up never starts below 50 km/s, even from rest.
        var start = Math.Max(SpoolStartSpeedMps, startSpeedMps);
        if (start >= cap) {
            return cap;
        }

        // Example: from 50,000 m/s, after 0.92 s the speed is about 135,914 m/s. A negative
        // elapsed time is treated as 0.
        var s = start * Math.Exp(Math.Max(0.0, secondsSinceEngage) / SpoolTimeConstantSeconds);
        return s > cap ? cap : s;
    }

    /// <summary>When the formula reaches <paramref name="mode"/>'s cap, seconds after the engage.</summary>
    public static double SpoolSeconds(MovementMode mode, double startSpeedMps)
    {
        var cap = CapMps(mode);
        var start = Math.Max(SpoolStartSpeedMps, startSpeedMps);
        // This is the inverse of the spool curve. Example: from 50 km/s to the transit cap takes
        // 0.92 x ln(5935.9) ≈ 8.0 s.
        return start >= cap ? 0.0 : SpoolTimeConstantSeconds * Math.Log(cap / start);
    }
}
}
