/*
 * Three galaxy kinds, numbered 0 to 2 in declaration order.
 */
namespace VelteDor.Shared.World
{
    public enum GalaxyKind
    {
        Spiral,
        Elliptical,
        Irregular,
    }
}
