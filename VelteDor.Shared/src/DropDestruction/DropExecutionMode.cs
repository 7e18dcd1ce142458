/*
 * Byte-sized choice between Loot and Scavenge, pinned to 0 and 1.
 */
namespace VelteDor.Shared.DropDestruction
{
    public enum DropExecutionMode : byte
    {
        Loot = 0,
        Scavenge = 1,
    }
}
