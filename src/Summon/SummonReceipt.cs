/*
 * Validated record of one Summon. It holds the operation ID and sequence, the fixed banner and
 * algorithm, the outcome and its cost, the pity change, either a new owned unit or a Resonance
 * conversion, and before/after fingerprints. The constructor rejects any combination the policy
 * does not allow. WithFingerprints builds a copy through the same constructor once both
 * fingerprints are known.
 */
using System;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Summon;

/// <summary>Content-safe non-secret operation receipt and replay fingerprint.</summary>
public sealed class SummonReceipt
{
    public string OperationId { get; }
    public long Sequence { get; }
    public string BannerId { get; }
    public int BannerRevision { get; }
    public string AlgorithmId { get; }
    public CharacterDefinitionId OutcomeDefinitionId { get; }
    public long Cost { get; }
    public int PityBefore { get; }
    public int PityAfter { get; }
    public SummonOutcomeKind OutcomeKind { get; }
    public OwnedUnitId NewOwnedUnitId { get; }
    public long ResonanceAdded { get; }
    public long ResonanceAfter { get; }
    public string BaseFingerprint { get; }
    public string AfterFingerprint { get; }

    public SummonReceipt(string operationId, long sequence, string bannerId, int bannerRevision, string algorithmId,
        CharacterDefinitionId outcomeDefinitionId, long cost, int pityBefore, int pityAfter, SummonOutcomeKind outcomeKind,
        OwnedUnitId newOwnedUnitId, long resonanceAdded, long resonanceAfter, string baseFingerprint, string afterFingerprint)
    {
        if (sequence <= 0) throw new ArgumentOutOfRangeException(nameof(sequence));
        // The operation ID must equal OperationId(sequence), so sequence 7 requires "m7.summon.7".
        if (!StringComparer.Ordinal.Equals(operationId, SummonDeterministicRng.OperationId(sequence)))
            throw new ArgumentException("Operation ID must match its positive sequence.", nameof(operationId));
        if (!StringComparer.Ordinal.Equals(bannerId, M7SummonPolicy.BannerId) || bannerRevision != M7SummonPolicy.BannerRevision
            || !StringComparer.Ordinal.Equals(algorithmId, M7SummonPolicy.AlgorithmId))
            throw new ArgumentException("Receipt uses an unsupported banner/revision/algorithm.");
        // The outcome must be one of the four IDs that ValidateCanonical requires on the banner.
        if (!outcomeDefinitionId.IsValid || (!StringComparer.Ordinal.Equals(outcomeDefinitionId.Value, "character.m3.caster-support")
            && !StringComparer.Ordinal.Equals(outcomeDefinitionId.Value, "character.m3.player-melee")
            && !StringComparer.Ordinal.Equals(outcomeDefinitionId.Value, "character.m7.light-healer")
            && !StringComparer.Ordinal.Equals(outcomeDefinitionId.Value, "character.m7.wind-warrior")))
            throw new ArgumentException("Outcome definition must belong to the approved M7 banner.", nameof(outcomeDefinitionId));
        if (cost != M7SummonPolicy.SummonCost) throw new ArgumentOutOfRangeException(nameof(cost));
        // Both counters must lie in 0..9. Combined with the transition rule below, pityBefore 9
        // with a three-star would need pityAfter 10, so only the four-star outcome can follow a
        // pity of 9.
        if (pityBefore is < 0 or > 9 || pityAfter is < 0 or > 9) throw new ArgumentOutOfRangeException(nameof(pityBefore));
        // The four-star outcome is identified by its definition ID, which also picks the Resonance
        // rate below.
        bool isSsr = StringComparer.Ordinal.Equals(outcomeDefinitionId.Value, M7SummonPolicy.FourStarDefinitionId);
        // A four-star resets pity to 0 and any other outcome adds one, so pityBefore 4 with a
        // three-star needs pityAfter 5.
        if (pityAfter != (isSsr ? 0 : pityBefore + 1)) throw new ArgumentException("Receipt pity transition does not match its outcome.");
        if (!Enum.IsDefined(typeof(SummonOutcomeKind), outcomeKind)) throw new ArgumentOutOfRangeException(nameof(outcomeKind));
        // A new unit must carry a valid owned-unit ID and zero Resonance. Every other defined kind
        // is a conversion: it has no unit ID, adds exactly 10 for three-star or 25 for four-star,
        // and its resulting balance lies between the amount added and ResonanceCap.
        if (outcomeKind == SummonOutcomeKind.NewOwnedUnit)
        {
            if (!newOwnedUnitId.IsValid || resonanceAdded != 0 || resonanceAfter != 0)
                throw new ArgumentException("New ownership receipt requires only an owned-unit ID.");
        }
        else if (newOwnedUnitId.IsValid || resonanceAdded != M7SummonPolicy.DuplicateResonance(isSsr ? NativeRarity.FourStar : NativeRarity.ThreeStar)
            || resonanceAfter < resonanceAdded || resonanceAfter > M7SummonPolicy.ResonanceCap)
        {
            throw new ArgumentException("Conversion receipt requires only the approved bounded Resonance change.");
        }
        if (baseFingerprint is null || afterFingerprint is null) throw new ArgumentNullException(nameof(baseFingerprint));
        // Fingerprints are either both empty, for a receipt not yet finalized, or both 64 hex
        // characters.
        if ((baseFingerprint.Length == 0) != (afterFingerprint.Length == 0) || (baseFingerprint.Length != 0 && (!IsFingerprint(baseFingerprint) || !IsFingerprint(afterFingerprint))))
            throw new ArgumentException("Fingerprints must be paired SHA-256 values (or paired empty before preparation is finalized).");
        OperationId = operationId;
        Sequence = sequence;
        BannerId = bannerId;
        BannerRevision = bannerRevision;
        AlgorithmId = algorithmId;
        OutcomeDefinitionId = outcomeDefinitionId;
        Cost = cost;
        PityBefore = pityBefore;
        PityAfter = pityAfter;
        OutcomeKind = outcomeKind;
        NewOwnedUnitId = newOwnedUnitId;
        ResonanceAdded = resonanceAdded;
        ResonanceAfter = resonanceAfter;
        BaseFingerprint = baseFingerprint;
        AfterFingerprint = afterFingerprint;
    }

    public SummonReceipt WithFingerprints(string baseFingerprint, string afterFingerprint)
    {
        // Unlike the constructor, this accepts no empty fingerprint, so a finalized receipt always
        // has both, and the constructor revalidates the whole copy.
        if (string.IsNullOrEmpty(baseFingerprint) || string.IsNullOrEmpty(afterFingerprint))
            throw new ArgumentException("Finalized receipt requires both fingerprints.");
        return new(OperationId, Sequence, BannerId, BannerRevision, AlgorithmId, OutcomeDefinitionId, Cost, PityBefore, PityAfter,
            OutcomeKind, NewOwnedUnitId, ResonanceAdded, ResonanceAfter, baseFingerprint, afterFingerprint);
    }

    private static bool IsFingerprint(string value)
    {
        if (value.Length != 64) return false;
        foreach (char character in value)
            if ((character is < '0' or > '9') && (character is < 'a' or > 'f') && (character is < 'A' or > 'F')) return false;
        return true;
    }
}
