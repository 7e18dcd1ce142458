/*
 * Seven body kinds, numbered 0 to 6 by declaration order.
 */
using VelteDor.Shared.Flight;

namespace VelteDor.Shared.World
{
    public enum BodyKind
    {
        Rocky, Ocean, Desert, Ice, GasGiant, IceGiant, Asteroid,
    }
}
