namespace VelteDor.Shared.Flight
{
    /// <summary>The controls, each in -1..1, and the thrust as a fraction
    /// of the ship's own thrust.</summary>
    public struct FlightControls
    {
        /// <summary>
        /// Pitch, yaw and roll each run from -1 to 1.
        /// </summary>
        public float Pitch;
        public float Yaw;
        public float Roll;
        /// <summary>
        /// Thrust as a fraction of the ship's own thrust, from 0 to 1.
        /// </summary>
        public float Thrust01;
        public float LimiterMps;
        public float ExtraBurn;
        public bool IgnoreThrottleLock;
    }
}
