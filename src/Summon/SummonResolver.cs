/*
 * Resolves one paid summon against a roster, a summon state and a crystal balance. It returns
 * either a rejection that carries the inputs unchanged, or a new roster, state and balance with a
 * receipt. Inputs are validated first: the banner content, the profile id, and that every owned
 * unit and resonance balance refers to a known definition. The outcome comes from the
 * deterministic selector, keyed by seed, profile and the next sequence, unless pity forces a fixed
 * definition. A duplicate outcome becomes resonance, while a new one adds an owned unit with a
 * derived id. Overflow and argument exceptions raised inside the resolution become rejections
 * instead of escaping.
 */
using System.Collections.Generic;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Summon;

public static class SummonResolver
{
    public static SummonResolution Prepare(OwnedRoster roster, IReadOnlyList<CharacterDefinition> definitions, M7SummonState state, SummonBannerDefinition banner, string profileId, long availableCrystals)
    {
        // A null roster or state, or a negative balance, throws outside the try block, so these
        // reach the caller instead of becoming InvalidContent.
        if (roster == null) throw new System.ArgumentNullException(nameof(roster));
        if (state == null) throw new System.ArgumentNullException(nameof(state));
        if (availableCrystals < 0L) throw new System.ArgumentOutOfRangeException(nameof(availableCrystals));
        try
        {
            if (banner == null)
            {
                return Reject(SummonRejectionReason.InvalidContent, roster, state, availableCrystals);
            }

            SummonBannerDefinition.RequireText(profileId, nameof(profileId));
            banner.ValidateCanonical(definitions);
            IReadOnlyDictionary<CharacterDefinitionId, CharacterDefinition> definitionIndex = SummonBannerDefinition.CreateDefinitionIndex(definitions);
            foreach (OwnedUnit unit in roster.Units)
            {
                if (!definitionIndex.ContainsKey(unit.CharacterDefinitionId)) return Reject(SummonRejectionReason.InvalidContent, roster, state, availableCrystals);
            }

            foreach (M7ResonanceBalance balance in state.Resonance)
            {
                if (!definitionIndex.ContainsKey(balance.CharacterDefinitionId)) return Reject(SummonRejectionReason.InvalidContent, roster, state, availableCrystals);
            }

            if (!state.SeedInitialized) return Reject(SummonRejectionReason.SeedNotInitialized, roster, state, availableCrystals);
            // Each summon costs 100 crystals: with 250 available the resolution leaves 150, and
            // with 99 it is rejected.
            if (availableCrystals < 100L) return Reject(SummonRejectionReason.InsufficientCrystals, roster, state, availableCrystals);
            long sequence = checked(state.LastSummonSequence + 1L);
            int pityBefore = state.BannerPity[0].ConsecutiveWithoutFourStar;
            // When the first pity entry reads 9, the selector is bypassed and the fixed definition
            // id is used. Pity resets to 0 only if the outcome is four-star; otherwise it grows by
            // one.
            CharacterDefinitionId outcomeId = pityBefore == 9
                ? new CharacterDefinitionId("character.m7.light-healer")
                : SummonDeterministicRng.Select(banner, state.ReadSeed(), profileId, sequence);
            CharacterDefinition outcome = definitionIndex[outcomeId];
            int pityAfter = outcome.NativeRarity == NativeRarity.FourStar ? 0 : checked(pityBefore + 1);
            string operationId = SummonDeterministicRng.OperationId(sequence);
            // Copies leave the input state and roster untouched, so a later rejection can return
            // them as they were.
            List<M7ResonanceBalance> nextResonance = new List<M7ResonanceBalance>(state.Resonance);
            OwnedRoster nextRoster = roster;
            OwnedUnitId instanceId = default;
            long grant = 0L;
            long total = 0L;
            SummonOutcomeKind kind;
            if (roster.GetByCharacterDefinitionId(outcomeId).Count != 0)
            {
                kind = SummonOutcomeKind.ResonanceConversion;
                grant = M7SummonPolicy.DuplicateResonance(outcome.NativeRarity);
                total = checked(state.GetResonance(outcomeId) + grant);
                // The cap is checked on the sum: a balance of 999,950 plus a grant of 100 gives
                // 1,000,050, which is rejected.
                if (total > 1000000L) return Reject(SummonRejectionReason.ResonanceCapacityExceeded, roster, state, availableCrystals);
                // Removing and then adding keeps one balance per definition id.
                nextResonance.RemoveAll(balance => balance.CharacterDefinitionId == outcomeId);
                nextResonance.Add(new M7ResonanceBalance(outcomeId, total));
            }
            else
            {
                kind = SummonOutcomeKind.NewOwnedUnit;
                instanceId = SummonDeterministicRng.DeriveOwnedUnitId(profileId, operationId);
                // A derived id already in the roster is rejected rather than overwritten.
                if (roster.Contains(instanceId)) return Reject(SummonRejectionReason.IdentifierCollision, roster, state, availableCrystals);
                List<OwnedUnit> units = new List<OwnedUnit>(roster.Units);
                units.Add(new OwnedUnit(instanceId, outcomeId, 0L, AscensionRank.A0, M3InitialLevelProgression.Create()));
                nextRoster = new OwnedRoster(units);
            }

            SummonReceipt receipt = new SummonReceipt(operationId, sequence, banner.Id, banner.Revision, state.AlgorithmId, outcomeId, 100L, pityBefore, pityAfter, kind, instanceId, grant, total, string.Empty, string.Empty);
            // The new state marks the seed initialized and keeps a single pity entry for this
            // banner's id and revision.
            M7SummonState nextState = new M7SummonState(state.TestGrantConsumed, true, state.SeedHex, state.AlgorithmId, sequence, new[] { new M7BannerPity(banner.Id, banner.Revision, pityAfter) }, nextResonance, receipt);
            return new SummonResolution(SummonRejectionReason.None, nextRoster, nextState, checked(availableCrystals - 100L), outcome, receipt);
        }
        catch (System.OverflowException)
        {
            return Reject(SummonRejectionReason.ArithmeticOverflow, roster, state, availableCrystals);
        }
        catch (System.ArgumentException)
        {
            return Reject(SummonRejectionReason.InvalidContent, roster, state, availableCrystals);
        }
    }

    private static SummonResolution Reject(SummonRejectionReason reason, OwnedRoster roster, M7SummonState state, long balance)
    {
        return new SummonResolution(reason, roster, state, balance, null, null);
    }
}
