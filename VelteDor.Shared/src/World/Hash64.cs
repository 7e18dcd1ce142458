/*
 * Turns integers and strings into deterministic 64-bit values by folding each input into a running
 * hash and scrambling it with Finalize.
 */
namespace VelteDor.Shared.World
{
    // Small, deterministic 64-bit mixer (splitmix64 style).
    // Used to derive stable per-system / per-planet IDs without storing a galaxy.
    public static class Hash64
    {
        internal const ulong Gamma = 0x9E3779B97F4A7C15UL;

        internal static ulong Finalize(ulong z)
        {
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            z = z ^ (z >> 31);
            return z;
        }

        /// <summary>
        /// Each fold adds Gamma to the running hash, XORs in the value and scrambles, so the order
        /// of the arguments is part of the result.
        /// </summary>
        private static ulong Fold(ulong h, long v)
            => Finalize((h + Gamma) ^ unchecked((ulong)v));

        public static ulong Mix(ulong seed, long a)
        {
            return Fold(seed, a);
        }

        public static ulong Mix(ulong seed, long a, long b)
        {
            return Fold(Fold(seed, a), b);
        }

        public static ulong Mix(ulong seed, long a, long b, long c)
        {
            return Fold(Fold(Fold(seed, a), b), c);
        }

        public static ulong Mix(ulong seed, long a, long b, long c, long d)
        {
            return Fold(Fold(Fold(Fold(seed, a), b), c), d);
        }

        /// <summary>
        /// Hashes the string one UTF-16 char at a time, then folds in its length; null and the
        /// empty string both hash as empty input and give the same value.
        /// </summary>
        public static ulong OfString(string s)
        {
            ulong h = 0xCBF29CE484222325UL;
            if (s != null)
            {
                for (int i = 0; i < s.Length; i++)
                {
                    h ^= s[i];
                    h *= 0x100000001B3UL;
                }
            }
            return Fold(h, s == null ? 0 : s.Length);
        }
    }
}
