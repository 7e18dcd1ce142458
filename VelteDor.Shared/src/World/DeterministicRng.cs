using System;

namespace VelteDor.Shared.World;

/// <summary>
/// Small deterministic RNG for generation that never touches
/// System.Random's platform-dependent sequence. State advances by the 64-bit
/// golden-ratio increment and finalizes through <see cref="Hash64"/>, so
/// sequences are bit-exact across platforms.
/// </summary>
public struct DeterministicRng
{
    private ulong _state;

    public DeterministicRng(ulong state)
    {
        _state = state;
    }

    public ulong NextUInt64()
    {
        // The golden-ratio step is odd, so the state visits every 64-bit value before repeating.
        _state += 0x9E3779B97F4A7C15UL;
        return Hash64.Finalize(_state);
    }

    public uint NextUInt32()
    {
        return (uint)(NextUInt64() >> 32);
    }

    /// <summary>
    /// Uniform in [minInclusive, maxExclusive) using rejection sampling, so
    /// the distribution has no modulo bias and depends only on this sequence.
    /// </summary>
    public int NextInt(int minInclusive, int maxExclusive)
    {
        if (maxExclusive <= minInclusive)
        {
            throw new ArgumentOutOfRangeException(nameof(maxExclusive), "maxExclusive must be greater than minInclusive.");
        }

        ulong range = unchecked((ulong)maxExclusive - (ulong)minInclusive);
        // This is 2^64 mod range; dropping samples below it leaves a count of values that is an
        // exact multiple of range.
        ulong limit = unchecked((~range + 1UL) % range);
        ulong sample;
        do
        {
            sample = NextUInt64();
        }
        while (sample < limit);

        // range is at most 2^32-1, so the remainder fits an int and the unchecked add stays within
        // [min, max).
        return unchecked(minInclusive + (int)(sample % range));
    }

    public long NextInt64(long minInclusive, long maxExclusive)
    {
        if (maxExclusive <= minInclusive)
        {
            throw new ArgumentOutOfRangeException(nameof(maxExclusive), "maxExclusive must be greater than minInclusive.");
        }

        ulong range = unchecked((ulong)(maxExclusive - minInclusive));
        // range is 0 only when the span is exactly 2^64, which cannot occur here; the check avoids
        // a divide by zero.
        ulong limit = range == 0UL ? 0UL : unchecked((~range + 1UL) % range);
        ulong sample;
        do
        {
            sample = NextUInt64();
        }
        while (sample < limit);

        return unchecked(minInclusive + (long)(sample % range));
    }

    /// <summary>
    /// Uniform in [0, 1) as a float, from the top 24 bits of one
    /// NextUInt64 value scaled by 2^-24.
    /// </summary>
    public float NextFloat01()
    {
        // 24 bits is the float mantissa width, so every result is exactly representable and below
        // 1.
        return (NextUInt64() >> 40) * (1.0f / 16777216.0f);
    }

    public double NextDouble01()
    {
        // 53 bits over 2^53 gives the same exactness for double.
        return (NextUInt64() >> 11) * (1.0 / 9007199254740992.0);
    }
}
