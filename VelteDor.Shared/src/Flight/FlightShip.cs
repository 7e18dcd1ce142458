namespace VelteDor.Shared.Flight
{
    /// <summary>What a flight needs to know about a ship. Pure numbers, so
    /// the client flies its own echo and the server flies any ship it
    /// arbitrates with the same code.</summary>
    public struct FlightShip
    {
        /// <summary>
        /// Plain numbers only, so the same struct feeds client and server.
        /// </summary>
        public float MassKg;

        /// <summary>Thrust acceleration.</summary>
        public float AccelMps2;

        /// <summary>Vessel thrust multiplier.</summary>
        public float ThrustFactor;

        /// <summary>Rotation rate, in radians per second.</summary>
        public float RotationRateRadPerSec;
    }
}
