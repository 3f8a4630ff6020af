/*
 * Holds a fixed set of ability definitions. Each input is copied during construction, so later
 * changes to the caller's objects cannot reach the catalog. The copies are served two ways: as a
 * list sorted by ID, and through an ordinal-keyed lookup. Both views share the same copy objects.
 */
using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Combat
{
    public sealed class AbilityCatalog
    {
        /// <summary>
        /// Keys compare ordinally, so "Fireball" and "fireball" count as two distinct IDs.
        /// </summary>
        readonly Dictionary<string, AbilitySpec> abilitiesById;

        public IReadOnlyList<AbilitySpec> Abilities { get; }

        public int Count => Abilities.Count;

        public AbilityCatalog(IEnumerable<AbilitySpec> abilities)
        {
            if (abilities == null) throw new ArgumentNullException("abilities");
            var copies = new List<AbilitySpec>();
            abilitiesById = new Dictionary<string, AbilitySpec>(StringComparer.Ordinal);
            foreach (AbilitySpec candidate in abilities)
            {
                if (candidate == null)
                    throw new ArgumentException(
                        "Ability definitions cannot contain null.", "abilities");
                AbilitySpec copy = candidate.Copy();
                // The duplicate check runs on the copy's ID, after the null check, so a repeated
                // ID throws before anything is added for it.
                if (abilitiesById.ContainsKey(copy.Id))
                    throw new ArgumentException(
                        "Ability IDs must be unique within a catalog.", "abilities");
                abilitiesById.Add(copy.Id, copy);
                copies.Add(copy);
            }

            // Ordinal order puts uppercase ahead of lowercase: "Zap" sorts before "aim" because
            // 'Z' is 90 and 'a' is 97.
            copies.Sort((left, right) =>
                StringComparer.Ordinal.Compare(left.Id, right.Id));
            Abilities = copies.AsReadOnly();
        }

        public bool TryGet(
            string abilityId,
            out AbilitySpec ability)
        {
            ability = null;
            // A null ID returns false instead of throwing, and ability stays null.
            return abilityId != null &&
                   abilitiesById.TryGetValue(abilityId, out ability);
        }

        public AbilitySpec GetRequired(string abilityId)
        {
            if (abilityId == null) throw new ArgumentNullException("abilityId");
            // A missing ID throws KeyNotFoundException from the dictionary indexer.
            return abilitiesById[abilityId];
        }

        /// <summary>
        /// Rebuilding through the constructor copies every ability again.
        /// </summary>
        internal AbilityCatalog Copy() => new AbilityCatalog(Abilities);

        internal static AbilityCatalog CreateLegacy()
        {
            return new AbilityCatalog(
                new[] { AbilitySpec.CreateBasicAttack() });
        }
    }
}
