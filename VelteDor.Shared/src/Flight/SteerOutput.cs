/*
 * Carries one steering command as two axis values and an angle in degrees.
 */
namespace VelteDor.Shared.Flight
{
    public struct SteerOutput
    {
        public float Pitch;
        public float Yaw;
        public float AngleDegrees;
    }
}
