/*
 * Fixed constants that the banner, state and receipt checks compare against: banner identity,
 * revision and title, the RNG algorithm tag, Crystal amounts, the Resonance cap, the pity ceiling
 * and the four-star outcome.
 */
using System;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Summon;

/// <summary>M7 policy: one revisioned local banner, one 100-Crystal Summon and 3/4-star conversion only.</summary>
public static class M7SummonPolicy
{
    public const string BannerId = "banner.m7.prototype";
    public const int BannerRevision = 1;
    public const string BannerTitle = "Prototype Summon — TEST";
    public const string AlgorithmId = "summon-rng.m7.v1";
    public const long TestGrantCrystals = 1_200;
    public const long SummonCost = 100;
    public const long ResonanceCap = 1_000_000;
    public const int MaximumPity = 9;
    public const string FourStarDefinitionId = "character.m7.light-healer";

    /// <summary>
    /// Resonance granted for a duplicate is 10 for three-star and 25 for four-star, and any other
    /// rarity throws.
    /// </summary>
    public static long DuplicateResonance(NativeRarity rarity) => rarity switch
    {
        NativeRarity.ThreeStar => 10, NativeRarity.FourStar => 25,
        _ => throw new ArgumentOutOfRangeException(nameof(rarity), "M7 supports only three/four-star outcomes.")
    };
}
