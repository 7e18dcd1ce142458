/*
 * Plain data types and fixed tuning numbers for movement legality. The file holds two byte enums,
 * a timed position-and-velocity sample, a mutable per-entity state record and a static class of
 * double constants, with no logic in any of them. Every LegalityTuning member is const, so each
 * assembly that reads one copies its value in when that assembly compiles.
 */
using VelteDor.Shared.World;

namespace VelteDor.Shared.Flight
{
    public enum LegalityVerdict : byte { Ok = 0, Suspicious = 1, Violation = 2 }
    /// <summary>
    /// Value 1 is skipped, so casting 1 gives an unnamed mode, and None uses 255, the largest byte
    /// value.
    /// </summary>
    public enum MovementMode : byte { Manoeuvre = 0, Transit = 2, None = 255 }

    public struct MovementSample
    {
        public WorldPos     Position;
        public FVec3        Velocity;
        public double       TimeSec;
    }

    /// <summary>
    /// As a struct, default(LegalityState) has Started set to false and every number at zero.
    /// </summary>
    public struct LegalityState
    {
        public bool      Started;
        public double    LastTimeSec;
        public WorldPos  LastPosition;
        public double    LastSpeed;
        public double    LastGravityMps2;

        public double BucketMps;
        public double OverM;
        public double ReportedM;
        public double AllowanceM;
        public double PeakSpeed;

        public double GrantMps;
        public double GrantExpiresSec;
    }

    public static class LegalityTuning
    {
        public const double ThrustMargin      = 1.5;
        public const double GravityMargin     = 1.5;
        public const double CapacityMps       = 80.0;
        public const double BurstSeconds      = 0.5;
        public const double UnknownLoadoutAccelMps2 = 40.0;
        public const double GrossGainMps      = 500.0;

        public const double MaxGapSeconds     = 20.0;
        public const double MemorySeconds     = 4.0;
        public const double HonestyRelative   = 0.03;
        public const double HonestyKnockMps   = 25.0;
        public const double TimingSlackSeconds = 0.12;
        public const double GrossMismatchMeters = 500.0;
        public const double GrossMismatchRatio  = 0.75;
        public const double RatioFloorSeconds   = 1.0;
        public const double TeleportMeters      = 5_000.0;
    }
}
