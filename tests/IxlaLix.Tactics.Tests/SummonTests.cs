/*
 * Exercises M7 summon transactions on sessions seeded for deterministic draws. Each transaction
 * takes a session and the caller's crystal balance and returns a status, a detail, a session and a
 * crystal count. Committed pulls add a new unit or convert a duplicate into resonance, update
 * banner pity, and record a receipt. Refused pulls hand back the very same session and balance.
 * The test grant and the team selection go through the same result shape.
 */
using System;
using System.Linq;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;
using IxlaLix.Tactics.Summon;
using Xunit;
using static IxlaLix.Tactics.Tests.Fixtures;

namespace IxlaLix.Tactics.Tests;

public class SummonTests
{
    /// <summary>Seed 3 draws wind-warrior then player-melee for profile.test.</summary>
    static M3ApplicationSession Seeded() => NewSession(m7: M7SummonState.Empty.WithSeed(3));

    // ---- A summon pull with pity ----

    [Fact]
    public void PullsAddANewUnitThenConvertADuplicateToResonance()
    {
        // One pull costs 100 crystals, taken from the 1000 passed in.
        var first = M7SessionTransactions.PrepareSummon(Seeded(), Banner(), ProfileId, 1000);

        Assert.Equal((M7CommandStatus.Committed, 900L), (first.Status, first.Crystals));
        var receipt = first.Session.M7State.LastReceipt;
        // A new character becomes an owned unit, and pity rises from 0 to 1 because the pull was
        // not a four-star.
        Assert.Equal((WindId, SummonOutcomeKind.NewOwnedUnit, 0, 1), (receipt.OutcomeDefinitionId.Value, receipt.OutcomeKind, receipt.PityBefore, receipt.PityAfter));
        // The new owned id is derived deterministically from the profile and the summon key, so
        // replaying the same seed yields the same id.
        Assert.Equal(SummonDeterministicRng.DeriveOwnedUnitId(ProfileId, "m7.summon.1"), receipt.NewOwnedUnitId);
        Assert.StartsWith("owned.m7.4e69c446", receipt.NewOwnedUnitId.Value);
        Assert.True(first.Session.Roster.TryGet(receipt.NewOwnedUnitId, out var pulled));
        Assert.Equal((WindId, 1), (pulled.CharacterDefinitionId.Value, pulled.Level));
        // Pulling does not change the selected team.
        Assert.Equal(new[] { A, B }, first.Session.SelectedOwnedUnitIds);

        // Crystals are not stored in the session, so the balance returned by the first pull is
        // passed into the second.
        var second = M7SessionTransactions.PrepareSummon(first.Session, Banner(), ProfileId, first.Crystals);
        var duplicate = second.Session.M7State.LastReceipt;
        Assert.Equal((MeleeId, SummonOutcomeKind.ResonanceConversion, 10L, 2), (duplicate.OutcomeDefinitionId.Value, duplicate.OutcomeKind, duplicate.ResonanceAdded, duplicate.PityAfter));
        // The melee duplicate adds 10 resonance instead of a unit. The roster holds the two
        // fixture units plus the wind unit, and the second pull brings crystals down to 800.
        Assert.Equal((3, 10L, 800L), (second.Session.Roster.Count, second.Session.M7State.GetResonance(new CharacterDefinitionId(MeleeId)), second.Crystals));
    }

    [Fact]
    public void PityNineForcesTheFourStarLightHealerAndResetsPity()
    {
        // 100 crystals pays for exactly one pull, leaving 0.
        var result = M7SessionTransactions.PrepareSummon(NewSession(m7: PityNine()), Banner(), ProfileId, 100);

        var receipt = result.Session.M7State.LastReceipt;
        // At pity 9 the pull is forced to the four-star healer, pity resets to 0, and the receipt
        // sequence continues from the state in the PityNine fixture.
        Assert.Equal((HealerId, 9, 0, 10L), (receipt.OutcomeDefinitionId.Value, receipt.PityBefore, receipt.PityAfter, receipt.Sequence));
        Assert.Equal(0, result.Session.M7State.BannerPity.Single().ConsecutiveWithoutFourStar);
        Assert.Equal(0L, result.Crystals);
    }

    [Fact]
    public void DuplicateFourStarAddsTwentyFiveResonance()
    {
        // The healer is already owned, so the forced four-star becomes 25 resonance and the roster
        // gains no unit.
        var result = M7SessionTransactions.PrepareSummon(NewSession(Roster(Owned(new OwnedUnitId("owned.h"), HealerId)), m7: PityNine()), Banner(), ProfileId, 100);
        Assert.Equal((SummonOutcomeKind.ResonanceConversion, 25L, 3), (result.Session.M7State.LastReceipt.OutcomeKind, result.Session.M7State.LastReceipt.ResonanceAdded, result.Session.Roster.Count));
    }

    // ---- Refusals ----

    [Theory]
    [InlineData("poor", M7CommandStatus.InsufficientCrystals, "InsufficientCrystals")]
    [InlineData("noSeed", M7CommandStatus.InvalidContent, "SeedNotInitialized")]
    [InlineData("badBanner", M7CommandStatus.InvalidContent, "InvalidContent")]
    [InlineData("capped", M7CommandStatus.ResonanceCapacityExceeded, "ResonanceCapacityExceeded")]
    public void RefusedPullsChangeNeitherSessionNorCrystals(string fault, M7CommandStatus status, string detail)
    {
        // In the capped case, the healer and wind units are owned and every listed character holds
        // 999,991 resonance. Whatever the draw, it is a duplicate whose resonance cannot be added.
        var everyone = new[] { CasterId, MeleeId, HealerId, WindId };
        var session = fault switch
        {
            "noSeed" => NewSession(),
            "capped" => NewSession(Roster(Owned(new OwnedUnitId("owned.h"), HealerId), Owned(new OwnedUnitId("owned.w"), WindId)),
                m7: new M7SummonState(false, true, "0000000000000003", M7SummonPolicy.AlgorithmId, 0, M7SummonState.Empty.BannerPity,
                    everyone.Select(id => new M7ResonanceBalance(new CharacterDefinitionId(id), 999_991)))),
            _ => Seeded(),
        };
        // 99 crystals falls one short of the 100 cost of a pull.
        long crystals = fault == "poor" ? 99 : 1000;

        // A healer weight of 11 makes the banner fail content validation.
        var result = M7SessionTransactions.PrepareSummon(session, fault == "badBanner" ? Banner(healerWeight: 11) : Banner(), ProfileId, crystals);
        Assert.Equal((status, detail, crystals), (result.Status, result.Detail, result.Crystals));
        // Assert.Same confirms that a refused pull returns the original session object untouched.
        Assert.Same(session, result.Session);
    }

    [Fact]
    public void TestCrystalGrantIsGivenOnlyOnce()
    {
        // The grant adds 1200 to the 300 passed in, giving 1500, and sets the consumed flag.
        var granted = M7SessionTransactions.PrepareTestGrant(NewSession(), 300);
        Assert.Equal((M7CommandStatus.Committed, 1500L, true), (granted.Status, granted.Crystals, granted.Session.M7State.TestGrantConsumed));
        // With the flag set, the second grant reports Unchanged and returns the balance as given.
        var again = M7SessionTransactions.PrepareTestGrant(granted.Session, granted.Crystals);
        Assert.Equal((M7CommandStatus.Unchanged, 1500L), (again.Status, again.Crystals));
    }

    [Fact]
    public void TeamSelectionNeedsTwoDistinctOwnedUnitsAndKeepsSlotOrder()
    {
        // Picking the same unit twice is invalid. Picking A, B matches the current selection, so
        // nothing changes.
        Assert.Equal(M7CommandStatus.InvalidSelection, M7SessionTransactions.PrepareSelection(NewSession(), A, A, 0).Status);
        Assert.Equal(M7CommandStatus.Unchanged, M7SessionTransactions.PrepareSelection(NewSession(), A, B, 0).Status);
        var swapped = M7SessionTransactions.PrepareSelection(NewSession(), B, A, 0);
        Assert.Equal(new[] { B, A }, swapped.Session.SelectedOwnedUnitIds);
        // After the swap, slot p1 is filled by the melee unit, and the battle start's presentation
        // reflects that.
        Assert.Equal("Player Melee", swapped.Session.CreateBattleStart().PresentationIdentities.Single(i => i.EncounterUnitId == "p1").DisplayName);
    }
}
