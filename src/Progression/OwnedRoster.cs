/*
 * Holds a fixed set of owned units, indexed by ID for exact lookup and kept in an array sorted by
 * ordinal ID for ordered enumeration. The constructor fills both from one pass over the input,
 * failing on the first null entry or repeated ID, and then sorts the array. Contains and TryGet
 * use the dictionary, while GetByCharacterDefinitionId scans the sorted array.
 */
using System;
using System.Collections.Generic;

namespace IxlaLix.Tactics.Progression
{
    /// <summary>
    /// Immutable loaded roster collection.
    /// </summary>
    public sealed class OwnedRoster
    {
        private readonly OwnedUnit[] units;
        private readonly IReadOnlyList<OwnedUnit> readOnlyUnits;
        /// <summary>
        /// Keys use OwnedUnitId's ordinal equality and hash, so IDs differing only in case are
        /// distinct units.
        /// </summary>
        private readonly Dictionary<OwnedUnitId, OwnedUnit> unitsById;

        /// <summary>
        /// Number of retained owned units.
        /// </summary>
        public int Count => this.units.Length;

        /// <summary>
        /// Immutable view sorted by stable owned-unit identifier.
        /// </summary>
        public IReadOnlyList<OwnedUnit> Units => this.readOnlyUnits;

        /// <summary>
        /// Creates a roster with unique owned-unit identities.
        /// </summary>
        public OwnedRoster(IEnumerable<OwnedUnit> units)
        {
            if (units == null)
            {
                throw new ArgumentNullException(nameof(units));
            }

            var retained = new List<OwnedUnit>();
            this.unitsById = new Dictionary<OwnedUnitId, OwnedUnit>();

            foreach (OwnedUnit unit in units)
            {
                if (unit == null)
                {
                    throw new ArgumentException(
                        "Owned roster entries cannot be null.",
                        nameof(units));
                }

                // TryAdd returns false when the ID is already a key, so the first repeat aborts
                // construction and reports that ID.
                if (!this.unitsById.TryAdd(unit.OwnedUnitId, unit))
                {
                    throw new ArgumentException(
                        $"Owned roster contains duplicate owned-unit ID " +
                        $"'{unit.OwnedUnitId.Value}'.",
                        nameof(units));
                }

                retained.Add(unit);
            }

            this.units = retained.ToArray();
            // Because IDs are unique, the comparer never ties two units, so the unstable
            // Array.Sort still gives one deterministic order; "b", "A", "a" becomes "A", "a", "b".
            Array.Sort(
                this.units,
                (left, right) => StringComparer.Ordinal.Compare(
                    left.OwnedUnitId.Value,
                    right.OwnedUnitId.Value));
            this.readOnlyUnits = Array.AsReadOnly(this.units);
        }

        /// <summary>
        /// Exact owned-unit identifier lookup.
        /// </summary>
        public bool Contains(OwnedUnitId ownedUnitId)
        {
            // A default OwnedUnitId, whose value is null, throws rather than returning false.
            Validate(ownedUnitId);
            return this.unitsById.ContainsKey(ownedUnitId);
        }

        /// <summary>
        /// Exact owned-unit identifier lookup without fallback substitution.
        /// </summary>
        public bool TryGet(OwnedUnitId ownedUnitId, out OwnedUnit unit)
        {
            Validate(ownedUnitId);
            // On a miss, unit is set to null and no other unit is substituted.
            return this.unitsById.TryGetValue(ownedUnitId, out unit);
        }

        /// <summary>
        /// Deterministically ordered units of one character definition.
        /// </summary>
        public IReadOnlyList<OwnedUnit> GetByCharacterDefinitionId(
            CharacterDefinitionId characterDefinitionId)
        {
            if (!characterDefinitionId.IsValid)
            {
                throw new ArgumentException(
                    "Character definition ID must be valid.",
                    nameof(characterDefinitionId));
            }

            var matches = new List<OwnedUnit>();
            for (int index = 0; index < this.units.Length; index++)
            {
                OwnedUnit unit = this.units[index];
                if (unit.CharacterDefinitionId == characterDefinitionId)
                {
                    matches.Add(unit);
                }
            }

            // Matches follow the roster's ordinal ID order; a definition with no units yields an
            // empty list, and each call builds a new list.
            return matches.AsReadOnly();
        }

        private static void Validate(OwnedUnitId ownedUnitId)
        {
            if (!ownedUnitId.IsValid)
            {
                throw new ArgumentException(
                    "Owned unit ID must be valid.",
                    nameof(ownedUnitId));
            }
        }
    }
}
