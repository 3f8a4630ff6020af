/*
 * Immutable value types for per-profile Summon state and for the result of one Summon.
 * M7SummonState holds one pity counter, per-character Resonance balances, the RNG seed and the
 * last receipt. Its constructor checks that sequence, seed, pity and receipt agree, and every With
 * method goes back through those same checks. M7BannerPity and M7ResonanceBalance bound their own
 * numbers, and SummonResolution bundles the roster, state, Crystal balance and outcome for a
 * single attempt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Summon;

/// <summary>
/// Count of Summons since the last four-star on the one accepted banner revision, limited to 0
/// through MaximumPity.
/// </summary>
public sealed class M7BannerPity
{
    public string BannerId { get; }
    public int Revision { get; }
    public int ConsecutiveWithoutFourStar { get; }

    public M7BannerPity(string bannerId, int revision, int consecutiveWithoutFourStar)
    {
        if (!StringComparer.Ordinal.Equals(bannerId, M7SummonPolicy.BannerId) || revision != M7SummonPolicy.BannerRevision)
            throw new ArgumentException("Unsupported M7 banner/revision.");
        if (consecutiveWithoutFourStar is < 0 or > M7SummonPolicy.MaximumPity)
            throw new ArgumentOutOfRangeException(nameof(consecutiveWithoutFourStar));
        BannerId = bannerId;
        Revision = revision;
        ConsecutiveWithoutFourStar = consecutiveWithoutFourStar;
    }
}

/// <summary>
/// Resonance held for one character definition, kept between 0 and ResonanceCap inclusive.
/// </summary>
public sealed class M7ResonanceBalance
{
    public CharacterDefinitionId CharacterDefinitionId { get; }
    public long Balance { get; }

    public M7ResonanceBalance(CharacterDefinitionId characterDefinitionId, long balance)
    {
        if (!characterDefinitionId.IsValid) throw new ArgumentException("Definition ID must be valid.", nameof(characterDefinitionId));
        if (balance is < 0 or > M7SummonPolicy.ResonanceCap) throw new ArgumentOutOfRangeException(nameof(balance));
        CharacterDefinitionId = characterDefinitionId;
        Balance = balance;
    }
}

public sealed class M7SummonState
{
    public bool TestGrantConsumed { get; }
    public bool SeedInitialized { get; }
    public string SeedHex { get; }
    public string AlgorithmId { get; }
    public long LastSummonSequence { get; }
    public IReadOnlyList<M7BannerPity> BannerPity { get; }
    public IReadOnlyList<M7ResonanceBalance> Resonance { get; }
    public SummonReceipt? LastReceipt { get; }

    /// <summary>
    /// Fresh state has no grant, no seed, sequence 0, zero pity and no receipt, which satisfies
    /// every sequence-zero rule in the constructor.
    /// </summary>
    public static M7SummonState Empty => new(
        false, false, string.Empty, M7SummonPolicy.AlgorithmId, 0,
        new[] { new M7BannerPity(M7SummonPolicy.BannerId, 1, 0) },
        Array.Empty<M7ResonanceBalance>(), lastReceipt: null);

    public M7SummonState(bool testGrantConsumed, bool seedInitialized, string seedHex, string algorithmId, long lastSummonSequence,
        IEnumerable<M7BannerPity> bannerPity, IEnumerable<M7ResonanceBalance> resonance, SummonReceipt? lastReceipt = null)
    {
        if (!StringComparer.Ordinal.Equals(algorithmId, M7SummonPolicy.AlgorithmId))
            throw new ArgumentException("Unsupported Summon RNG algorithm.", nameof(algorithmId));
        if (seedHex is null) throw new ArgumentNullException(nameof(seedHex));
        if (lastSummonSequence < 0) throw new ArgumentOutOfRangeException(nameof(lastSummonSequence));
        // An initialized seed must be exactly 16 lowercase hex digits, the form WithSeed writes,
        // and an uninitialized state must have an empty seed string.
        if (seedInitialized ? !IsSeed(seedHex) : seedHex.Length != 0)
            throw new ArgumentException("Initialized seed requires exactly sixteen lowercase hexadecimal digits.", nameof(seedHex));
        // A state with any recorded Summon therefore always has a seed that ReadSeed can parse.
        if (!seedInitialized && lastSummonSequence != 0)
            throw new ArgumentException("Uninitialized state cannot contain Summon operations.", nameof(lastSummonSequence));
        if (bannerPity is null) throw new ArgumentNullException(nameof(bannerPity));
        var pities = new List<M7BannerPity>();
        foreach (M7BannerPity entry in bannerPity)
        {
            if (entry is null) throw new ArgumentException("Pity entries cannot be null.", nameof(bannerPity));
            pities.Add(entry);
        }
        if (pities.Count != 1) throw new ArgumentException("M7 requires exactly one approved banner pity.", nameof(bannerPity));
        // Sequence 0 allows no receipt and no pity. A positive sequence needs the receipt for that
        // exact sequence, and its PityAfter, banner ID and revision must match the stored pity
        // entry.
        if (lastSummonSequence == 0 && (lastReceipt is not null || pities[0].ConsecutiveWithoutFourStar != 0))
            throw new ArgumentException("Sequence zero cannot contain a receipt or prior misses.");
        if (lastSummonSequence > 0 && (lastReceipt is null || lastReceipt.Sequence != lastSummonSequence || lastReceipt.PityAfter != pities[0].ConsecutiveWithoutFourStar
            || !StringComparer.Ordinal.Equals(lastReceipt.BannerId, pities[0].BannerId) || lastReceipt.BannerRevision != pities[0].Revision))
            throw new ArgumentException("Positive sequence requires the matching last receipt and pity.", nameof(lastReceipt));
        if (resonance is null) throw new ArgumentNullException(nameof(resonance));
        var balances = new List<M7ResonanceBalance>();
        var ids = new HashSet<CharacterDefinitionId>();
        foreach (M7ResonanceBalance balance in resonance)
        {
            if (balance is null || !ids.Add(balance.CharacterDefinitionId)) throw new ArgumentException("Resonance entries cannot be null or duplicate.", nameof(resonance));
            balances.Add(balance);
        }
        // Balances are sorted by ordinal ID, so equal contents end up in the same order whatever
        // the input order.
        balances.Sort((left, right) => StringComparer.Ordinal.Compare(left.CharacterDefinitionId.Value, right.CharacterDefinitionId.Value));
        TestGrantConsumed = testGrantConsumed;
        SeedInitialized = seedInitialized;
        SeedHex = seedHex;
        AlgorithmId = algorithmId;
        LastSummonSequence = lastSummonSequence;
        BannerPity = pities.AsReadOnly();
        Resonance = balances.AsReadOnly();
        LastReceipt = lastReceipt;
    }

    public ulong ReadSeed()
    {
        if (!SeedInitialized) throw new InvalidOperationException("Summon seed has not been initialized.");
        // AllowHexSpecifier parses bare digits with no 0x prefix, so "00000000000000ff" reads as
        // 255.
        return ulong.Parse(SeedHex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
    }

    public long GetResonance(CharacterDefinitionId definitionId)
    {
        if (!definitionId.IsValid) throw new ArgumentException("Definition ID must be valid.", nameof(definitionId));
        // Uses a linear scan, and a character with no entry has a balance of 0.
        foreach (M7ResonanceBalance balance in Resonance) if (balance.CharacterDefinitionId == definitionId) return balance.Balance;
        return 0;
    }

    public M7SummonState WithSeed(ulong seed)
    {
        // The seed can be set only once. The x16 format pads to 16 lowercase digits, so 255
        // becomes "00000000000000ff", which IsSeed accepts and ReadSeed turns back into 255.
        if (SeedInitialized) throw new InvalidOperationException("Initialized seeds cannot be replaced.");
        return new M7SummonState(TestGrantConsumed, true, seed.ToString("x16", CultureInfo.InvariantCulture), AlgorithmId, LastSummonSequence, BannerPity, Resonance, LastReceipt);
    }
    /// <summary>
    /// Returns the same instance when the grant is already consumed, so repeated calls have no
    /// effect.
    /// </summary>
    public M7SummonState WithGrantConsumed() => TestGrantConsumed ? this : new(true, SeedInitialized, SeedHex, AlgorithmId, LastSummonSequence, BannerPity, Resonance, LastReceipt);
    /// <summary>
    /// Only the receipt changes, so the constructor throws unless the receipt's sequence and
    /// PityAfter match the existing LastSummonSequence and pity. At sequence 0, any receipt throws.
    /// </summary>
    public M7SummonState WithReceipt(SummonReceipt receipt) => new(TestGrantConsumed, SeedInitialized, SeedHex, AlgorithmId, LastSummonSequence, BannerPity, Resonance, receipt);

    private static bool IsSeed(string value)
    {
        if (value.Length != 16) return false;
        // Uppercase letters fail here, so a seed has exactly one accepted spelling.
        foreach (char character in value) if ((character is < '0' or > '9') && (character is < 'a' or > 'f')) return false;
        return true;
    }
}

/// <summary>Immutable result of applying one M7 Summon to a profile.</summary>
public sealed class SummonResolution
{
    public bool Accepted { get; }
    public SummonRejectionReason RejectionReason { get; }
    public OwnedRoster Roster { get; }
    public M7SummonState State { get; }
    public long RemainingCrystals { get; }
    public CharacterDefinition? OutcomeDefinition { get; }
    public SummonReceipt? Receipt { get; }

    internal SummonResolution(SummonRejectionReason reason, OwnedRoster roster, M7SummonState state, long remainingCrystals,
        CharacterDefinition? outcomeDefinition = null, SummonReceipt? receipt = null)
    {
        // Accepted is true only for SummonRejectionReason.None, and the roster, state and Crystal
        // values are carried in either case.
        Accepted = reason == SummonRejectionReason.None;
        RejectionReason = reason;
        Roster = roster;
        State = state;
        RemainingCrystals = remainingCrystals;
        OutcomeDefinition = outcomeDefinition;
        Receipt = receipt;
    }
}
