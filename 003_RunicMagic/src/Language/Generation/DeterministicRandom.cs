/*
 * Seeded SplitMix64 generator: each call advances a 64-bit state, so the same seed always yields
 * the same numbers. A negative seed keeps its bit pattern through the unchecked cast.
 */
namespace RunicMagic.Language.Generation;

internal sealed class DeterministicRandom
{
    private ulong state;

    public DeterministicRandom(long seed)
    {
        state = unchecked((ulong)seed);
    }

    public int NextInt(int exclusiveMax)
    {
        // A zero or negative bound returns 0 without advancing the state.
        if (exclusiveMax <= 0) return 0;
        return (int)(NextUInt64() % (ulong)exclusiveMax);
    }

    /// <summary>
    /// Keeps the top 53 bits and scales them by 2^-53, giving a value from 0 inclusive to 1
    /// exclusive.
    /// </summary>
    public double NextDouble() => (NextUInt64() >> 11) * (1.0d / (1UL << 53));

    private ulong NextUInt64()
    {
        // SplitMix64: the same seed gives the same sequence on every run and platform.
        var value = state += 0x9E3779B97F4A7C15UL;
        value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9UL;
        value = (value ^ (value >> 27)) * 0x94D049BB133111EBUL;
        return value ^ (value >> 31);
    }
}
