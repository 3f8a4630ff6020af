/*
 * Immutable record of durable battle-run state: activity progress, the highest run sequence
 * issued, at most one pending run, and an optional terminal receipt for that run. The public
 * constructor checks every cross-field rule, and the With and Cancel methods build new instances
 * through it, so every instance satisfies them. The expected order is WithPending to issue a run,
 * then WithTerminalReceipt when it ends, then settlement swaps in a Consumed copy of the receipt.
 * CancelPendingRun drops a run only while no receipt exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Session
{
    public sealed class M6PersistentState
    {
        /// <summary>
        /// Starts with no progress, sequence zero and nothing pending, so the first run issued must
        /// carry sequence 1.
        /// </summary>
        public static M6PersistentState Empty { get; } = new M6PersistentState(
            ActivityProgress.Empty,
            0,
            null,
            null);

        public ActivityProgress ActivityProgress { get; }
        public long LastIssuedRunSequence { get; }
        public PendingBattleRun PendingRun { get; }
        public TerminalSettlementReceipt TerminalReceipt { get; }

        /// <summary>
        /// An unsettled run is one that is pending with no receipt or with an Unresolved receipt. A
        /// pending run paired with a Consumed receipt counts as resolved, which lets WithPending
        /// issue the next run.
        /// </summary>
        public bool HasUnresolvedRun =>
            PendingRun != null &&
            (TerminalReceipt == null ||
             TerminalReceipt.State == TerminalSettlementReceiptState.Unresolved);

        public M6PersistentState(ActivityProgress activityProgress, long lastIssuedRunSequence,
            PendingBattleRun pendingRun, TerminalSettlementReceipt terminalReceipt)
        {
            // ActivityProgress is assigned before the checks below because the receipt checks read
            // it through the property.
            ActivityProgress = activityProgress ??
                throw new ArgumentNullException(nameof(activityProgress));
            if (lastIssuedRunSequence < 0)
                throw new ArgumentOutOfRangeException(nameof(lastIssuedRunSequence));
            // A pending run must carry exactly the last issued sequence. For example, with 4 last
            // issued, a pending run with sequence 4 passes and a stale run with sequence 3 is
            // rejected.
            if (pendingRun != null &&
                pendingRun.Sequence != lastIssuedRunSequence)
            {
                throw new ArgumentException(
                    "Pending run must be the latest issued run sequence.",
                    nameof(pendingRun));
            }
            if (terminalReceipt != null)
            {
                if (pendingRun == null)
                {
                    throw new ArgumentException(
                        "A terminal receipt cannot be orphaned from its pending run.",
                        nameof(terminalReceipt));
                }
                // The receipt must belong to the pending run: the same token, activity and reward
                // id, with the reward id compared ordinally.
                if (terminalReceipt.RunToken != pendingRun.Token ||
                    terminalReceipt.ActivityId != pendingRun.ActivityId ||
                    !StringComparer.Ordinal.Equals(
                        terminalReceipt.RewardDefinitionId,
                        pendingRun.RewardDefinitionId))
                {
                    throw new ArgumentException(
                        "Terminal receipt does not match its pending run.",
                        nameof(terminalReceipt));
                }
                if (!SameParticipants(pendingRun.Participants, terminalReceipt.ParticipantIds))
                {
                    throw new ArgumentException(
                        "Terminal receipt participants do not match its pending run.",
                        nameof(terminalReceipt));
                }
                // While unresolved, FirstClearBasis must be the opposite of current completion. It
                // is true only while the activity is still incomplete, and false once the activity
                // is complete.
                if (terminalReceipt.State == TerminalSettlementReceiptState.Unresolved &&
                    terminalReceipt.FirstClearBasis == ActivityProgress.IsComplete(
                        terminalReceipt.ActivityId))
                {
                    throw new ArgumentException(
                        "Unresolved terminal receipt first-clear basis contradicts current activity progress.",
                        nameof(terminalReceipt));
                }
            }
            // A consumed player victory needs completion already recorded in progress. Settlement
            // satisfies this by adding the activity before it marks the receipt Consumed.
            if (terminalReceipt != null &&
                terminalReceipt.State == TerminalSettlementReceiptState.Consumed &&
                terminalReceipt.WinningTeam == CombatTeam.Player &&
                !ActivityProgress.IsComplete(terminalReceipt.ActivityId))
            {
                throw new ArgumentException(
                    "A consumed Victory receipt requires durable activity completion.",
                    nameof(terminalReceipt));
            }

            LastIssuedRunSequence = lastIssuedRunSequence;
            PendingRun = pendingRun;
            TerminalReceipt = terminalReceipt;
        }

        /// <summary>
        /// Issuing is refused while a run is unsettled. The new sequence must be exactly one more
        /// than the last: after 4, only 5 is accepted. The checked addition throws
        /// OverflowException at long.MaxValue, and any previous receipt is cleared.
        /// </summary>
        public M6PersistentState WithPending(PendingBattleRun pendingRun)
        {
            if (pendingRun == null) throw new ArgumentNullException(nameof(pendingRun));
            if (HasUnresolvedRun)
            {
                throw new InvalidOperationException(
                    "Cannot issue a new run while durable run state is unresolved.");
            }
            long expected = checked(LastIssuedRunSequence + 1);
            if (pendingRun.Sequence != expected)
            {
                throw new ArgumentException(
                    $"Next run sequence must be '{expected}'.", nameof(pendingRun));
            }
            return new M6PersistentState(
                ActivityProgress,
                expected,
                pendingRun,
                null);
        }

        /// <summary>
        /// A receipt can be attached only once, and a Consumed one also blocks this. Attaching
        /// without a pending run fails in the constructor as orphaned.
        /// </summary>
        public M6PersistentState WithTerminalReceipt(TerminalSettlementReceipt receipt)
        {
            if (receipt == null) throw new ArgumentNullException(nameof(receipt));
            if (TerminalReceipt != null)
            {
                throw new InvalidOperationException(
                    "A terminal receipt already exists for the pending run.");
            }
            return new M6PersistentState(
                ActivityProgress,
                LastIssuedRunSequence,
                PendingRun,
                receipt);
        }

        /// <summary>
        /// LastIssuedRunSequence is kept, so a cancelled sequence number is never reissued and the
        /// next WithPending still needs the last number plus one.
        /// </summary>
        public M6PersistentState CancelPendingRun()
        {
            if (PendingRun == null)
                throw new InvalidOperationException("No pending Battle run exists to cancel.");
            if (TerminalReceipt != null)
            {
                throw new InvalidOperationException(
                    "A pending Battle run with terminal evidence cannot be cancelled " +
                    "before settlement recovery.");
            }
            return new M6PersistentState(
                ActivityProgress,
                LastIssuedRunSequence,
                null,
                null);
        }

        /// <summary>
        /// Pending ids are sorted ordinally, but the receipt list is compared in its given order,
        /// so a receipt must list its ids in ordinal order. For example, pending [b, a] matches
        /// receipt [a, b] but not receipt [b, a]. Duplicates must also appear the same number of
        /// times.
        /// </summary>
        private static bool SameParticipants(
            IReadOnlyList<BattleRunParticipant> pending,
            IReadOnlyList<OwnedUnitId> receipt)
        {
            if (pending.Count != receipt.Count) return false;
            var pendingIds = new List<string>();
            for (int index = 0; index < pending.Count; index++)
                pendingIds.Add(pending[index].OwnedUnitId.Value);
            pendingIds.Sort(StringComparer.Ordinal);
            for (int index = 0; index < receipt.Count; index++)
            {
                if (!StringComparer.Ordinal.Equals(
                        pendingIds[index], receipt[index].Value))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
