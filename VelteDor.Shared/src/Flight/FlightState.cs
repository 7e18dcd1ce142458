namespace VelteDor.Shared.Flight
{
    /// <summary>The shared flight model's state.</summary>
    public struct FlightState
    {
        /// <summary>
        /// Velocity and orientation use the shared vector types so both sides step them the same
        /// way.
        /// </summary>
        public FVec3 Velocity;
        public FQuat Orientation;
        public bool ThrottleLocked;
    }
}
