/*
 * Data shapes for a movement legality check: timed samples of a sender's position, velocity,
 * thrust and gravity, speed limits by MovementMode, and verdicts carrying the measured speed,
 * allowed and actual gains and a reason. These types hold values only and carry no logic.
 */
using VelteDor.Shared.World;

namespace VelteDor.Shared.Flight
{
    public struct LegalitySample
    {
        public double TimeSec;

        /// <summary>The <b>sender's</b> position, not the server's echo.</summary>
        public WorldPos Position;
        public FVec3 Velocity;
        public float ThrustAccelMps2;
        public float GravityMps2;
        public float SpeedMultiplier;
    }

    public struct EnvelopeLimits
    {
        public MovementMode Mode;
        public float SpeedMultiplier;
    }

    public enum EnvelopeVerdict : byte
    {
        Ok = 0,
        Violation = 1,
    }

    public struct EnvelopeResult
    {
        public EnvelopeVerdict Verdict;
        /// <summary>
        /// A default EnvelopeResult already has Verdict Ok, because Ok is 0, so Evaluated tells a
        /// judged result from an empty one.
        /// </summary>
        public bool Evaluated;
        public double CapMps;
        public double MeasuredMps;
        public string Reason;
    }

    public struct LegalityResult
    {
        public LegalityVerdict Verdict;
        public bool Evaluated;
        public double MeasuredMps;
        public double AllowedGainMps;
        public double ActualGainMps;
        public double UnexplainedGainMps;
        public double UnexplainedPathM;
        public bool Teleport;
        public string Reason;
    }
}
