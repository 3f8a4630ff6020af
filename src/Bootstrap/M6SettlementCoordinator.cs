/*
 * Ties one live battle to the session's pending run and turns its finished result into durable
 * rewards. BindBattle first proves that the combat state still matches the battle-start snapshot,
 * and AcceptTerminal later accepts only that same bound pair. Settlement is saved in two steps,
 * the terminal receipt first and then the rewarded session with updated gold. Retry can resume
 * from whichever step failed, including after a persisted receipt is found in the session. Session
 * and Meta are replaced only after a save succeeds, and any failure leaves Status at
 * RetryRequired.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Persistence;
using IxlaLix.Tactics.Progression;
using IxlaLix.Tactics.Session;

namespace IxlaLix.Tactics.Bootstrap
{
    // Session-bound reward ownership for M6 activities.
    public sealed class M6SettlementCoordinator
    {
        private readonly ActivityCatalog activities;
        private readonly M6RewardCatalog rewards;
        /// <summary>
        /// Called only when the reward has first-clear equipment, to supply the affix definition
        /// for settlement.
        /// </summary>
        private readonly Func<M6FixedEquipmentReward, EquipmentAffixDefinition> resolveAffix;
        /// <summary>
        /// Commit treats a null return as a successful save and any other string as the error text.
        /// </summary>
        private readonly Func<M5SaveEnvelopeDto, string> save;
        /// <summary>
        /// Used after a failed save to check whether the primary save actually holds the intended
        /// envelope.
        /// </summary>
        private readonly Func<M5SaveEnvelopeDto> readCommittedPrimary;
        private readonly Action validateRun;
        private readonly M5JsonSaveCodec codec = new M5JsonSaveCodec();
        /// <summary>
        /// Receipt kept only in memory until its save succeeds. Retry clears it after that first
        /// commit.
        /// </summary>
        private TerminalSettlementReceipt volatileReceipt;
        /// <summary>
        /// Set together by a successful BindBattle and cleared together by UnbindBattle.
        /// </summary>
        private BattleRunContext boundContext;
        private CombatState boundState;

        public M3ApplicationSession Session { get; private set; }
        public M5MetaState Meta { get; private set; }
        public M6SettlementStatus Status { get; private set; } = new M6SettlementStatus(M6SettlementPhase.None, string.Empty, null);

        public M6SettlementCoordinator(
            M3ApplicationSession session,
            M5MetaState meta,
            ActivityCatalog activities,
            M6RewardCatalog rewards,
            Func<M6FixedEquipmentReward, EquipmentAffixDefinition> resolveAffix,
            Func<M5SaveEnvelopeDto, string> save,
            Func<M5SaveEnvelopeDto> readCommittedPrimary,
            Action validateRun = null)
        {
            Session = session ?? throw new ArgumentNullException("session");
            Meta = meta ?? throw new ArgumentNullException("meta");
            this.activities = activities ?? throw new ArgumentNullException("activities");
            this.rewards = rewards ?? throw new ArgumentNullException("rewards");
            this.resolveAffix = resolveAffix ?? throw new ArgumentNullException("resolveAffix");
            this.save = save ?? throw new ArgumentNullException("save");
            this.readCommittedPrimary = readCommittedPrimary ?? throw new ArgumentNullException("readCommittedPrimary");
            this.validateRun = validateRun ?? delegate { };
        }

        public bool BindBattle(BattleRunContext context, CombatState state)
        {
            // A durable-run validation failure sets RetryRequired, while the structural mismatches
            // below just return false without changing Status.
            try { validateRun(); } catch (Exception exception) { return Fail("INVALID DURABLE RUN • " + exception.Message); }
            // Binding is refused if a battle is already bound, if the battle has finished or has a
            // moved active unit, or if the context belongs to a different pending run. It is also
            // refused once a terminal receipt is persisted, or when the grid instance or unit
            // count differs from the snapshot.
            if (boundState != null || context == null || state == null || state.IsCompleted ||
                !ReferenceEquals(context.PendingRun, Session.M6State.PendingRun) ||
                Session.M6State.TerminalReceipt != null ||
                !ReferenceEquals(context.BattleStart.Snapshot.Grid, state.Grid) ||
                state.Units.Count != context.BattleStart.Snapshot.Units.Count || state.HasActiveUnitMoved) return false;
            // Each snapshot unit must still be at its starting position and facing with full HP
            // and MP and identical stats and abilities, which proves the battle has not
            // progressed.
            foreach (var expected in context.BattleStart.Snapshot.Units)
            {
                CombatUnit actual;
                if (!state.TryGetUnit(expected.Id, out actual) || actual.Team != expected.Team ||
                    actual.Coordinate != expected.StartingCoordinate || actual.Facing != expected.Facing ||
                    actual.CurrentHP != expected.MaxHP || actual.CurrentMP != expected.Stats.MaxMP ||
                    !SameStats(actual.Stats, expected.Stats) || !SameAbilities(actual.AbilityIds, expected.AbilityIds))
                    return false;
            }
            // A fresh state is built from the snapshot so its turn order and ability catalog can
            // serve as the expected baseline.
            var rebuilt = new CombatState(context.BattleStart.Snapshot);
            var startOrder = rebuilt.GetTurnOrder();
            var currentOrder = state.GetTurnOrder();
            if (currentOrder.Count != startOrder.Count || state.AbilityCatalog.Count != rebuilt.AbilityCatalog.Count) return false;
            // Turn order is compared position by position, so the same units in a different
            // sequence fail.
            for (var i = 0; i < startOrder.Count; i++)
                if (!string.Equals(startOrder[i].UnitId, currentOrder[i].UnitId, StringComparison.Ordinal) ||
                    startOrder[i].NextActionTime != currentOrder[i].NextActionTime ||
                    startOrder[i].ActionDelay != currentOrder[i].ActionDelay) return false;
            AbilitySpec current;
            // Catalog counts already match, so every rebuilt ability having an equal counterpart
            // means the two catalogs hold the same abilities.
            foreach (var expected in rebuilt.AbilityCatalog.Abilities)
                if (!state.AbilityCatalog.TryGet(expected.Id, out current) ||
                    current.MPCost != expected.MPCost || current.MinimumRange != expected.MinimumRange ||
                    current.MaximumRange != expected.MaximumRange || current.TargetRelation != expected.TargetRelation ||
                    current.MaximumAbsoluteTargetHeightDifference != expected.MaximumAbsoluteTargetHeightDifference ||
                    current.EnemyPriority != expected.EnemyPriority || current.Effect.Kind != expected.Effect.Kind ||
                    current.Effect.Power != expected.Effect.Power)
                    return false;
            boundContext = context;
            boundState = state;
            return true;
        }

        public void UnbindBattle(BattleRunContext context, CombatState state)
        {
            // Clears only if both instances are the currently bound ones, so a stale caller cannot
            // unbind a newer battle.
            if (ReferenceEquals(context, boundContext) && ReferenceEquals(state, boundState)) { boundContext = null; boundState = null; }
        }

        public bool AcceptTerminal(BattleRunContext context, CombatState state, BattleResult result)
        {
            // Only the bound context and state may settle, and only with the state's own result.
            // It is refused if any receipt, persisted or in memory, already exists.
            if (context == null || state == null || result == null || !state.IsCompleted ||
                !ReferenceEquals(context, boundContext) || !ReferenceEquals(state, boundState) ||
                !ReferenceEquals(result, state.Result) ||
                !ReferenceEquals(context.PendingRun, Session.M6State.PendingRun) ||
                Session.M6State.TerminalReceipt != null || volatileReceipt != null) return false;
            var participants = new List<OwnedUnitId>();
            foreach (var participant in context.Participants) participants.Add(participant.OwnedUnitId);
            volatileReceipt = new TerminalSettlementReceipt(
                context.RunToken,
                context.ActivityId,
                result.WinningTeam,
                context.RewardDefinitionId,
                participants,
                !Session.M6State.ActivityProgress.IsComplete(context.ActivityId),
                TerminalSettlementReceiptState.Unresolved);
            // Saving starts at once, and on failure the receipt stays in volatileReceipt for a
            // later Retry.
            return Retry();
        }

        public bool Retry()
        {
            // Committed is final, so later calls report success without saving again.
            if (Status.Phase == M6SettlementPhase.Committed) return true;
            // With no in-memory receipt and no unresolved persisted receipt there is nothing to
            // settle.
            if (volatileReceipt == null &&
                (Session.M6State.TerminalReceipt == null || Session.M6State.TerminalReceipt.State != TerminalSettlementReceiptState.Unresolved)) return false;
            try
            {
                validateRun();
                // A persisted receipt takes precedence over the in-memory one.
                var receipt = Session.M6State.TerminalReceipt ?? volatileReceipt;
                if (receipt == null || receipt.State != TerminalSettlementReceiptState.Unresolved)
                    throw new InvalidOperationException("No unresolved proven terminal receipt is available to retry.");
                // The first save records only the receipt, so a later reward-save failure resumes
                // from the persisted receipt and skips this step.
                if (Session.M6State.TerminalReceipt == null)
                {
                    var receiptSession = M6SettlementSession.WithReceipt(Session, receipt);
                    string error;
                    if (!Commit(receiptSession, Meta, out error)) return Fail("TERMINAL RECEIPT SAVE FAILED • " + error);
                    Session = receiptSession;
                    volatileReceipt = null;
                }
                var reward = rewards.Get(receipt.RewardDefinitionId);
                var candidate = M6Settlement.Prepare(
                    Session,
                    activities,
                    rewards,
                    reward.FirstClearEquipment == null ? null : resolveAffix(reward.FirstClearEquipment));
                // checked turns gold overflow into an exception, which the catch below reports as
                // RetryRequired. For example, 100 held plus 50 granted gives 150.
                var gold = checked(Meta.Gold + candidate.Summary.GoldGranted);
                var nextMeta = new M5MetaState(Meta.ProfileId, gold, Meta.Crystals, Meta.MetaFlags);
                string rewardSaveError;
                // On failure Session and Meta keep the receipt-only state, so Retry can try the
                // reward save again.
                if (!Commit(candidate.Session, nextMeta, out rewardSaveError)) return Fail("REWARD SAVE FAILED • " + rewardSaveError);
                Session = candidate.Session;
                Meta = nextMeta;
                Status = new M6SettlementStatus(M6SettlementPhase.Committed, "REWARDS SAVED", candidate.Summary);
                return true;
            }
            catch (Exception exception) { return Fail("SETTLEMENT RETRY REQUIRED • " + exception.Message); }
        }

        private static bool SameStats(CombatStats left, CombatStats right)
        {
            // Compares all eight stat fields shown, one by one.
            return left.MaxHP == right.MaxHP && left.MaxMP == right.MaxMP &&
                left.PhysicalAttack == right.PhysicalAttack && left.MagicAttack == right.MagicAttack &&
                left.PhysicalDefense == right.PhysicalDefense && left.MagicDefense == right.MagicDefense &&
                left.AGI == right.AGI && left.Movement == right.Movement;
        }

        private static bool SameAbilities(IReadOnlyList<string> left, IReadOnlyList<string> right)
        {
            // Order-sensitive ordinal comparison, so the same ability ids in a different order
            // count as different.
            if (left.Count != right.Count) return false;
            for (var i = 0; i < left.Count; i++)
                if (!string.Equals(left[i], right[i], StringComparison.Ordinal)) return false;
            return true;
        }

        private bool Commit(M3ApplicationSession session, M5MetaState meta, out string error)
        {
            // A save exception is turned into error text so it goes through the same verification
            // path as a returned error.
            var envelope = M5SessionPersistence.Capture(session, meta);
            try { error = save(envelope); }
            catch (Exception exception) { error = exception.Message; }
            if (error == null) return true;
            try
            {
                var primary = readCommittedPrimary();
                // If the committed primary encodes to exactly the same text as the envelope, the
                // save landed despite the reported error and counts as success.
                if (primary != null && string.Equals(codec.Encode(primary), codec.Encode(envelope), StringComparison.Ordinal))
                {
                    error = null;
                    return true;
                }
            }
            catch (Exception exception) { error += " | Commit verification: " + exception.Message; }
            return false;
        }

        private bool Fail(string detail)
        {
            // The summary is dropped, so Status shows only the failure detail until a Retry
            // succeeds.
            Status = new M6SettlementStatus(M6SettlementPhase.RetryRequired, detail, null);
            return false;
        }
    }
}
