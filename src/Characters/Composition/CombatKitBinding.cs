/*
 * Validates and stores one combat kit: an ID plus ability definitions copied from the caller,
 * checked for nulls and duplicate IDs, sorted by ordinal ID and required to include a BasicAttack
 * that matches AbilitySpec.CreateBasicAttack field for field. CopyAbility and AreSemanticallyEqual
 * are internal so OwnedEncounterComposer can reuse them when it merges abilities from several kits
 * and the encounter catalog. The Same overloads give the nested status specs the same null-aware,
 * field-by-field comparison.
 */
using System;
using IxlaLix.Tactics.Combat;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Characters.Composition
{
    /// <summary>
    /// Immutable after construction: the private arrays are filled once in the constructor and
    /// exposed only through read-only wrappers.
    /// </summary>
    public sealed class CombatKitBinding
    {
        /// <summary>
        /// Sorted by ordinal Id; abilityIds holds the same IDs at the same indices, so
        /// AbilityIds[i] is always Abilities[i].Id.
        /// </summary>
        private readonly AbilitySpec[] abilities;
        private readonly string[] abilityIds;

        public string CombatKitId { get; }
        public IReadOnlyList<AbilitySpec> Abilities { get; }
        public IReadOnlyList<string> AbilityIds { get; }

        public CombatKitBinding(
            string combatKitId,
            IEnumerable<AbilitySpec> abilities)
        {
            // Null is checked separately so it raises ArgumentNullException; an empty or
            // whitespace-only ID such as "  " raises ArgumentException below.
            if (combatKitId == null)
            {
                throw new ArgumentNullException("combatKitId");
            }

            if (string.IsNullOrWhiteSpace(combatKitId))
            {
                throw new ArgumentException(
                    "Combat-kit ID cannot be empty or whitespace-only.",
                    "combatKitId");
            }

            if (abilities == null)
            {
                throw new ArgumentNullException("abilities");
            }

            // Each ability is checked for null, copied, and its Id recorded; IDs are compared
            // ordinally, so "Heal" and "heal" count as distinct while a second "Heal" throws.
            var copies = new List<AbilitySpec>();
            var usedIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (AbilitySpec ability in abilities)
            {
                if (ability == null)
                {
                    throw new ArgumentException(
                        "Combat-kit ability definitions cannot contain null.",
                        "abilities");
                }

                AbilitySpec copy = CopyAbility(ability);
                if (!usedIds.Add(copy.Id))
                {
                    throw new ArgumentException(
                        "Combat-kit ability IDs must be unique; duplicate ID '" +
                        copy.Id + "'.",
                        "abilities");
                }

                copies.Add(copy);
            }

            // Ordinal sorting gives an order independent of input order and culture; uppercase
            // sorts before lowercase, so "BasicAttack", "Heal", "fire" come out in that order. IDs
            // are unique, so ties cannot occur.
            copies.Sort(delegate(AbilitySpec left, AbilitySpec right) {
                return StringComparer.Ordinal.Compare(left.Id, right.Id);
            });

            // The kit must contain an ability with Id exactly "BasicAttack" whose every compared
            // field equals the spec from CreateBasicAttack; a missing entry and a modified one,
            // say with a different MPCost, both throw the same error.
            AbilitySpec canonical = AbilitySpec.CreateBasicAttack();
            AbilitySpec authoredBasicAttack = copies.Find(delegate(AbilitySpec ability) {
                return StringComparer.Ordinal.Equals(ability.Id, "BasicAttack");
            });

            if (authoredBasicAttack == null ||
                !AreSemanticallyEqual(authoredBasicAttack, canonical))
            {
                throw new ArgumentException(
                    "Every combat-kit binding must contain the canonical BasicAttack definition.",
                    "abilities");
            }

            CombatKitId = combatKitId;
            this.abilities = copies.ToArray();
            abilityIds = new string[this.abilities.Length];
            for (int index = 0; index < this.abilities.Length; index += 1)
            {
                abilityIds[index] = this.abilities[index].Id;
            }

            // Wrappers over the private arrays: callers can read but not replace elements, and no
            // further copy is made.
            Abilities = Array.AsReadOnly(this.abilities);
            AbilityIds = Array.AsReadOnly(abilityIds);
        }

        /// <summary>
        /// Builds a new AbilitySpec with a new EffectSpec rebuilt from Kind and Power; the other
        /// nested specs (HealingSuppression, InitiativeModifier, Root, PeriodicStatus, Silence,
        /// Sleep) are passed on as the same references.
        /// </summary>
        internal static AbilitySpec CopyAbility(AbilitySpec ability)
        {
            return new AbilitySpec(
                ability.Id,
                ability.MPCost,
                ability.MinimumRange,
                ability.MaximumRange,
                ability.TargetRelation,
                ability.MaximumAbsoluteTargetHeightDifference,
                new EffectSpec(ability.Effect.Kind, ability.Effect.Power),
                ability.EnemyPriority,
                ability.HealingSuppression,
                ability.RemovesHealingSuppression,
                ability.InitiativeModifier,
                ability.Root,
                ability.PeriodicStatus,
                ability.RequiresCasting,
                ability.Silence,
                ability.Sleep);
        }

        /// <summary>
        /// True when the IDs match ordinally and every listed scalar field plus Effect's Kind and
        /// Power are equal; nested specs go through the Same overloads, which accept two nulls or
        /// two non-null specs with equal fields and reject one null against one non-null. Whether
        /// the two AbilitySpecs are the same object plays no part.
        /// </summary>
        internal static bool AreSemanticallyEqual(AbilitySpec left, AbilitySpec right)
        {
            return StringComparer.Ordinal.Equals(left.Id, right.Id) &&
                   left.MPCost == right.MPCost &&
                   left.MinimumRange == right.MinimumRange &&
                   left.MaximumRange == right.MaximumRange &&
                   left.TargetRelation == right.TargetRelation &&
                   left.MaximumAbsoluteTargetHeightDifference ==
                       right.MaximumAbsoluteTargetHeightDifference &&
                   left.Effect.Kind == right.Effect.Kind &&
                   left.Effect.Power == right.Effect.Power &&
                   left.EnemyPriority == right.EnemyPriority &&
                   Same(left.HealingSuppression, right.HealingSuppression) &&
                   left.RemovesHealingSuppression == right.RemovesHealingSuppression &&
                   Same(left.InitiativeModifier, right.InitiativeModifier) &&
                   Same(left.Root, right.Root) &&
                   Same(left.PeriodicStatus, right.PeriodicStatus) &&
                   left.RequiresCasting == right.RequiresCasting &&
                   Same(left.Silence, right.Silence) &&
                   Same(left.Sleep, right.Sleep);
        }

        private static bool Same(
            HealingSuppressionSpec left,
            HealingSuppressionSpec right)
        {
            // Reference equality covers both-null and identical instances; otherwise only
            // DurationActivations is compared.
            return ReferenceEquals(left, right) ||
                   (left != null && right != null &&
                    left.DurationActivations == right.DurationActivations);
        }

        private static bool Same(
            InitiativeModifierSpec left,
            InitiativeModifierSpec right)
        {
            return ReferenceEquals(left, right) ||
                   (left != null && right != null &&
                    left.ModifierPercent == right.ModifierPercent &&
                    left.DurationActivations == right.DurationActivations &&
                    left.AppliesToActor == right.AppliesToActor);
        }

        private static bool Same(RootSpec left, RootSpec right)
        {
            // Status IDs are compared ordinally, so two roots differing only in letter case are
            // unequal.
            return ReferenceEquals(left, right) ||
                   (left != null && right != null &&
                    StringComparer.Ordinal.Equals(left.Id, right.Id) &&
                    left.DurationActivations == right.DurationActivations);
        }

        private static bool Same(
            PeriodicStatusSpec left,
            PeriodicStatusSpec right)
        {
            // All five fields must match; two periodic statuses differing only in MaximumStacks
            // count as a conflict.
            return ReferenceEquals(left, right) ||
                   (left != null && right != null &&
                    left.Kind == right.Kind &&
                    StringComparer.Ordinal.Equals(left.Id, right.Id) &&
                    left.PercentOfMaxHP == right.PercentOfMaxHP &&
                    left.MaximumStacks == right.MaximumStacks &&
                    left.DurationActivations == right.DurationActivations);
        }

        private static bool Same(SilenceSpec left, SilenceSpec right)
        {
            return ReferenceEquals(left, right) ||
                   (left != null && right != null &&
                    StringComparer.Ordinal.Equals(left.Id, right.Id) &&
                    left.DurationActivations == right.DurationActivations);
        }

        private static bool Same(SleepSpec left, SleepSpec right)
        {
            return ReferenceEquals(left, right) ||
                   (left != null && right != null &&
                    StringComparer.Ordinal.Equals(left.Id, right.Id) &&
                    left.DurationActivations == right.DurationActivations);
        }
    }
}
