/*
 * Walks an M6 battle run through its whole life: preparation against an unlocked activity, a
 * fought battle, a terminal receipt built from the result, and a settlement that grants rewards
 * and marks the receipt consumed. Every step returns a new session instead of changing the old
 * one, so the tests chain the returned sessions together. The refusal tests cover locked
 * activities, a second pending run, settling twice or without a receipt, cancelling after a
 * result, mismatched stage teams, and bad equipment placement. The equipment tests go through the
 * session's own Equip and CreateBattleStart.
 */
using System;
using System.Linq;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;
using Xunit;
using static IxlaLix.Tactics.Tests.Fixtures;

namespace IxlaLix.Tactics.Tests;

public class SessionTests
{
    static M6BattleRunCandidate Prepare(M3ApplicationSession session, ActivityId activity) =>
        M6BattleRunPreparation.Prepare(session, Activities, activity, Template, Identities);

    static M6SettlementCandidate Settle(M3ApplicationSession session) => M6Settlement.Prepare(session, Activities, Rewards, AgiAffix);

    /// <summary>
    /// Copies the pending run's token, activity, reward definition and participants into an
    /// Unresolved receipt, as a finished battle would. firstClear defaults to true, so repeat runs
    /// must pass false explicitly.
    /// </summary>
    static M3ApplicationSession WithResult(M6BattleRunCandidate candidate, CombatTeam winner, bool firstClear = true)
    {
        var run = candidate.Session.M6State.PendingRun;
        return M6SettlementSession.WithReceipt(candidate.Session, new TerminalSettlementReceipt(run.Token, run.ActivityId, winner,
            run.RewardDefinitionId, run.Participants.Select(p => p.OwnedUnitId), firstClear, TerminalSettlementReceiptState.Unresolved));
    }

    // ---- A session battle run and its settlement ----

    [Fact]
    public void BattleRunIsFoughtAndVictorySettlesExperienceGoldFirstClearGearAndUnlocks()
    {
        var candidate = Prepare(NewSession(), Act1);
        var run = candidate.Session.M6State.PendingRun;
        // Run sequences start at 1, and the token embeds the sequence zero-padded to a fixed
        // width.
        Assert.Equal((1L, "run.m6.00000000000000000001"), (run.Sequence, run.Token.Value));
        // Encounter slots p1 and p2 are bound to the selected owned units in their selection
        // order.
        Assert.Equal(new[] { ("p1", A), ("p2", B) }, run.Participants.Select(p => (p.EncounterUnitId, p.OwnedUnitId)));
        Assert.Equal(14, candidate.Context.BattleStart.Snapshot.Units.Single(u => u.Id == "p1").MaxHP); // projected caster, not slot stats

        // The snapshot from the prepared context is fought to the end. Only the winning team flows
        // into the receipt.
        var result = Fight(new CombatState(candidate.Context.BattleStart.Snapshot, DynamicInitiativeOptions.QaV1));
        var settled = Settle(WithResult(candidate, result.WinningTeam));

        var summary = settled.Summary;
        Assert.Equal((CombatTeam.Player, 75L, true, "eq.reward.1"), (summary.WinningTeam, summary.GoldGranted, summary.FirstClear, summary.EquipmentGrantedId));
        // Under the 100 * (L - 1)^2 thresholds, 450 experience lies between 400 (level 3) and 900
        // (level 4), so each participant moves from level 1 to level 3.
        Assert.All(summary.Participants, p => Assert.Equal((450L, 1, 3), (p.ExperienceGranted, p.PreviousLevel, p.Level)));
        Assert.Equal(new[] { "act.2" }, summary.UnlockedActivityIds);
        var next = settled.Session;
        Assert.True(next.EquipmentState.Inventory.TryGet(new OwnedEquipmentId("eq.reward.1"), out var reward));
        // The granted gear carries the single affix produced by AgiAffix.
        Assert.Equal((EquipmentStat.AGI, 2), (reward.GeneratedAffixes.Single().Stat, reward.GeneratedAffixes.Single().Value));
        Assert.Equal(ActivityAvailability.Complete, Activities.GetAvailability(Act1, next.M6State.ActivityProgress));
        Assert.Equal(ActivityAvailability.Available, Activities.GetAvailability(Act2, next.M6State.ActivityProgress));
        // A consumed receipt with no unresolved run is what allows the next Prepare call to
        // succeed.
        Assert.Equal((TerminalSettlementReceiptState.Consumed, false), (next.M6State.TerminalReceipt.State, next.M6State.HasUnresolvedRun));
    }

    [Fact]
    public void DefeatSettlesWithoutExperienceGoldGearOrProgress()
    {
        var settled = Settle(WithResult(Prepare(NewSession(), Act1), CombatTeam.Enemy));

        // A defeat still settles and clears the run. Gold is 0, first clear is false, and no
        // equipment id is granted.
        Assert.Equal((0L, false, (string)null), (settled.Summary.GoldGranted, settled.Summary.FirstClear, settled.Summary.EquipmentGrantedId));
        Assert.All(settled.Summary.Participants, p => Assert.Equal(0L, p.ExperienceGranted));
        Assert.Empty(settled.Summary.UnlockedActivityIds);
        // Summing the whole roster shows that no experience was persisted, not just that none was
        // reported.
        Assert.Equal(0L, settled.Session.Roster.Units.Sum(u => u.TotalExperience));
        Assert.Equal(ActivityAvailability.Available, Activities.GetAvailability(Act1, settled.Session.M6State.ActivityProgress));
        Assert.False(settled.Session.M6State.HasUnresolvedRun);
    }

    [Fact]
    public void RepeatClearGrantsExperienceAndGoldButNoSecondFirstClearReward()
    {
        var first = Settle(WithResult(Prepare(NewSession(), Act1), CombatTeam.Player)).Session;
        // The first settled session is reused, so the activity is already complete and first clear
        // is false.
        var again = Settle(WithResult(Prepare(first, Act1), CombatTeam.Player, firstClear: false));

        Assert.Equal((75L, false, (string)null), (again.Summary.GoldGranted, again.Summary.FirstClear, again.Summary.EquipmentGrantedId));
        // 900 is two victories of 450 each. That is exactly the level 4 threshold.
        Assert.Equal(900L, again.Session.Roster.Units.First().TotalExperience);
        Assert.Empty(again.Summary.UnlockedActivityIds);
        // Each Prepare issues the next sequence number, so two runs leave the last issued sequence
        // at 2.
        Assert.Equal(2L, again.Session.M6State.LastIssuedRunSequence);
    }

    // ---- Refusals ----

    [Fact]
    public void RunPreparationRefusesLockedActivitiesAndASecondUnresolvedRun()
    {
        // Act2 stays locked until Act1 has been cleared.
        Assert.Throws<InvalidOperationException>(() => Prepare(NewSession(), Act2));
        var pending = Prepare(NewSession(), Act1).Session;
        // A session that already holds a pending run refuses to prepare another, even for the same
        // activity.
        Assert.Throws<InvalidOperationException>(() => Prepare(pending, Act1));
    }

    [Fact]
    public void SettlementIsAppliedOnlyOnceAndNeedsAReceipt()
    {
        var candidate = Prepare(NewSession(), Act1);
        // A pending run without a receipt cannot be settled. After settlement consumes the
        // receipt, settling again is also refused.
        Assert.Throws<InvalidOperationException>(() => Settle(candidate.Session));
        var settled = Settle(WithResult(candidate, CombatTeam.Player)).Session;
        Assert.Throws<InvalidOperationException>(() => Settle(settled));
    }

    [Fact]
    public void InterruptedRunCanBeCancelledOnlyBeforeItHasAResult()
    {
        var candidate = Prepare(NewSession(), Act1);
        // Cancelling removes the pending run but does not rewind the counter. The next run gets
        // sequence 2, so sequence numbers are never reused.
        var cancelled = M6BattleRunPreparation.CancelInterruptedPendingRun(candidate.Session);
        Assert.Null(cancelled.M6State.PendingRun);
        Assert.Equal(2L, Prepare(cancelled, Act1).Session.M6State.PendingRun.Sequence);
        // Once a receipt is attached, the run has a result and can no longer be cancelled.
        Assert.Throws<InvalidOperationException>(() => M6BattleRunPreparation.CancelInterruptedPendingRun(WithResult(candidate, CombatTeam.Player)));
    }

    [Fact]
    public void StageTeamRunBindsPresetMembersToSlotsAndRefusesAMismatchedStart()
    {
        var key = new StageTeamKey(StageTeamSourceKind.Activity, "act.1");
        // The preset for act.1 orders the team B then A, the reverse of the default selection.
        var session = NewSession().WithStageTeamPresets(new StageTeamPresets(new[] { new StageTeamPreset(key, new[] { B, A }) }));
        var start = session.CreateBattleStart(Template, Identities, new[] { B, A });

        // This overload takes an explicit battle start plus the preset key. The run records the
        // key as its stage team provenance.
        var run = M6BattleRunPreparation.Prepare(session, Activities, Act1, start, key).Session.M6State.PendingRun;
        Assert.Equal(new[] { ("p1", B), ("p2", A) }, run.Participants.Select(p => (p.EncounterUnitId, p.OwnedUnitId)));
        Assert.Equal(key, run.StageTeamProvenance);
        // A start built in the order A, B does not match the preset's B, A order, so preparation
        // refuses it.
        Assert.Throws<InvalidOperationException>(() =>
            M6BattleRunPreparation.Prepare(session, Activities, Act1, session.CreateBattleStart(Template, Identities, new[] { A, B }), key));
    }

    // ---- Equipment through the session ----

    [Fact]
    public void EquippingThroughTheSessionRaisesComposedBattleStats()
    {
        // The inventory holds one sword that carries an AGI +2 affix.
        var session = NewSession(equipment: Equipment(Item("s1", "eq.sword", new EquipmentStatModifier(EquipmentStat.AGI, 2))));
        int changes = 0;
        session.PersistentStateChanged += () => changes++;

        Assert.True(session.Equip(A, new OwnedEquipmentId("s1")).Accepted);
        var p1 = session.CreateBattleStart().Snapshot.Units.Single(u => u.Id == "p1");
        // An accepted equip raises exactly one persistent state change. The next battle start
        // already reflects the composed stats.
        Assert.Equal((1, 7, 14), (changes, p1.Stats.PhysicalAttack, p1.AGI)); // caster 3 + 4 atk, 12 + 2 agi
    }

    [Fact]
    public void SessionRefusesEquipmentInTheWrongSlotOrOnAnUnownedUnit()
    {
        var sword = Item("s1", "eq.sword");
        // Builds an equipment state in which the given unit wears the sword in the given slot.
        OwnedEquipmentState Worn(OwnedUnitId unit, EquipmentSlot slot) =>
            new(new EquipmentInventory(new[] { sword }), new[] { new EquipmentLoadout(unit, new[] { new EquipmentLoadoutEntry(slot, sword.Id) }) });

        // Both faults are caught when the session is constructed: a sword in the Head slot, and a
        // loadout for a unit that is not in the roster.
        Assert.Throws<ArgumentException>(() => NewSession(equipment: Worn(A, EquipmentSlot.Head)));
        Assert.Throws<ArgumentException>(() => NewSession(equipment: Worn(new OwnedUnitId("owned.zz"), EquipmentSlot.Weapon)));
    }
}
