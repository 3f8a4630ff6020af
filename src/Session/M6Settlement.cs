/*
 * Applies the rewards of a finished battle run to a session at most once. Prepare reads the
 * Unresolved terminal receipt and checks it against the activity catalog, the reward catalog and
 * the roster. It then grants participant experience on a player victory, adds first-clear
 * equipment and completion, works out newly unlocked activities and marks the receipt Consumed.
 * The result is a candidate holding a new session and a display summary, and the source session is
 * left unaltered. WithReceipt records the receipt that Prepare later consumes, and a status
 * exposes a summary only in the Committed phase.
 */
using System;
using System.Collections.Generic;
using IxlaLix.Tactics.Combat;
using IxlaLix.Tactics.Items;
using IxlaLix.Tactics.Progression;

namespace IxlaLix.Tactics.Session
{
    /// <summary>
    /// Snapshot of one participant before and after settlement, used for display.
    /// </summary>
    public sealed class M6ParticipantReward
    {
        public string OwnedUnitId { get; }
        public string DisplayName { get; }
        public long ExperienceGranted { get; }
        public int PreviousLevel { get; }
        public int Level { get; }
        public long PreviousTotalExperience { get; }
        public long TotalExperience { get; }
        public bool IsAtMaximumLevel => Level == LevelProgressionTable.MaximumLevel;

        internal M6ParticipantReward(OwnedUnit before, OwnedUnit after, string displayName)
        {
            OwnedUnitId = before.OwnedUnitId.Value;
            DisplayName = displayName;
            PreviousTotalExperience = before.TotalExperience;
            TotalExperience = after.TotalExperience;
            // The granted amount is derived from the before and after totals. For example, 120
            // before and 170 after gives 50, and an unchanged unit gives 0.
            ExperienceGranted = TotalExperience - PreviousTotalExperience;
            PreviousLevel = before.Level;
            Level = after.Level;
        }
    }

    public sealed class M6SettlementSummary
    {
        public string RunToken { get; }
        public string ActivityId { get; }
        public CombatTeam WinningTeam { get; }
        public long GoldGranted { get; }
        public bool FirstClear { get; }
        public string EquipmentGrantedId { get; }
        public string EquipmentDisplayName { get; }
        public IReadOnlyList<M6ParticipantReward> Participants { get; }
        public IReadOnlyList<string> UnlockedActivityIds { get; }

        internal M6SettlementSummary(
            TerminalSettlementReceipt receipt, long gold, string equipmentId,
            string equipmentDisplayName, IEnumerable<M6ParticipantReward> participants,
            IEnumerable<string> unlocked)
        {
            RunToken = receipt.RunToken.Value;
            ActivityId = receipt.ActivityId.Value;
            WinningTeam = receipt.WinningTeam;
            GoldGranted = gold;
            // First clear is reported only when the basis was set and the player won, so a defeat
            // with a true basis reports false.
            FirstClear = receipt.FirstClearBasis && receipt.WinningTeam == CombatTeam.Player;
            EquipmentGrantedId = equipmentId;
            EquipmentDisplayName = equipmentDisplayName;
            // The incoming sequences are copied into new read-only lists, so later changes to the
            // caller's collections do not alter the summary.
            Participants = new List<M6ParticipantReward>(participants).AsReadOnly();
            UnlockedActivityIds = new List<string>(unlocked).AsReadOnly();
        }
    }

    public sealed class M6SettlementStatus
    {
        public M6SettlementPhase Phase { get; }
        public string Detail { get; }
        public M6SettlementSummary Summary { get; }
        public bool CanNavigate => Phase == M6SettlementPhase.Committed;
        public bool CanRetry => Phase == M6SettlementPhase.RetryRequired;

        public M6SettlementStatus(M6SettlementPhase phase, string detail,
            M6SettlementSummary summary = null)
        {
            if (!Enum.IsDefined(typeof(M6SettlementPhase), phase))
                throw new ArgumentOutOfRangeException(nameof(phase));
            // A summary is required exactly when the phase is Committed. RetryRequired with a
            // summary throws, and Committed without one also throws.
            if ((phase == M6SettlementPhase.Committed) != (summary != null))
            {
                throw new ArgumentException(
                    "Only a durably committed result may expose its reward summary.",
                    nameof(summary));
            }
            Phase = phase;
            Detail = detail ?? string.Empty;
            Summary = summary;
        }
    }

    /// <summary>
    /// The constructor does no null checks; Prepare always passes a new session and a new summary.
    /// </summary>
    public sealed class M6SettlementCandidate
    {
        public M3ApplicationSession Session { get; }
        public M6SettlementSummary Summary { get; }
        internal M6SettlementCandidate(M3ApplicationSession session, M6SettlementSummary summary)
        {
            Session = session;
            Summary = summary;
        }
    }

    public static class M6SettlementSession
    {
        /// <summary>
        /// Fails if the state already holds a receipt, and the state constructor rejects a receipt
        /// that does not match the pending run.
        /// </summary>
        public static M3ApplicationSession WithReceipt(
            M3ApplicationSession session, TerminalSettlementReceipt receipt)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            return session.WithM6State(session.M6State.WithTerminalReceipt(receipt));
        }
    }

    public static class M6Settlement
    {
        public static M6SettlementCandidate Prepare(
            M3ApplicationSession source, ActivityCatalog activities,
            M6RewardCatalog rewards, EquipmentAffixDefinition fixedAffix)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (activities == null) throw new ArgumentNullException(nameof(activities));
            if (rewards == null) throw new ArgumentNullException(nameof(rewards));
            M6PersistentState state = source.M6State;
            TerminalSettlementReceipt receipt =
                state.TerminalReceipt ??
                throw new InvalidOperationException(
                    "A durable terminal receipt is required before settlement.");
            // A Consumed receipt blocks a second application of the same rewards.
            if (receipt.State != TerminalSettlementReceiptState.Unresolved)
            {
                throw new InvalidOperationException(
                    "This run is already consumed; rewards cannot be applied twice.");
            }
            ActivityDefinition activity = activities.Get(receipt.ActivityId);
            // This is non-null because the state constructor forbids a receipt without its pending
            // run.
            PendingBattleRun pending = state.PendingRun;
            // The activity's current encounter and reward ids must still equal the ones captured
            // when the run was issued and ended.
            if (!StringComparer.Ordinal.Equals(
                    activity.EncounterDefinitionId, pending.EncounterDefinitionId) ||
                !StringComparer.Ordinal.Equals(
                    activity.RewardDefinitionId, receipt.RewardDefinitionId))
            {
                throw new InvalidOperationException(
                    "Terminal receipt disagrees with the current authorized activity definition.");
            }
            // Availability is judged against progress as it was before this settlement.
            if (activities.GetAvailability(activity.Id, state.ActivityProgress) ==
                ActivityAvailability.Locked)
            {
                throw new InvalidOperationException(
                    "A locked activity cannot settle a reward.");
            }
            M6RewardDefinition reward = rewards.Get(receipt.RewardDefinitionId);
            bool victory = receipt.WinningTeam == CombatTeam.Player;
            // The HashSet removes duplicate ids, and each remaining participant must still be on
            // the roster.
            var participants = new HashSet<OwnedUnitId>(receipt.ParticipantIds);
            foreach (OwnedUnitId id in participants)
            {
                OwnedUnit ignored = default;
                if (!source.Roster.TryGet(id, out ignored))
                {
                    throw new InvalidOperationException(
                        $"Settlement participant '{id.Value}' is absent from the " +
                        "authoritative roster.");
                }
            }
            var progressed = new List<OwnedUnit>();
            var rewardSummaries = new List<M6ParticipantReward>();
            var identities = new Dictionary<CharacterDefinitionId, string>();
            // Dictionary.Add throws if two character definitions share an id.
            foreach (CharacterDefinition definition in source.CharacterDefinitions)
                identities.Add(definition.Id, definition.DisplayName);
            // The whole roster is rebuilt in its own order. Non-participants carry over unchanged,
            // and so does everyone on a defeat. Participants still get a summary on a defeat,
            // showing zero experience. The identities lookup throws if a unit's definition is
            // absent.
            foreach (OwnedUnit unit in source.Roster.Units)
            {
                OwnedUnit resulting = victory && participants.Contains(unit.OwnedUnitId)
                    ? unit.ApplyExperience(reward.ExperiencePerParticipant)
                    : unit;
                progressed.Add(resulting);
                if (participants.Contains(unit.OwnedUnitId))
                {
                    rewardSummaries.Add(new M6ParticipantReward(
                        unit, resulting, identities[unit.CharacterDefinitionId]));
                }
            }

            OwnedEquipmentState equipment = source.EquipmentState;
            string equipmentId = null;
            string equipmentName = null;
            // Equipment is granted only on a victory with first-clear basis and a configured
            // equipment reward.
            if (victory && receipt.FirstClearBasis && reward.FirstClearEquipment != null)
            {
                M6FixedEquipmentReward fixedReward = reward.FirstClearEquipment;
                EquipmentDefinition definition;
                if (!source.EquipmentCatalog.TryGet(
                        fixedReward.DefinitionId, out definition))
                {
                    throw new InvalidOperationException(
                        "The fixed equipment definition is absent from the " +
                        "authoritative catalog.");
                }
                // The supplied affix must match the reward's affix id, and its value must lie in
                // the inclusive range. With a range of 5 to 10, both 5 and 10 pass and 11 is
                // rejected.
                if (fixedAffix == null || fixedAffix.Id != fixedReward.AffixDefinitionId ||
                    fixedReward.AffixValue < fixedAffix.MinValue ||
                    fixedReward.AffixValue > fixedAffix.MaxValue)
                {
                    throw new InvalidOperationException(
                        "The fixed first-clear affix does not resolve to its approved " +
                        "definition/range.");
                }
                // The affix must also appear among the equipment definition's legal affix ids.
                bool legal = false;
                foreach (EquipmentAffixDefinitionId legalAffix in definition.LegalAffixDefinitionIds)
                    if (legalAffix == fixedAffix.Id) legal = true;
                if (!legal)
                {
                    throw new InvalidOperationException(
                        "The fixed first-clear affix is illegal for its equipment definition.");
                }
                // Builds a single item with one stat modifier. If the inventory rejects it, the
                // whole settlement throws before any new session is produced.
                var item = new OwnedEquipment(
                    fixedReward.OwnedEquipmentId, fixedReward.DefinitionId,
                    new[] {
                        new EquipmentStatModifier(fixedAffix.Stat, fixedReward.AffixValue)
                    });
                EquipmentAcquisitionResult acquired = EquipmentInventoryTransactions.Accept(
                    equipment, source.EquipmentCatalog, new[] { item });
                if (!acquired.Accepted)
                {
                    throw new InvalidOperationException(
                        "First-clear equipment acquisition failed: " +
                        acquired.RejectionReason + ".");
                }
                equipment = acquired.State;
                equipmentId = item.Id.Value;
                equipmentName = definition.DisplayName;
            }

            var completed = new List<ActivityId>(state.ActivityProgress.CompletedActivityIds);
            // Completion is added only on a first-clear victory. The Unresolved receipt rule
            // guarantees the activity was not complete before, so it is never listed twice.
            if (victory && receipt.FirstClearBasis) completed.Add(receipt.ActivityId);
            var afterProgress = new ActivityProgress(completed);
            var unlocked = new List<string>();
            // Only activities that go from Locked before to Available after are listed, so a
            // change to any other availability is not reported.
            foreach (ActivityDefinition definition in activities.Definitions)
            {
                if (activities.GetAvailability(
                        definition.Id, state.ActivityProgress) ==
                        ActivityAvailability.Locked &&
                    activities.GetAvailability(definition.Id, afterProgress) ==
                        ActivityAvailability.Available)
                {
                    unlocked.Add(definition.Id.Value);
                }
            }

            // This is a copy of the receipt with identical fields and only the state changed to
            // Consumed.
            var consumed = new TerminalSettlementReceipt(
                receipt.RunToken, receipt.ActivityId, receipt.WinningTeam,
                receipt.RewardDefinitionId, receipt.ParticipantIds,
                receipt.FirstClearBasis, TerminalSettlementReceiptState.Consumed);
            // The pending run stays alongside the Consumed receipt, so HasUnresolvedRun becomes
            // false. The constructor re-validates everything, including completion for a victory.
            var nextState = new M6PersistentState(
                afterProgress, state.LastIssuedRunSequence, pending, consumed);
            M3ApplicationSession next = source.WithSettlement(
                new OwnedRoster(progressed), equipment, nextState);
            return new M6SettlementCandidate(
                next,
                new M6SettlementSummary(
                    receipt, victory ? reward.Gold : 0, equipmentId, equipmentName,
                    rewardSummaries, unlocked));
        }
    }
}
