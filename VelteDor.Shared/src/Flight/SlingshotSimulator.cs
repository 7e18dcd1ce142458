/*
 * Result records for a gravity pass: a RiskBand byte enum, OptimumPass for a best pass and
 * PassResult for one flown pass, with no methods in any of them.
 */
using VelteDor.Shared.World;

namespace VelteDor.Shared.Flight
{
    public enum RiskBand : byte
    {
        /// <summary>
        /// Safe is 0, so a zeroed OptimumPass or PassResult reports Safe.
        /// </summary>
        Safe = 0, Aggressive = 1, Extreme = 2,
    }

    public struct OptimumPass
    {
        /// <summary>
        /// Found is false in default(OptimumPass), and the other fields then read as zero.
        /// </summary>
        public bool      Found;
        public float     MinAltitudeM;
        public float     NetGainMps;
        public float     SlingshotBonusMps;
        public float     SpeedLossMps;
        public float     BendDegrees;
        public float     PeakHeatBtuPerSec;
        public RiskBand  Band;
        public float     AggressiveBandTopM;
        public float     ExtremeBandTopM;
    }

    public struct PassResult
    {
        /// <summary>
        /// The four outcome flags are separate bools, and nothing in the struct stops more than one
        /// of them being set.
        /// </summary>
        public bool      Impacted;
        public bool      Exited;
        public bool      Missed;
        public bool      TimedOut;
        public float     MinAltitudeM;
        public float     EntrySpeedMps;
        public float     ExitSpeedMps;
        public float     SpeedLossMps;
        public float     BendDegrees;
        public float     PeakHeatBtuPerSec;
        public float     HeatAddedBtu;
        public float     PeakStressG;
        public float     DurationSeconds;
        public RiskBand  Band;
        public float     SlingshotBonusMps;
        public float     NetGainMps;
    }
}
