/*
 * Holds one predicted-flight result as a plain struct of floats, two vectors and an Overshoot
 * flag, and is all zero by default.
 */
using VelteDor.Shared.World;

namespace VelteDor.Shared.Flight
{
    public struct PredictionSummary
    {
        public float DurationSeconds;
        public FVec3 EndOffset;
        public FVec3 EndVelocity;
        public float EndSpeedMps;
        public float ClosestApproachSeconds;
        public float ClosestApproachM;
        public float FiringWindowSeconds;
        public bool Overshoot;
    }
}
