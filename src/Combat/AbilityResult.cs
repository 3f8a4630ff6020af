/*
 * Immutable record of one ability use: either a rejection carrying only a reason, or an
 * acceptance. An acceptance carries the actor, target, MP spent, damage, healing, remaining HP,
 * defeat, battle outcome and optional rider details. Instances come only from the Accept overloads
 * or Reject, which all end in the one private constructor. Each Accept overload adds parameters to
 * the previous one, and those taking initiative arguments validate counts and percent first. The
 * constructor hides status riders whenever the use was rejected, defeated its target or ended the
 * battle, so such results report no applied status.
 */
using System;

namespace IxlaLix.Tactics.Combat
{
    public sealed class AbilityResult
    {
        /// <summary>
        /// Acceptance is derived rather than stored: any reason other than None means rejected.
        /// </summary>
        public bool Accepted => RejectionReason == AbilityRejectionReason.None;
        public AbilityRejectionReason RejectionReason { get; }

        public string ActorId { get; }
        public string TargetId { get; }
        public string AbilityId { get; }
        public int MPSpent { get; }
        public int Damage { get; }
        public int Healing { get; }
        public int TargetRemainingHP { get; }
        public bool TargetDefeated { get; }
        /// <summary>
        /// Derived from BattleResult: true exactly when a BattleResult object was supplied.
        /// </summary>
        public bool BattleCompleted => BattleResult != null;
        public BattleResult BattleResult { get; }

        /// <summary>
        /// Derived from the count, so 2 applied activations reads true and 0 reads false; no
        /// separate flag needs to be kept in sync.
        /// </summary>
        public bool HealingSuppressionApplied =>
            AppliedHealingSuppressionActivations > 0;

        /// <summary>
        /// Never negative on a result built by any Accept overload that takes this count; the
        /// others pass 0.
        /// </summary>
        public int AppliedHealingSuppressionActivations { get; }

        public bool HealingSuppressionRemoved { get; }

        /// <summary>
        /// Stored as given. Only Accept overloads with initiative parameters set these, and they
        /// restrict the percent to -25, 0 or 25; every other path leaves null, 0 and false.
        /// </summary>
        public string InitiativeModifierTargetId { get; }
        public int InitiativeModifierPercent { get; }
        public int AppliedInitiativeActivations { get; }
        public bool InitiativeModifierCancelled { get; }

        /// <summary>
        /// These status fields and the two sleep flags pass through the constructor's gate, so they
        /// may read null or false even when a caller supplied a value.
        /// </summary>
        public RootStatus AppliedRootStatus { get; }
        public StatusSnapshot AppliedPeriodicStatus { get; }
        public SilenceStatus AppliedSilenceStatus { get; }
        public SleepStatus AppliedSleepStatus { get; }
        public bool SleepWokenByDirectDamage { get; }
        public bool SleepApplicationSuppressedByRecovery { get; }

        /// <summary>
        /// Single construction path for every factory. Optional parameters let shorter Accept
        /// overloads and Reject omit riders they do not carry; those default to null, zero or
        /// false.
        /// </summary>
        private AbilityResult(
            AbilityRejectionReason rejectionReason,
            string actorId,
            string targetId,
            string abilityId,
            int mpSpent,
            int damage,
            int healing,
            int targetRemainingHP,
            bool targetDefeated,
            BattleResult battleResult,
            int appliedHealingSuppressionActivations,
            bool healingSuppressionRemoved,
            string initiativeTarget = null,
            int initiativePercent = 0,
            int initiativeActivations = 0,
            bool initiativeCancelled = false,
            RootStatus appliedRootStatus = null,
            StatusSnapshot periodicStatus = null,
            SilenceStatus appliedSilenceStatus = null,
            SleepStatus appliedSleepStatus = null,
            bool sleepWokenByDirectDamage = false,
            bool sleepApplicationSuppressedByRecovery = false)
        {
            // Scalar fields are copied through unchanged; only the status riders further down are
            // filtered.
            RejectionReason = rejectionReason;
            ActorId = actorId;
            TargetId = targetId;
            AbilityId = abilityId;
            MPSpent = mpSpent;
            Damage = damage;
            Healing = healing;
            TargetRemainingHP = targetRemainingHP;
            TargetDefeated = targetDefeated;
            BattleResult = battleResult;
            AppliedHealingSuppressionActivations = appliedHealingSuppressionActivations;
            HealingSuppressionRemoved = healingSuppressionRemoved;
            InitiativeModifierTargetId = initiativeTarget;
            InitiativeModifierPercent = initiativePercent;
            AppliedInitiativeActivations = initiativeActivations;
            InitiativeModifierCancelled = initiativeCancelled;
            // This gate reads Accepted and BattleResult, so RejectionReason and BattleResult must
            // be assigned above it. Example: an accepted hit that defeats its target, supplied
            // with a root status, stores null here; a non-null battleResult has the same effect.
            AppliedRootStatus = Accepted && !targetDefeated && BattleResult == null
                ? appliedRootStatus
                : null;
            AppliedPeriodicStatus =
                Accepted && !targetDefeated && BattleResult == null
                    ? periodicStatus
                    : null;
            AppliedSilenceStatus =
                Accepted && !targetDefeated && BattleResult == null
                    ? appliedSilenceStatus
                    : null;
            // The sleep status and both sleep flags share one gate. SleepWokenByDirectDamage or
            // SleepApplicationSuppressedByRecovery can be true only on an accepted result whose
            // target survived in an unfinished battle.
            bool sleepPayloadCanExpose =
                Accepted && !targetDefeated && BattleResult == null;
            AppliedSleepStatus = sleepPayloadCanExpose ? appliedSleepStatus : null;
            SleepWokenByDirectDamage = sleepPayloadCanExpose && sleepWokenByDirectDamage;
            SleepApplicationSuppressedByRecovery =
                sleepPayloadCanExpose && sleepApplicationSuppressedByRecovery;
        }

        /// <summary>
        /// Shortest acceptance form: no riders and zero suppression activations, with no argument
        /// validation.
        /// </summary>
        internal static AbilityResult Accept(
            string actorId,
            string targetId,
            string abilityId,
            int mpSpent,
            int damage,
            int healing,
            int targetRemainingHP,
            bool targetDefeated,
            BattleResult battleResult)
        {
            return new AbilityResult(
                AbilityRejectionReason.None, actorId, targetId, abilityId,
                mpSpent, damage, healing, targetRemainingHP, targetDefeated,
                battleResult, appliedHealingSuppressionActivations: 0,
                healingSuppressionRemoved: false);
        }

        /// <summary>
        /// Forwards with healingSuppressionRemoved false to the next overload, which checks the
        /// activation count.
        /// </summary>
        internal static AbilityResult Accept(
            string actorId,
            string targetId,
            string abilityId,
            int mpSpent,
            int damage,
            int healing,
            int targetRemainingHP,
            bool targetDefeated,
            BattleResult battleResult,
            int appliedHealingSuppressionActivations)
        {
            return Accept(
                actorId, targetId, abilityId, mpSpent, damage, healing,
                targetRemainingHP, targetDefeated, battleResult,
                appliedHealingSuppressionActivations,
                healingSuppressionRemoved: false);
        }

        /// <summary>
        /// Rejects only a negative activation count. mpSpent, damage, healing and remaining HP pass
        /// through as given in this and every other Accept overload.
        /// </summary>
        internal static AbilityResult Accept(
            string actorId,
            string targetId,
            string abilityId,
            int mpSpent,
            int damage,
            int healing,
            int targetRemainingHP,
            bool targetDefeated,
            BattleResult battleResult,
            int appliedHealingSuppressionActivations,
            bool healingSuppressionRemoved)
        {
            // Example: an activation count of -1 throws here; 0 produces a result whose
            // HealingSuppressionApplied is false.
            if (appliedHealingSuppressionActivations < 0)
                throw new ArgumentOutOfRangeException(
                    "appliedHealingSuppressionActivations");
            return new AbilityResult(
                AbilityRejectionReason.None, actorId, targetId, abilityId,
                mpSpent, damage, healing, targetRemainingHP, targetDefeated,
                battleResult, appliedHealingSuppressionActivations,
                healingSuppressionRemoved);
        }

        /// <summary>
        /// From here on, each overload adds rider parameters and repeats the same check before
        /// calling the constructor. Rider arguments it does not take fall back to the constructor's
        /// defaults.
        /// </summary>
        internal static AbilityResult Accept(
            string actorId,
            string targetId,
            string abilityId,
            int mpSpent,
            int damage,
            int healing,
            int targetRemainingHP,
            bool targetDefeated,
            BattleResult battleResult,
            int appliedHealingSuppressionActivations,
            bool healingSuppressionRemoved,
            string initiativeTarget,
            int initiativePercent,
            int initiativeActivations,
            bool initiativeCancelled)
        {
            // The percent must be exactly -25, 0 or 25, so 10 is refused. A negative activation
            // count of either kind is refused too.
            if (appliedHealingSuppressionActivations < 0 ||
                initiativeActivations < 0 ||
                (initiativePercent != 0 &&
                 initiativePercent != -25 &&
                 initiativePercent != 25))
                throw new ArgumentOutOfRangeException("initiativeActivations");
            return new AbilityResult(
                AbilityRejectionReason.None, actorId, targetId, abilityId,
                mpSpent, damage, healing, targetRemainingHP, targetDefeated,
                battleResult, appliedHealingSuppressionActivations,
                healingSuppressionRemoved, initiativeTarget, initiativePercent,
                initiativeActivations, initiativeCancelled);
        }

        /// <summary>
        /// Adds the root status, which the constructor still drops when the target was defeated or
        /// the battle ended.
        /// </summary>
        internal static AbilityResult Accept(
            string actorId,
            string targetId,
            string abilityId,
            int mpSpent,
            int damage,
            int healing,
            int targetRemainingHP,
            bool targetDefeated,
            BattleResult battleResult,
            int appliedHealingSuppressionActivations,
            bool healingSuppressionRemoved,
            string initiativeTarget,
            int initiativePercent,
            int initiativeActivations,
            bool initiativeCancelled,
            RootStatus appliedRootStatus)
        {
            if (appliedHealingSuppressionActivations < 0 ||
                initiativeActivations < 0 ||
                (initiativePercent != 0 &&
                 initiativePercent != -25 &&
                 initiativePercent != 25))
                throw new ArgumentOutOfRangeException("initiativeActivations");
            return new AbilityResult(
                AbilityRejectionReason.None, actorId, targetId, abilityId,
                mpSpent, damage, healing, targetRemainingHP, targetDefeated,
                battleResult, appliedHealingSuppressionActivations,
                healingSuppressionRemoved, initiativeTarget, initiativePercent,
                initiativeActivations, initiativeCancelled, appliedRootStatus);
        }

        /// <summary>
        /// Adds the periodic status snapshot, gated the same way as root.
        /// </summary>
        internal static AbilityResult Accept(
            string actorId,
            string targetId,
            string abilityId,
            int mpSpent,
            int damage,
            int healing,
            int targetRemainingHP,
            bool targetDefeated,
            BattleResult battleResult,
            int appliedHealingSuppressionActivations,
            bool healingSuppressionRemoved,
            string initiativeTarget,
            int initiativePercent,
            int initiativeActivations,
            bool initiativeCancelled,
            RootStatus appliedRootStatus,
            StatusSnapshot periodicStatus)
        {
            if (appliedHealingSuppressionActivations < 0 ||
                initiativeActivations < 0 ||
                (initiativePercent != 0 &&
                 initiativePercent != -25 &&
                 initiativePercent != 25))
                throw new ArgumentOutOfRangeException("initiativeActivations");
            return new AbilityResult(
                AbilityRejectionReason.None, actorId, targetId, abilityId,
                mpSpent, damage, healing, targetRemainingHP, targetDefeated,
                battleResult, appliedHealingSuppressionActivations,
                healingSuppressionRemoved, initiativeTarget, initiativePercent,
                initiativeActivations, initiativeCancelled, appliedRootStatus,
                periodicStatus);
        }

        /// <summary>
        /// Adds the silence status, gated the same way as root.
        /// </summary>
        internal static AbilityResult Accept(
            string actorId,
            string targetId,
            string abilityId,
            int mpSpent,
            int damage,
            int healing,
            int targetRemainingHP,
            bool targetDefeated,
            BattleResult battleResult,
            int appliedHealingSuppressionActivations,
            bool healingSuppressionRemoved,
            string initiativeTarget,
            int initiativePercent,
            int initiativeActivations,
            bool initiativeCancelled,
            RootStatus appliedRootStatus,
            StatusSnapshot periodicStatus,
            SilenceStatus appliedSilenceStatus)
        {
            if (appliedHealingSuppressionActivations < 0 ||
                initiativeActivations < 0 ||
                (initiativePercent != 0 &&
                 initiativePercent != -25 &&
                 initiativePercent != 25))
                throw new ArgumentOutOfRangeException("initiativeActivations");
            return new AbilityResult(
                AbilityRejectionReason.None, actorId, targetId, abilityId,
                mpSpent, damage, healing, targetRemainingHP, targetDefeated,
                battleResult, appliedHealingSuppressionActivations,
                healingSuppressionRemoved, initiativeTarget, initiativePercent,
                initiativeActivations, initiativeCancelled, appliedRootStatus,
                periodicStatus, appliedSilenceStatus);
        }

        /// <summary>
        /// Widest form, adding the sleep status and both sleep flags, which share one gate in the
        /// constructor.
        /// </summary>
        internal static AbilityResult Accept(
            string actorId,
            string targetId,
            string abilityId,
            int mpSpent,
            int damage,
            int healing,
            int targetRemainingHP,
            bool targetDefeated,
            BattleResult battleResult,
            int appliedHealingSuppressionActivations,
            bool healingSuppressionRemoved,
            string initiativeTarget,
            int initiativePercent,
            int initiativeActivations,
            bool initiativeCancelled,
            RootStatus appliedRootStatus,
            StatusSnapshot periodicStatus,
            SilenceStatus appliedSilenceStatus,
            SleepStatus appliedSleepStatus,
            bool sleepWokenByDirectDamage,
            bool sleepApplicationSuppressedByRecovery)
        {
            if (appliedHealingSuppressionActivations < 0 ||
                initiativeActivations < 0 ||
                (initiativePercent != 0 &&
                 initiativePercent != -25 &&
                 initiativePercent != 25))
                throw new ArgumentOutOfRangeException("initiativeActivations");
            return new AbilityResult(
                AbilityRejectionReason.None, actorId, targetId, abilityId,
                mpSpent, damage, healing, targetRemainingHP, targetDefeated,
                battleResult, appliedHealingSuppressionActivations,
                healingSuppressionRemoved, initiativeTarget, initiativePercent,
                initiativeActivations, initiativeCancelled, appliedRootStatus,
                periodicStatus, appliedSilenceStatus, appliedSleepStatus,
                sleepWokenByDirectDamage, sleepApplicationSuppressedByRecovery);
        }

        /// <summary>
        /// Every field except the reason is null, zero or false. When the reason is not None,
        /// Accepted is false, so the constructor also clears every status rider.
        /// </summary>
        internal static AbilityResult Reject(AbilityRejectionReason reason)
        {
            return new AbilityResult(
                reason, null, null, null, 0, 0, 0, 0, false, null,
                appliedHealingSuppressionActivations: 0,
                healingSuppressionRemoved: false);
        }
    }
}
