/*
 * Graded verdict values, running from Ok through Strike to Kick.
 */
namespace VelteDor.Server.Services
{
    public enum FlightVerdict
    {
        Ok,
        Strike,
        Kick,
    }
}
