namespace VelteDor.Shared.Flight
{
    /// <summary>Derived each frame: what the instruments show.</summary>
    public struct FlightFrame
    {
        /// <summary>
        /// Recomputed every frame; nothing in this struct is carried over.
        /// </summary>
        public float SpeedMps;

        /// <summary>Burn fraction of the engines.</summary>
        public float Burn01;

        /// <summary>
        /// Shown on the instruments, like the other values here.
        /// </summary>
        public float StressG;
        public float HeatInputBtuPerSec;

        /// <summary>Deceleration from drag.</summary>
        public float DragDecelMps2;
    }
}
