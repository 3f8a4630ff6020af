using System;
namespace IxlaLix.Tactics.Items;

/// <summary>Injected stdlib-only SplitMix64 stream safe for value/log replay; never static/global ambient state.</summary>
public sealed class SplitMix64 : IDeterministicRandomSource
{
    /// <summary>
    /// Changing any of these constants changes every stream, so recorded seeds would no longer
    /// replay.
    /// </summary>
    private const ulong Increment = 0x9E3779B97F4A7C15UL;
    private const ulong FirstMultiplier = 0xBF58476D1CE4E5B9UL;
    private const ulong SecondMultiplier = 0x94D049BB133111EBUL;
    private ulong state;

    /// <summary>Initializes from the injected seed.</summary>
    /// <param name="seed">Replay seed.</param>
    public SplitMix64(ulong seed)
    {
        state = seed;
    }

    /// <summary>Draws an unbiased value; rejection is deterministic for a replayed seed.</summary>
    /// <param name="exclusiveUpperBound">Upper bound greater than zero.</param>
    /// <returns>Uniform integer in a half-open range.</returns>
    /// <exception cref="ArgumentOutOfRangeException">The bound is non-positive.</exception>
    public int NextInt(int exclusiveUpperBound)
    {
        if (exclusiveUpperBound <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(exclusiveUpperBound));
        }

        var upperBound = unchecked((uint)exclusiveUpperBound);
        // This is 2^64 mod bound. Rejecting draws below it leaves a count divisible by bound. For
        // bound 3 the threshold is 1, so only draw 0 retries. For bound 1 it is 0 and nothing
        // retries.
        var threshold = unchecked((0UL - upperBound) % upperBound);
        ulong draw;
        do
        {
            // Every retry advances state, so the call count depends only on the seed.
            draw = NextUInt64();
        } while (draw < threshold);

        return unchecked((int)(draw % upperBound));
    }

    private ulong NextUInt64()
    {
        state = unchecked(state + Increment);
        var mixed = state;
        mixed = unchecked((mixed ^ (mixed >> 30)) * FirstMultiplier);
        mixed = unchecked((mixed ^ (mixed >> 27)) * SecondMultiplier);
        return unchecked(mixed ^ (mixed >> 31));
    }
}
