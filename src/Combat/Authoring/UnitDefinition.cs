/*
 * Unity asset holding a unit's ID, display name, stats and ordered ability asset references.
 * CreateCombatStats checks the ID and name, then passes the stat fields to CombatStats. The
 * internal CreateUnitSnapshot builds stats first and then converts each ability asset to a spec.
 * It requires unique spec IDs and a BasicAttack matching AbilitySpec.CreateBasicAttack. The
 * snapshot it returns carries only ability IDs, while index-aligned definitions and specs go back
 * to the caller so the encounter can build its catalog. The public overload discards those extra
 * outputs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxlaLix.Tactics.Combat.Authoring
{
    /// <summary>
    /// Authored unit content that produces immutable combat snapshots.
    /// </summary>
    public sealed class UnitDefinition : ScriptableObject
    {
        [SerializeField]
        private string id = string.Empty;

        [SerializeField]
        private string displayName = string.Empty;

        /// <summary>
        /// Stat values are not range-checked in this class; they go as-is to CombatStats.
        /// </summary>
        [SerializeField]
        private int maxHP = 1;

        [SerializeField]
        private int maxMP;

        [SerializeField]
        private int physicalAttack = 1;

        [SerializeField]
        private int magicAttack;

        [SerializeField]
        private int physicalDefense;

        [SerializeField]
        private int magicDefense;

        [SerializeField]
        private int agi = 1;

        [SerializeField]
        private int movement;

        /// <summary>
        /// Order is kept into the snapshot's ability ID list.
        /// </summary>
        [SerializeField]
        private AbilityDefinition[] abilities = Array.Empty<AbilityDefinition>();

        /// <summary>Gets the stable unit definition ID.</summary>
        public string Id => id;

        /// <summary>Gets the nonempty unit display name.</summary>
        public string DisplayName => displayName;

        /// <summary>Gets the explicit ordered ability definition references.</summary>
        public IReadOnlyList<AbilityDefinition> Abilities
            => Array.AsReadOnly(abilities ?? Array.Empty<AbilityDefinition>());

        /// <summary>Creates a validated immutable combat statistics value.</summary>
        public CombatStats CreateCombatStats()
        {
            // An invalid ID or blank display name throws before stats are built.
            ValidateIdentity();
            return new CombatStats(
                maxHP,
                maxMP,
                physicalAttack,
                magicAttack,
                physicalDefense,
                magicDefense,
                agi,
                movement);
        }

        /// <summary>
        /// Creates an immutable unit snapshot with complete ability specifications.
        /// </summary>
        public EncounterUnitSnapshot CreateUnitSnapshot(
            string instanceId,
            CombatTeam team,
            GridCoordinate coordinate,
            Facing facing)
            => CreateUnitSnapshot(
                instanceId,
                team,
                coordinate,
                facing,
                out _,
                out _);

        /// <summary>
        /// Both out arrays share indexing. copiedDefinitions is a clone of the reference array, so
        /// later changes to the serialized array do not alter it.
        /// </summary>
        internal EncounterUnitSnapshot CreateUnitSnapshot(
            string instanceId,
            CombatTeam team,
            GridCoordinate coordinate,
            Facing facing,
            out AbilityDefinition[] copiedDefinitions,
            out AbilitySpec[] copiedSpecs)
        {
            // Stats come first, so identity errors are reported before ability errors.
            CombatStats stats = CreateCombatStats();
            if (abilities == null)
            {
                throw new InvalidOperationException("Unit ability references are required.");
            }
            copiedDefinitions = (AbilityDefinition[])abilities.Clone();
            copiedSpecs = new AbilitySpec[copiedDefinitions.Length];
            var abilityIds = new string[copiedDefinitions.Length];
            var identifiers = new HashSet<string>(StringComparer.Ordinal);
            // Set only when a spec with the BasicAttack ID also passes the field comparison.
            bool containsCanonicalBasicAttack = false;
            for (int index = 0; index < copiedDefinitions.Length; index++)
            {
                AbilityDefinition definition = copiedDefinitions[index];
                // One null entry fails the whole unit.
                if (definition == null)
                {
                    throw new InvalidOperationException(
                        "Unit ability references cannot contain null.");
                }

                // CreateSpec throws for a bad ability ID or a negative duration, and that
                // exception propagates unchanged.
                AbilitySpec spec = definition.CreateSpec();
                // Uniqueness is by spec ID, so the same asset listed twice also throws.
                if (!identifiers.Add(spec.Id))
                {
                    throw new InvalidOperationException(
                        "Unit ability IDs must be unique; duplicate ID '" + spec.Id + "'.");
                }

                // The ID alone triggers the canonical check; a matching ID with different values
                // throws rather than being ignored.
                if (StringComparer.Ordinal.Equals(spec.Id, "BasicAttack"))
                {
                    if (!IsCanonicalBasicAttack(spec))
                    {
                        throw new InvalidOperationException(
                            "The authored BasicAttack reference must match the canonical Combat definition.");
                    }

                    containsCanonicalBasicAttack = true;
                }

                copiedSpecs[index] = spec;
                abilityIds[index] = spec.Id;
            }

            // A unit with no abilities, or none with the BasicAttack ID, ends here.
            if (!containsCanonicalBasicAttack)
            {
                throw new InvalidOperationException(
                    "Every UnitDefinition must explicitly reference the canonical BasicAttack definition.");
            }

            // Only ID strings, in authored order, go into the snapshot; the specs reach execution
            // through the encounter's catalog.
            return new EncounterUnitSnapshot(
                instanceId,
                team,
                coordinate,
                facing,
                stats,
                abilityIds);
        }

        private void ValidateIdentity()
        {
            AuthoredGameplayId.Validate(id, nameof(UnitDefinition));
            if (string.IsNullOrWhiteSpace(displayName))
            {
                throw new InvalidOperationException("Unit display name must be nonempty.");
            }
        }

        /// <summary>
        /// Compares ID, cost, both ranges, target relation, height limit, effect kind and power,
        /// and enemy priority against a freshly created canonical spec. The height limit is a
        /// nullable comparison, so null equals null, but null never equals a number.
        /// </summary>
        private static bool IsCanonicalBasicAttack(AbilitySpec spec)
        {
            AbilitySpec canonical = AbilitySpec.CreateBasicAttack();
            return StringComparer.Ordinal.Equals(spec.Id, canonical.Id) &&
                spec.MPCost == canonical.MPCost &&
                spec.MinimumRange == canonical.MinimumRange &&
                spec.MaximumRange == canonical.MaximumRange &&
                spec.TargetRelation == canonical.TargetRelation &&
                spec.MaximumAbsoluteTargetHeightDifference ==
                    canonical.MaximumAbsoluteTargetHeightDifference &&
                spec.Effect.Kind == canonical.Effect.Kind &&
                spec.Effect.Power == canonical.Effect.Power &&
                spec.EnemyPriority == canonical.EnemyPriority;
        }
    }
}
