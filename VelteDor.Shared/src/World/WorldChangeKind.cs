/*
 * Four world change kinds, numbered 0 to 3 by declaration order.
 */
namespace VelteDor.Shared.World
{
    public enum WorldChangeKind
    {
        Depleted,
        Destroyed,
        Added,
        Placed,
    }
}
