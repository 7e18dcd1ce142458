/*
 * Holds the generator version and a WorldProbe checksum for seed 12345, computed on the first call
 * and returned from cache afterwards.
 */
namespace VelteDor.Shared.World;

public static class GeneratorVersion
{
    public const int Current = 9;
    private static ulong _checksum;
    private static volatile bool _hasChecksum;

    public static ulong Checksum()
    {
        if (!_hasChecksum)
        {
            _checksum = WorldProbe.Checksum(12345UL);
            _hasChecksum = true;
        }

        return _checksum;
    }
}
