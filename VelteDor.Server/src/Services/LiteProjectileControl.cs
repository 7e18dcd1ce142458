/*
 * Projectile control mode: automatic, or manually forced on or off.
 */
namespace VelteDor.Server.Services
{
    public enum LiteProjectileControl
    {
        Automatic,
        ManualOn,
        ManualOff,
    }
}
