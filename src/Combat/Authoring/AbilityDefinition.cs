/*
 * Turns the serialized fields of one ability asset into an immutable AbilitySpec. CreateSpec first
 * checks the ID and the four activation durations. It then picks one of three AbilitySpec
 * constructor shapes. The full shape is used when any healing-suppression, initiative, periodic or
 * sleep setting is present. A shorter shape is used when only casting or silence is added.
 * Otherwise the base shape is used, with or without root. Zero durations and an unset flag each
 * become a null optional part rather than an empty spec.
 */
using System;
using UnityEngine;

namespace IxlaLix.Tactics.Combat.Authoring
{
    /// <summary>
    /// Authored ability content that produces a complete immutable runtime ability specification.
    /// </summary>
    public sealed class AbilityDefinition : ScriptableObject
    {
        [SerializeField]
        private string id = string.Empty;

        [SerializeField]
        private int mpCost;

        [SerializeField]
        private int minimumRange;

        [SerializeField]
        private int maximumRange;

        [SerializeField]
        private AbilityTargetRelation targetRelation;

        [SerializeField]
        private bool restrictTargetHeight;

        /// <summary>
        /// Read only when restrictTargetHeight is true; otherwise the stored value is ignored and
        /// the spec gets no height limit.
        /// </summary>
        [SerializeField]
        private int maximumAbsoluteTargetHeightDifference;

        [SerializeField]
        private AbilityEffectKind effectKind;

        [SerializeField]
        private int effectPower;

        [SerializeField]
        private int enemyPriority;

        [SerializeField]
        private int rootDurationActivations;

        [SerializeField]
        private bool requiresCasting;

        [SerializeField]
        private int silenceDurationActivations;

        [SerializeField]
        private int healingSuppressionDurationActivations;

        [SerializeField]
        private bool removesHealingSuppression;

        /// <summary>
        /// Zero means no modifier; any nonzero value, negative or positive, produces an
        /// InitiativeModifierSpec.
        /// </summary>
        [SerializeField]
        private int initiativeModifierPercent;

        [SerializeField]
        private bool periodicStatusEnabled;

        /// <summary>
        /// Used only when periodicStatusEnabled is true; with the flag off the kind is discarded.
        /// </summary>
        [SerializeField]
        private PeriodicStatusKind periodicStatusKind;

        [SerializeField]
        private int sleepDurationActivations;

        /// <summary>Gets the stable gameplay ID.</summary>
        public string Id => id;

        /// <summary>Creates the complete immutable runtime ability specification.</summary>
        public AbilitySpec CreateSpec()
        {
            // Throws InvalidOperationException for a null, empty or whitespace-containing ID
            // before any other check runs.
            AuthoredGameplayId.Validate(id, nameof(AbilityDefinition));
            // Duration fields count activations; zero means the effect is absent and a negative
            // value is rejected. Only these four fields are range-checked here, and all other
            // numbers pass through unchanged.
            if (rootDurationActivations < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(rootDurationActivations));
            }

            if (silenceDurationActivations < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(silenceDurationActivations));
            }

            if (healingSuppressionDurationActivations < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(healingSuppressionDurationActivations));
            }

            if (sleepDurationActivations < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(sleepDurationActivations));
            }

            // Example: restrict off with a maximum of 2 gives null, meaning no limit; restrict on
            // with a maximum of 0 gives 0.
            int? maximumHeightDifference = restrictTargetHeight
                ? maximumAbsoluteTargetHeightDifference
                : null;
            // Any one of these five settings forces the full constructor, which also carries root,
            // casting and silence. For example, initiativeModifierPercent = -10 with every other
            // field at its default yields a spec whose only non-null optional part is
            // InitiativeModifierSpec(-10).
            if (healingSuppressionDurationActivations > 0 ||
                removesHealingSuppression ||
                initiativeModifierPercent != 0 ||
                periodicStatusEnabled ||
                sleepDurationActivations > 0)
            {
                return new AbilitySpec(
                    id,
                    mpCost,
                    minimumRange,
                    maximumRange,
                    targetRelation,
                    maximumHeightDifference,
                    new EffectSpec(effectKind, effectPower),
                    enemyPriority,
                    healingSuppressionDurationActivations == 0
                        ? null
                        : new HealingSuppressionSpec(healingSuppressionDurationActivations),
                    removesHealingSuppression,
                    initiativeModifierPercent == 0
                        ? null
                        : new InitiativeModifierSpec(initiativeModifierPercent),
                    rootDurationActivations == 0
                        ? null
                        : new RootSpec(rootDurationActivations),
                    periodicStatusEnabled
                        ? new PeriodicStatusSpec(periodicStatusKind)
                        : null,
                    requiresCasting,
                    silenceDurationActivations == 0
                        ? null
                        : new SilenceSpec(silenceDurationActivations),
                    sleepDurationActivations == 0
                        ? null
                        : new SleepSpec(sleepDurationActivations));
            }

            // This point is reached only when all five settings above are absent. Passing null and
            // false for their parameters therefore matches the asset.
            if (requiresCasting || silenceDurationActivations > 0)
            {
                return new AbilitySpec(
                    id,
                    mpCost,
                    minimumRange,
                    maximumRange,
                    targetRelation,
                    maximumHeightDifference,
                    new EffectSpec(effectKind, effectPower),
                    enemyPriority,
                    null,
                    false,
                    null,
                    rootDurationActivations == 0
                        ? null
                        : new RootSpec(rootDurationActivations),
                    null,
                    requiresCasting,
                    silenceDurationActivations == 0
                        ? null
                        : new SilenceSpec(silenceDurationActivations));
            }

            // Only root can still be set here. Zero root uses the eight-argument overload, and a
            // nonzero root fills the unused middle parameters with null or false.
            return rootDurationActivations == 0
                ? new AbilitySpec(
                    id,
                    mpCost,
                    minimumRange,
                    maximumRange,
                    targetRelation,
                    maximumHeightDifference,
                    new EffectSpec(effectKind, effectPower),
                    enemyPriority)
                : new AbilitySpec(
                    id,
                    mpCost,
                    minimumRange,
                    maximumRange,
                    targetRelation,
                    maximumHeightDifference,
                    new EffectSpec(effectKind, effectPower),
                    enemyPriority,
                    null,
                    false,
                    null,
                    new RootSpec(rootDurationActivations));
        }
    }
}
