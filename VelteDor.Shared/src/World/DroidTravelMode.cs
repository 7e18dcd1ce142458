/*
 * Two droid travel modes, where Hover is 0 and so is the default.
 */
using MessagePack;

namespace VelteDor.Shared.World
{
    public enum DroidTravelMode
    {
        Hover,
        Ground,
    }
}
