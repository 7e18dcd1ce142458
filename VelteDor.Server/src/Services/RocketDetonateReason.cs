/*
 * Reasons a rocket detonates: target reached, fuel expired, target lost, or intercepted.
 */
namespace VelteDor.Server.Services
{
    public enum RocketDetonateReason
    {
        ReachedTarget,
        FuelExpired,
        TargetLost,
        Intercepted,
    }
}
